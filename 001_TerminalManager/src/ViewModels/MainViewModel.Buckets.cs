namespace TerminalManager.ViewModels;

public partial class MainViewModel
{
    /// <summary>Every folder path but "", the bucket of connections in no folder (added on its own).</summary>
    private static bool NotUngroupedBucket(string path) => path.Length > 0;
}
