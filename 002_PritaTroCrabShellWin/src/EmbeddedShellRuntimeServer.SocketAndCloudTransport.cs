using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace PritaTro.CrabShellWin;

sealed partial class EmbeddedShellRuntimeServer : IDisposable
{
        /// <summary>
        /// Walks the frames in order and fills result from the first frame that decides the
        /// outcome, returning at once and ignoring any later frames. The order of checks matters: a
        /// daemon start frame is tested before behavior or cmd, so a started daemon reports status
        /// "running" instead of waiting for completion. Only a task_success workflow event keeps
        /// the loop going.
        /// </summary>
        private static JsonObject ToolResultFromFrames(JsonObject result, List<JsonObject> frames)
        {
            var taskSucceeded = false;
            foreach (var frame in frames)
            {
                if (IsDaemonStartedFrame(frame))
                {
                    result["status"] = "running";
                    // The payload becomes the result when present; otherwise the whole frame is
                    // cloned, so the caller still gets something to show.
                    result["result"] = frame["payload"]?.DeepClone() ?? frame.DeepClone();
                    result["message"] = FirstNonEmpty(NodeString(frame["progress_msg"]), NodeString(frame["message"]), "daemon_started");
                    return result;
                }
                var behavior = frame["behavior"]?.GetValue<string>() ?? "";
                if (behavior == "assistant_task_result")
                {
                    var payload = frame["payload"] as JsonObject ?? new JsonObject();
                    // A missing code counts as 200, so a payload without its own status reports
                    // "success". Any other code, for example 500 with no payload status, reports
                    // "failed" and gets an error_message from the frame message, then the payload
                    // message, then "legacy_skill_failed".
                    var code = frame["code"]?.GetValue<int>() ?? 200;
                    var status = payload["status"]?.GetValue<string>() ?? (code == 200 ? "success" : "failed");
                    result["status"] = status;
                    result["result"] = payload.DeepClone();
                    result["completed_at"] = DateTimeOffset.UtcNow.ToString("O");
                    if (status != "success")
                    {
                        result["error_message"] = FirstNonEmpty(frame["message"]?.GetValue<string>(), payload["message"]?.GetValue<string>(), "legacy_skill_failed");
                    }
                    return result;
                }
                if (IsTerminalRuntimeUpdateFrame(frame))
                {
                    var payload = frame["payload"] as JsonObject ?? new JsonObject();
                    // Status comes from the frame, then the payload, then defaults to "success",
                    // and is normalized. For example, "done" becomes "success" and "error" becomes
                    // "failed".
                    var terminalStatus = FirstNonEmpty(NodeString(frame["status"]), NodeString(payload["status"]), "success");
                    result["status"] = NormalizeTerminalStatus(terminalStatus);
                    result["result"] = payload.DeepClone();
                    result["completed_at"] = DateTimeOffset.UtcNow.ToString("O");
                    // message is only written when some source is non-empty, so a message the
                    // caller already put in result survives.
                    var progress = FirstNonEmpty(NodeString(frame["progress_msg"]), NodeString(frame["message"]), NodeString(payload["message"]));
                    if (!string.IsNullOrEmpty(progress))
                    {
                        result["message"] = progress;
                    }
                    // This reads the normalized status just stored. Anything other than "success",
                    // including "cancelled", gets an error_message.
                    if (!StringEqualsAny(NodeString(result["status"]), "success"))
                    {
                        result["error_message"] = FirstNonEmpty(NodeString(frame["error_message"]), NodeString(frame["progress_msg"]), NodeString(frame["message"]), NodeString(payload["error_message"]), "legacy_skill_failed");
                    }
                    return result;
                }
                // Unlike the other branches this one does not return. It records the status node
                // as sent (it may not be a string), plus the payload's output or the whole
                // payload. A later workflow_finished or error frame can still replace the status.
                if ((frame["cmd"]?.GetValue<string>() ?? "") == "workflow_event" && (frame["event"]?.GetValue<string>() ?? "") == "task_success")
                {
                    var payload = frame["payload"] as JsonObject ?? new JsonObject();
                    result["status"] = payload["status"]?.DeepClone() ?? "success";
                    result["result"] = payload["output"]?.DeepClone() ?? payload.DeepClone();
                    result["completed_at"] = DateTimeOffset.UtcNow.ToString("O");
                    taskSucceeded = true;
                }
                else if ((frame["cmd"]?.GetValue<string>() ?? "") == "workflow_event" && (frame["event"]?.GetValue<string>() ?? "") == "workflow_finished")
                {
                    var payload = frame["payload"] as JsonObject ?? new JsonObject();
                    var status = payload["status"]?.GetValue<string>() ?? "success";
                    result["status"] = status;
                    result["completed_at"] = DateTimeOffset.UtcNow.ToString("O");
                    return result;
                }
                else if ((frame["cmd"]?.GetValue<string>() ?? "") == "error" || (frame["status"]?.GetValue<string>() ?? "") == "failed" || (frame["status"]?.GetValue<string>() ?? "") == "error")
                {
                    result["status"] = "failed";
                    result["result"] = frame.DeepClone();
                    result["completed_at"] = DateTimeOffset.UtcNow.ToString("O");
                    result["error_message"] = FirstNonEmpty(NodeString(frame["error_message"]), NodeString(frame["message"]), NodeString(frame["error_code"]), "legacy_skill_failed");
                    return result;
                }
            }
            // A task_success frame with no later deciding frame keeps the result it recorded;
            // with no deciding frame at all, including an empty list, this throws.
            if (taskSucceeded)
            {
                return result;
            }
            throw new InvalidOperationException("legacy_dispatch_no_final_result");
        }

