using TerminalManager.Localization;

namespace TerminalManager.ViewModels;

/// <summary>
/// Tells the window that a layout write (folder state or item order) was refused, so the user
/// learns that the change will not be kept. Each kind is told once until a write of it goes through.
/// </summary>
public static class LayoutSaveNotice
{
    /// <summary>Which layout write was refused.</summary>
    public enum Kind { Folders, Order }

    private static readonly HashSet<Kind> _told = new();

    /// <summary>Raised with the text to show when a layout write is refused.</summary>
    public static event Action<string>? Shown;

    /// <summary>A layout write of <paramref name="kind"/> failed with <paramref name="ex"/>.</summary>
    public static void Refused(Kind kind, Exception ex)
    {
        lock (_told)
            if (!_told.Add(kind)) return;
        var text = kind == Kind.Folders
            ? LocalizationService.T("The folder layout could not be saved: ")
            : LocalizationService.T("The item order could not be saved: ");
        Shown?.Invoke(text + ex.Message);
    }

    /// <summary>A layout write of <paramref name="kind"/> went through; a later refusal is told again.</summary>
    public static void Saved(Kind kind)
    {
        lock (_told) _told.Remove(kind);
    }
}
