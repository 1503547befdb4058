/*
 * Appends one JSON line per lifecycle step to shell_lifecycle.log under the given folder. Each
 * line carries a per-process run id, the time elapsed since the class was initialised, the thread
 * and optional error details. Any failure is swallowed, so logging never interrupts the caller.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace PritaTro.CrabShellWin;
internal static class ShellLifecycleLog
{
    private static readonly object Gate = new();
    private static readonly string Run = Guid.NewGuid().ToString("N");
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    internal static void Write(string root,string step,string? details=null,Exception? error=null)
    {
        try
        {
            // Serialising happens outside the lock, so only file access is serialised.
            var entry=JsonSerializer.Serialize(new
            {
                at=DateTimeOffset.Now,
                run=Run,
                process=Environment.ProcessId,
                elapsed_ms=Clock.ElapsedMilliseconds,
                thread=Environment.CurrentManagedThreadId,ev=step,details,
                error=error is null?null:new{type=error.GetType().FullName,hresult=error.HResult,win32=(error as Win32Exception)?.NativeErrorCode,inner=error.InnerException?.GetType().FullName,innerHresult=error.InnerException?.HResult,stack=error.StackTrace}
            });
            // The lock orders writers within this process only.
            lock(Gate)
            {
                Directory.CreateDirectory(root);
                var path=Path.Combine(root,"shell_lifecycle.log");
                // Past 5 MiB the log is rotated: .2 becomes .3, .1 becomes .2, and the current
                // file becomes .1, overwriting older copies, so at most three old files remain.
                if(File.Exists(path)&&new FileInfo(path).Length>5L*1024*1024)
                {
                    for(var i=2;i>=1;i--)if(File.Exists(path+"."+i))File.Move(path+"."+i,path+"."+(i+1),true);
                    File.Move(path,path+".1",true);
                }
                File.AppendAllText(path,entry+Environment.NewLine);
            }
        }
        catch { }
    }
}