        /// <summary>
        /// Both conditions must hold. For example, a runtime_update with status "running" is not
        /// terminal, and neither is an unknown cmd with status "success".
        /// </summary>
        private static bool IsTerminalRuntimeUpdateFrame(JsonObject frame)
        {
            var cmd = NodeString(frame["cmd"]);
            var status = NodeString(frame["status"]);
            return StringEqualsAny(cmd, "runtime_update", "skill_runtime_event", "run_skill_result")
                && StringEqualsAny(status, "success", "failed", "error", "cancelled", "canceled", "finished", "done");
        }

        /// <summary>
        /// Requires execution_type "daemon" and status "running" first. The started marker is then
        /// looked for in progress_msg, in payload.state and in payload.payload.state, in that
        /// order.
        /// </summary>
        private static bool IsDaemonStartedFrame(JsonObject frame)
        {
            if (!StringEqualsAny(NodeString(frame["execution_type"]), "daemon")
                || !StringEqualsAny(NodeString(frame["status"]), "running"))
            {
                return false;
            }
            if (StringEqualsAny(NodeString(frame["progress_msg"]), "radar_started", "daemon_started"))
            {
                return true;
            }
            var payload = frame["payload"] as JsonObject;
            if (payload is null)
            {
                return false;
            }
            if (StringEqualsAny(NodeString(payload["state"]), "radar_started", "daemon_started"))
            {
                return true;
            }
            var inner = payload["payload"] as JsonObject;
            return inner is not null
                && StringEqualsAny(NodeString(inner["state"]), "radar_started", "daemon_started");
        }

        /// <summary>
        /// Trims and lowercases before matching, so " Done " gives "success". Other non-empty
        /// values pass through lowercased, and an empty or whitespace-only status becomes
        /// "success".
        /// </summary>
        private static string NormalizeTerminalStatus(string status)
        {
            return status.Trim().ToLowerInvariant() switch
            {
                "finished" or "done" => "success",
                "error" => "failed",
                "canceled" => "cancelled",
                { Length: > 0 } value => value,
                _ => "success",
            };
        }

