// Stand-in for the CrabCloud server (the program's cloud backend): command-line entry point.
// mono CrabCloud.exe --addr=127.0.0.1:PORT --data-dir=DIR [--https-addr=127.0.0.1:PORT --cert=FILE.pfx [--cert-password=PW]]
namespace CrabCloud;

public static class Program
{
    public static int Main(string[] args)
    {
        string? Arg(string name)
        {
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("--" + name + "=", StringComparison.Ordinal)) return args[i].Substring(name.Length + 3);
                if (args[i] == "--" + name && i + 1 < args.Length) return args[i + 1];
            }
            return null;
        }
        var addr = Arg("addr"); var dataDir = Arg("data-dir");
        if (addr == null || dataDir == null)
        {
            Console.Error.WriteLine("usage: CrabCloud.exe --addr=127.0.0.1:PORT --data-dir=DIR [--https-addr=127.0.0.1:PORT --cert=FILE.pfx [--cert-password=PW]]");
            return 2;
        }
        var server = new CloudServer(addr, dataDir, Arg("https-addr"), Arg("cert"), Arg("cert-password"));
        try { server.Start(); }
        catch (ArgumentException ex) { Console.Error.WriteLine(ex.Message); return 2; }
        Console.WriteLine("CrabCloud stand-in listening on " + server.BaseUrl + (Arg("https-addr") is { } https ? " and https://" + https : "") + ", data in " + Path.GetFullPath(dataDir));
        // Runs until the process is killed; stdin may be closed under a background start.
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
