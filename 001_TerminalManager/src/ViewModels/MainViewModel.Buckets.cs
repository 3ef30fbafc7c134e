namespace TerminalManager.ViewModels;

public partial class MainViewModel
{
    /// <summary>The top-level folder paths: not "", the bucket of connections in no folder (added on its own),
    /// and no subfolder, which its parent emits.</summary>
    private static bool NotUngroupedBucket(string path) => path.Length > 0 && path.IndexOf('\\') < 0;
}