        /// <summary>
        /// frames[0] is always present: in single-frame mode the first decoded frame is added
        /// before returning, and a failure before any frame rethrows instead of returning an empty
        /// list.
        /// </summary>
        private async Task<JsonObject> SendSocketJsonAsync(byte packetType, JsonObject payload, TimeSpan timeout)
        {
            var frames = await SendSocketJsonFramesAsync(packetType, payload, timeout, singleFrame: true);
            return frames[0];
        }

        /// <summary>
        /// Connects, writes one frame and flushes, then closes without reading any reply. The
        /// timeout covers the connect and the write together.
        /// </summary>
        private async Task SendSocketJsonNoWaitAsync(byte packetType, JsonObject payload, TimeSpan timeout)
        {
            using var timeoutCts = new CancellationTokenSource(timeout);
            using TcpClient client = new();
            await client.ConnectAsync(options.SocketAddr.Address, options.SocketAddr.Port, timeoutCts.Token);
            using NetworkStream stream = client.GetStream();
            var frame = EncodeFrame(packetType, Encoding.UTF8.GetBytes(payload.ToJsonString()));
            await stream.WriteAsync(frame, timeoutCts.Token);
            await stream.FlushAsync(timeoutCts.Token);
        }

        private async Task<List<JsonObject>> SendSocketJsonFramesAsync(byte packetType, JsonObject payload, TimeSpan timeout, bool singleFrame = false, bool includeStreams = false)
        {
            // One CancellationTokenSource covers connect, write and every read. A long run of
            // progress frames therefore spends the same time budget as the final answer.
            using var timeoutCts = new CancellationTokenSource(timeout);
            using TcpClient client = new();
            await client.ConnectAsync(options.SocketAddr.Address, options.SocketAddr.Port, timeoutCts.Token);
            using NetworkStream networkStream = client.GetStream();
            Stream stream = networkStream;
            var bodyBytes = Encoding.UTF8.GetBytes(payload.ToJsonString());
            if (bodyBytes.Length > MaxFrameBody)
            {
                throw new InvalidDataException("socket_payload_too_large");
            }
            var frame = EncodeFrame(packetType, bodyBytes);
            await stream.WriteAsync(frame, timeoutCts.Token);
            await stream.FlushAsync(timeoutCts.Token);
            List<JsonObject> responses = [];
            while (true)
            {
                JsonNode? response;
                try
                {
                    // Each call reads exactly one frame, blocking until its header and whole body
                    // arrive.
                    response = await DecodeFrameAsync(stream, timeoutCts.Token);
                }
                catch (IOException)
                {
                    // A dropped connection (EndOfStreamException from ReadExactlyAsync is an
                    // IOException too) first asks for the core to be restored. Frames already kept
                    // are returned so the caller can still fold them; with none, the original
                    // error is rethrown.
                    await RecoverCoreAfterSocketDisconnectAsync();
                    if (responses.Count > 0)
                    {
                        return responses;
                    }
                    throw;
                }
                catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
                {
                    await RecoverCoreAfterSocketDisconnectAsync();
                    if (responses.Count > 0)
                    {
                        return responses;
                    }
                    throw;
                }
                // A frame whose JSON is an array or a scalar is rejected outright, ending the
                // exchange.
                if (response is not JsonObject obj)
                {
                    throw new InvalidDataException("invalid_crabcore_socket_response");
                }
                // Without includeStreams, progress frames are dropped so they cannot fill the cap
                // before the outcome; a task_success workflow event is kept because it carries the
                // result that ToolResultFromFrames reports.
                if (includeStreams || singleFrame || IsTerminalSocketFrame(obj) ||
                    NodeString(obj["cmd"]) == "workflow_event" && NodeString(obj["event"]) == "task_success")
                {
                    responses.Add(obj);
                }
                // Three stop conditions apply: single-frame mode, a terminal frame, or 200 kept
                // frames. Dropped progress frames do not count toward the 200.
                if (singleFrame || IsTerminalSocketFrame(obj) || responses.Count >= 200)
                {
                    return responses;
                }
            }
        }

