using TerminalManager.Services;

namespace TerminalManager;

public partial class App
{
    /// <summary>
    /// Supplies the body of the partial hook that LogCrash calls, handing it to AppLog.
    /// </summary>
    static partial void CaptureCrash(string where, Exception ex) => AppLog.CaptureCrash(where, ex);
}
