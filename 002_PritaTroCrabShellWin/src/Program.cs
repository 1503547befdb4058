using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace PritaTro.CrabShellWin;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // The state folder is resolved before the options so that even a failed parse is logged.
        var root = ShellHostOptions.ResolveRuntimeStateDir(args);
        ShellLifecycleLog.Write(root, "process_start");
        // One shell per state folder: two would share the listener port and the session file. A
        // second start hands over to the first through a pipe named after the folder and exits.
        var pipeName = "PritaTro.CrabShellWin." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(root).ToLowerInvariant())))[..32];
        if (SignalFirstInstance(pipeName))
        {
            ShellLifecycleLog.Write(root, "second_instance_handed_over");
            return 0;
        }
        global::ApplicationConfiguration.Initialize();
        ShellHostOptions options;
        try
        {
            options = ShellHostOptions.Parse(args);
        }
        catch (Exception ex)
        {
            ShellLifecycleLog.Write(root, "startup_options_failed", error: ex);
            MessageBox.Show(ex.Message, "小蟹AI", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        using var form = new ShellHostForm(options);
        new Thread(() => ListenForSecondInstances(pipeName, form)) { IsBackground = true }.Start();
        Application.Run(form);
        ShellLifecycleLog.Write(root, "process_exit");
        return 0;
    }

    private static bool SignalFirstInstance(string pipeName)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            client.Connect(500);
            client.WriteByte(1);
            return true;
        }
        catch (Exception)
        {
            // Nobody listens: this is the first instance.
            return false;
        }
    }

    private static void ListenForSecondInstances(string pipeName, ShellHostForm form)
    {
        while (!form.IsDisposed)
        {
            try
            {
                using var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1);
                server.WaitForConnection();
                server.ReadByte();
                if (form.IsHandleCreated) form.BeginInvoke(new Action(form.ActivateFromSecondInstance));
            }
            catch (Exception)
            {
                Thread.Sleep(500);
            }
        }
    }
}
