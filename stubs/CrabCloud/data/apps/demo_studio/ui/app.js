document.getElementById("status").textContent = "Demo Studio UI loaded at " + new Date().toISOString();