        /// <summary>
        /// Best effort only: with no ensureCoreAsync callback it does nothing, and any failure from
        /// the callback is swallowed so the caller still sees the socket error.
        /// </summary>
        private async Task RecoverCoreAfterSocketDisconnectAsync()
        {
            if (ensureCoreAsync is null)
            {
                return;
            }
            try
            {
                await ensureCoreAsync(CancellationToken.None);
            }
            catch
            {
                // 保留原始 Socket 错误；下一次请求会再次显式修复并报告失败原因。
            }
        }

        /// <summary>
        /// Layout: four magic bytes, a 4-byte big-endian length covering the type byte plus the
        /// payload, then the type byte and the payload. Example: a 10-byte payload gives bodyLen
        /// 11, a 19-byte array, and length bytes 00 00 00 0B. checked makes an overflowing length
        /// throw instead of wrapping.
        /// </summary>
        private static byte[] EncodeFrame(byte packetType, byte[] payload)
        {
            var bodyLen = checked(1 + payload.Length);
            var result = new byte[8 + bodyLen];
            result[0] = 0xAA;
            result[1] = 0x1B;
            result[2] = 0x1B;
            result[3] = 0x1B;
            BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(4, 4), (uint)bodyLen);
            result[8] = packetType;
            payload.CopyTo(result.AsSpan(9));
            return result;
        }

        /// <summary>
        /// Reverses EncodeFrame. It checks the magic, accepts lengths from 1 to MaxFrameBody, reads
        /// the body, drops the type byte and parses the rest as JSON. A JSON null literal becomes
        /// an empty object. A body holding only the type byte gives JsonNode.Parse empty input,
        /// which throws JsonException; that is not an IOException, so no core recovery runs for it.
        /// </summary>
        private static async Task<JsonNode> DecodeFrameAsync(Stream stream, CancellationToken cancellationToken)
        {
            var header = await ReadExactlyAsync(stream, 8, cancellationToken);
            if (header[0] != 0xAA || header[1] != 0x1B || header[2] != 0x1B || header[3] != 0x1B)
            {
                throw new InvalidOperationException("invalid_socket_frame_magic");
            }
            var bodyLen = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(4, 4));
            if (bodyLen == 0 || bodyLen > MaxFrameBody)
            {
                throw new InvalidOperationException("invalid_socket_frame_length");
            }
            var body = await ReadExactlyAsync(stream, (int)bodyLen, cancellationToken);
            return JsonNode.Parse(body.AsSpan(1)) ?? new JsonObject();
        }

        /// <summary>
        /// Loops because a single ReadAsync may return fewer bytes than asked for. A zero-byte read
        /// means the peer closed early, which becomes an EndOfStreamException.
        /// </summary>
        private static async Task<byte[]> ReadExactlyAsync(Stream stream, int length, CancellationToken cancellationToken)
        {
            var buffer = new byte[length];
            var offset = 0;
            while (offset < length)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(offset, length - offset), cancellationToken);
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }
                offset += read;
            }
            return buffer;
        }

        private async Task<JsonObject> CloudGetEnvelopeAsync(string path, string? token)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, CloudUri(path));
            request.Headers.ConnectionClose = true;
            if (!string.IsNullOrWhiteSpace(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            // Only these two path prefixes go through RuntimeContentTransfer. It is given a file
            // under RuntimeStateDir/content_sync named after the content and a delegate that still
            // sends through SendCloudAsync. The workspace prefix includes the '?', so the bare
            // path without a query does not match it.
            var contentName = path.StartsWith("/api/v1/crab/skills/workspace?", StringComparison.Ordinal)
                ? "skill-workspace"
                : path.StartsWith("/api/v1/applications/catalog", StringComparison.Ordinal)
                    ? "application-catalog"
                    : null;
            using var response = contentName is null
                ? await SendCloudAsync(request, emitNetworkErrors: false)
                : await RuntimeContentTransfer.SendAsync(
                    request,
                    Path.Combine(options.RuntimeStateDir, "content_sync", contentName + ".json"),
                    message => SendCloudAsync(message, emitNetworkErrors: false));
            // GET replies use the non-strict envelope decoder, as does
            // CloudPostFlexibleEnvelopeAsync.
            return await DecodeEnvelopeAsync(response);
        }

        /// <summary>
        /// Same request shape as the GET helper, but with a JSON body and strict envelope decoding.
        /// </summary>
        private async Task<JsonObject> CloudPostEnvelopeAsync(string path, string? token, JsonObject payload)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, CloudUri(path));
            request.Headers.ConnectionClose = true;
            if (!string.IsNullOrWhiteSpace(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            request.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");
            using var response = await SendCloudAsync(request, emitNetworkErrors: false);
            return await DecodeStrictEnvelopeAsync(response);
        }

        /// <summary>
        /// A DELETE that carries a JSON body, decoded strictly like a POST.
        /// </summary>
        private async Task<JsonObject> CloudDeleteEnvelopeAsync(string path, string? token, JsonObject payload)
        {
            using var request = new HttpRequestMessage(HttpMethod.Delete, CloudUri(path));
            request.Headers.ConnectionClose = true;
            if (!string.IsNullOrWhiteSpace(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            request.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");
            using var response = await SendCloudAsync(request, emitNetworkErrors: false);
            return await DecodeStrictEnvelopeAsync(response);
        }

        /// <summary>
        /// Targets the core's HTTP endpoint, not the cloud. It sends through adapterHttp without a
        /// bearer token, adding X-Crab-Token from the WINCRAB_DESKTOP_TOKEN environment variable,
        /// trimmed, when that variable is set.
        /// </summary>
        private async Task<JsonObject> CorePostEnvelopeAsync(string path, JsonObject payload)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(options.CrabCoreUrl.TrimEnd('/') + path));
            request.Headers.ConnectionClose = true;
            var desktopToken = Environment.GetEnvironmentVariable("WINCRAB_DESKTOP_TOKEN");
            if (!string.IsNullOrWhiteSpace(desktopToken))
            {
                request.Headers.TryAddWithoutValidation("X-Crab-Token", desktopToken.Trim());
            }
            request.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");
            using var response = await adapterHttp.SendAsync(request);
            // The null-coalescing throw turns a null decode into a specific error naming the core
            // workflow call.
            return await DecodeStrictEnvelopeAsync(response) ?? throw new InvalidDataException("crabcore_workflow_response_invalid");
        }

        private async Task<JsonObject> CloudPostFlexibleEnvelopeAsync(string path, string? token, JsonObject payload)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, CloudUri(path));
            request.Headers.ConnectionClose = true;
            if (!string.IsNullOrWhiteSpace(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            request.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");
            using var response = await SendCloudAsync(request, emitNetworkErrors: false);
            return await DecodeEnvelopeAsync(response);
        }

        /// <summary>
        /// Streams the file as the request body without loading it into memory, with Content-Length
        /// taken from the file size. operation_key is appended only when non-blank, and the bearer
        /// token always comes from the session.
        /// </summary>
        private async Task<JsonObject> UploadCloudArtifactAsync(
            string path,
            string fileName,
            string contentType,
            CancellationToken cancellationToken,
            string operationKey = "")
        {
            using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, true);
            var importPath = "/api/v1/artifacts/import?filename=" + Uri.EscapeDataString(fileName);
            if (!string.IsNullOrWhiteSpace(operationKey))
            {
                importPath += "&operation_key=" + Uri.EscapeDataString(operationKey);
            }
            using var request = new HttpRequestMessage(HttpMethod.Post, CloudUri(importPath));
            request.Headers.ConnectionClose = true;
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SessionString("session_token"));
            request.Content = new StreamContent(input, 1048576);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(
                string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType);
            request.Content.Headers.ContentLength = input.Length;
            // ResponseHeadersRead makes SendAsync complete once the headers arrive; the
            // cancellation token covers the whole call.
            using var response = await artifactHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            var data = await DecodeStrictEnvelopeAsync(response);
            if (data is null || !NodeString(data["artifact_ref"]).StartsWith("artifact://cloud/", StringComparison.Ordinal))
            {
                throw new InvalidDataException("cloud_artifact_upload_invalid");
            }
            return data.DeepClone() as JsonObject ?? new JsonObject();
        }

        /// <summary>
        /// Serves a cloud artifact to a local HTTP listener request. It downloads to a temp file,
        /// reads it whole into memory (at most 24 MiB), and writes it with an exact Content-Length.
        /// Failures map to 403 for access errors, the 502 path for timeouts and I/O errors, and 500
        /// otherwise.
        /// </summary>
        private async Task ProxyCloudArtifactContentAsync(HttpListenerContext context, string artifactRef)
        {
            var response = context.Response;
            try
            {
                // DeleteOnClose removes the downloaded temp file when this stream is disposed, on
                // every exit path. FileShare.Delete allows that while it is open. No caller token
                // is passed, so only the download's own timeout can cancel it.
                using var data = new FileStream(await DownloadCloudArtifactAsync(artifactRef, CancellationToken.None), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1048576, FileOptions.Asynchronous | FileOptions.DeleteOnClose);
                // Files over 24 MiB get a 500 here even though the download itself accepts up to
                // 128 MiB.
                if (data.CanSeek && data.Length > 24 * 1024 * 1024)
                {
                    response.StatusCode = (int)HttpStatusCode.InternalServerError;
                    response.Close();
                    return;
                }
                // A non-seekable stream has no length, so it reads into a 24 MiB buffer; the
                // extra-byte probe below detects content larger than that.
                var declaredLength = data.CanSeek ? data.Length : 24L * 1024 * 1024;
                var bytes = new byte[declaredLength];
                var filled = 0;
                while (filled < bytes.Length)
                {
                    var read = await data.ReadAsync(bytes.AsMemory(filled, bytes.Length - filled));
                    if (read <= 0) break;
                    filled += read;
                }
                // A seekable file that ends before its reported length is treated as a server
                // error instead of serving truncated data.
                if (data.CanSeek && filled != bytes.Length)
                {
                    response.StatusCode = (int)HttpStatusCode.InternalServerError;
                    response.Close();
                    return;
                }
                if (!data.CanSeek)
                {
                    var extra = new byte[1];
                    // If one more byte can be read after the 24 MiB buffer is full, the content is
                    // over the cap and is refused.
                    if (await data.ReadAsync(extra.AsMemory()) > 0)
                    {
                        response.StatusCode = (int)HttpStatusCode.InternalServerError;
                        response.Close();
                        return;
                    }
                }
                response.StatusCode = (int)HttpStatusCode.OK;
                response.ContentType = "application/octet-stream";
                response.ContentLength64 = filled;
                await response.OutputStream.WriteAsync(bytes.AsMemory(0, filled));
                await response.OutputStream.FlushAsync();
                response.Close();
            }
            catch (UnauthorizedAccessException)
            {
                response.StatusCode = (int)HttpStatusCode.Forbidden;
                response.Close();
            }
            catch (Exception error) when (error is OperationCanceledException || error is IOException || error is ObjectDisposedException)
            {
                // A download that timed out or broke still ends the local response: with a 502
                // while it can take a status, else by dropping the connection.
                try
                {
                    response.StatusCode = (int)HttpStatusCode.BadGateway;
                    response.Close();
                }
                catch
                {
                    response.Abort();
                }
            }
            catch
            {
                // When the output stream can no longer be written, the response is left as it is
                // without setting a status.
                if (!response.OutputStream.CanWrite)
                {
                    return;
                }
                response.StatusCode = (int)HttpStatusCode.InternalServerError;
                response.Close();
            }
        }

        /// <summary>
        /// Downloads to a new .download-&lt;guid&gt;.tmp file in the current owner's material
        /// content directory and returns its path; the caller must delete that file. Any failure
        /// after the response arrives deletes the partial file. Example: a Content-Length of 1000
        /// with only 900 bytes received fails as incomplete, and the file is removed.
        /// </summary>
        private async Task<string> DownloadCloudArtifactAsync(string artifactRef, CancellationToken cancellationToken)
        {
            var path = "/api/v1/artifacts/download?ref=" + Uri.EscapeDataString(artifactRef);
            using var downloadTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked token fires on caller cancellation or after
            // CloudArtifactRequestTimeoutSec seconds, whichever comes first.
            downloadTimeout.CancelAfter(TimeSpan.FromSeconds(CloudArtifactRequestTimeoutSec));
            using var request = new HttpRequestMessage(HttpMethod.Get, CloudUri(path));
            request.Headers.ConnectionClose = true;
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SessionString("session_token"));
            var ownerKey = CurrentMaterialOwnerKey();
            var outputDirectory = PersonalMaterialContentDirectory(ownerKey);
            Directory.CreateDirectory(outputDirectory);
            var incomingPath = Path.Combine(outputDirectory, ".download-" + Guid.NewGuid().ToString("N") + ".tmp");
            // Sent before the try block, but the temp file is only created inside it, so a failed
            // send leaves nothing to clean up.
            using var response = await artifactHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, downloadTimeout.Token);
            try
            {
                if (!response.IsSuccessStatusCode)
                {
                    // The error body is decoded first, so its own exception, if it raises one,
                    // wins over the generic download failure.
                    await DecodeEnvelopeAsync(response);
                    throw new InvalidDataException("cloud_artifact_download_failed");
                }
                var expectedSize = response.Content.Headers.ContentLength;
                const long MaxArtifactBytes = 128 * 1024 * 1024;
                // A missing Content-Length passes this check; the running byte count below still
                // enforces the 128 MiB cap.
                if (expectedSize is < 0 or > MaxArtifactBytes)
                {
                    throw new InvalidDataException("cloud_artifact_download_too_large");
                }
                using (var source = await response.Content.ReadAsStreamAsync(downloadTimeout.Token))
                using (var target = new FileStream(incomingPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1048576))
                {
                    var copied = 0L;
                    var buffer = new byte[1048576];
                    while (true)
                    {
                        var read = await source.ReadAsync(buffer.AsMemory(), downloadTimeout.Token);
                        if (read <= 0)
                        {
                            break;
                        }
                        copied += read;
                        if (copied > MaxArtifactBytes)
                        {
                            throw new InvalidDataException("cloud_artifact_download_too_large");
                        }
                        await target.WriteAsync(buffer.AsMemory(0, read), downloadTimeout.Token);
                    }
                    await target.FlushAsync(downloadTimeout.Token);
                    // Compared only when a length was declared. Without one, any size up to the
                    // cap is accepted.
                    if (expectedSize is not null && copied != expectedSize.Value)
                    {
                        throw new InvalidDataException("cloud_artifact_download_incomplete");
                    }
                }
                // Checks the caller's token, not the timeout. A cancel that lands after the copy
                // still fails, and the catch deletes the finished file.
                cancellationToken.ThrowIfCancellationRequested();
                return incomingPath;
            }
            catch
            {
                try { File.Delete(incomingPath); } catch { }
                throw;
            }
        }
    /// <summary>
    /// Walks the JSON tree depth-first and resolves every string that starts with
    /// DesktopArtifactPrefix, so any bad ref throws from ResolveDesktopArtifactRef. Resolved paths
    /// are discarded, and non-string values are ignored.
    /// </summary>
    private void ValidateOwnedDesktopArtifactNodes(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var item in obj) ValidateOwnedDesktopArtifactNodes(item.Value);
                return;
            case JsonArray array:
                foreach (var item in array) ValidateOwnedDesktopArtifactNodes(item);
                return;
            case JsonValue value when value.TryGetValue<string>(out var text) && text.StartsWith(DesktopArtifactPrefix, StringComparison.Ordinal):
                ResolveDesktopArtifactRef(text);
                return;
        }
    }

    private string ResolveDesktopArtifactRef(string artifactRef)
    {
        if (!Uri.TryCreate(artifactRef, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, "artifact", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(uri.Host, "desktop", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("desktop_artifact_ref_invalid");
        // Segments are split before being unescaped, so an encoded slash stays inside one segment
        // and is caught by the file-name checks below.
        var parts = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        if (parts.Length < 2 || !string.Equals(parts[0], CurrentInstanceCode(), StringComparison.Ordinal))
            throw new UnauthorizedAccessException("desktop_artifact_instance_mismatch");
        // Runtime root: CoreRuntimeDir, trimmed and resolved against the application base
        // directory when relative, with trailing separators removed so the prefix test below
        // compares like with like.
        var runtime = Path.GetFullPath(Path.IsPathFullyQualified(options.CoreRuntimeDir.Trim())
            ? options.CoreRuntimeDir.Trim()
            : Path.Combine(AppContext.BaseDirectory, options.CoreRuntimeDir.Trim())).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string target;
        if (parts.Length == 3 && string.Equals(parts[1], "runtime", StringComparison.Ordinal))
        {
            // Converts base64url back to standard base64 and restores the padding. Example: a
            // 6-character text gets (4 - 2) % 4 = 2 '=' characters; an 8-character text gets (4 -
            // 0) % 4 = 0.
            var text = parts[2].Replace('-', '+').Replace('_', '/');
            text = text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=');
            var relative = Encoding.UTF8.GetString(Convert.FromBase64String(text)).Replace('/', Path.DirectorySeparatorChar);
            target = Path.GetFullPath(Path.Combine(runtime, relative));
            // The trailing separator in the prefix rejects sibling folders such as "runtime2" and
            // the runtime root itself; only paths strictly inside it pass.
            if (!target.StartsWith(runtime + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("desktop_artifact_path_outside_runtime");
        }
        else if (parts.Length == 4 && string.Equals(parts[1], "users", StringComparison.Ordinal))
        {
            // The owner segment must equal the current material owner key exactly, so one owner
            // cannot reach another's files.
            if (!string.Equals(parts[2], CurrentMaterialOwnerKey(), StringComparison.Ordinal))
                throw new UnauthorizedAccessException("desktop_artifact_owner_mismatch");
            // A name that GetFileName changes is rejected. For example, "a%5Cb" unescapes to
            // "a\b", whose file name "b" differs, so the ref is invalid.
            var name = Path.GetFileName(parts[3]);
            if (!string.Equals(name, parts[3], StringComparison.Ordinal) || name.Length == 0)
                throw new InvalidDataException("desktop_artifact_ref_invalid");
            target = Path.GetFullPath(Path.Combine(PersonalMaterialContentDirectory(parts[2]), name));
            // When the file is not in the personal directory, it is copied once from
            // runtime/artifacts/imports/<owner> if it exists there, without overwriting. The
            // existence check at the end then decides the result.
            if (!File.Exists(target))
            {
                var legacy = Path.GetFullPath(Path.Combine(runtime, "artifacts", "imports", parts[2], name));
                var legacyRoot = Path.GetFullPath(Path.Combine(runtime, "artifacts", "imports", parts[2])).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (legacy.StartsWith(legacyRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(legacy))
                    File.Copy(legacy, target, false);
            }
        }
        else if (parts.Length == 2)
        {
            // The single-segment form carries no owner, so only the instance check above applies
            // before the file name is looked up in the shared imports folder.
            var name = Path.GetFileName(parts[1]);
            if (!string.Equals(name, parts[1], StringComparison.Ordinal) || name.Length == 0)
                throw new InvalidDataException("desktop_artifact_ref_invalid");
            target = Path.GetFullPath(Path.Combine(runtime, "artifacts", "imports", name));
        }
        else throw new InvalidDataException("desktop_artifact_ref_invalid");
        if (!File.Exists(target)) throw new FileNotFoundException("desktop_artifact_not_found");
        return target;
    }
}
