using System;
using System.Threading.Tasks;

namespace TerminalManager.Services.WinRm;

/// <summary>
/// Ends a WinRM session without holding up the caller. Disposing a session closes its shell on the
/// server, which can take as long as the server does to answer; on the UI thread that would hang
/// the close of a tab. The tunnel the session runs through is released only after the session is
/// gone, so the shell's close still has a way to the server.
/// </summary>
public static class WinRmShutdown
{
    /// <summary>
    /// Disposes <paramref name="session"/> on a thread-pool thread, then <paramref name="tunnelHold"/>.
    /// A failing dispose is logged and the hold is still released.
    /// </summary>
    public static Task DisposeThenRelease(IWinRmTerminalSession? session, IDisposable? tunnelHold = null)
    {
        if (session == null && tunnelHold == null) return Task.CompletedTask;
        return Task.Run(() =>
        {
            try { session?.Dispose(); }
            catch (Exception ex) { AppLog.Write("winrm", "the session could not be closed: " + ex.Message); }
            finally
            {
                try { tunnelHold?.Dispose(); }
                catch (Exception ex) { AppLog.Write("winrm", "the tunnel could not be released: " + ex.Message); }
            }
        });
    }
}
