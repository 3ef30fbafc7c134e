using System.ComponentModel;
using System.Windows;
using TerminalManager.Localization;

namespace TerminalManager.Views;

/// <summary>
/// The open file editors with changes not yet saved, and the questions asked about them before
/// something would close them: the main window's exit, a sign-out, a database switch, or a
/// session window going away. An editor window joins with <see cref="Track"/> when it opens.
/// </summary>
public static class UnsavedEditors
{
    private sealed record Entry(Window Editor, Func<bool> IsModified, Func<Task<bool>> SaveAsync);

    private static readonly List<Entry> Open = new();

    static UnsavedEditors()
    {
        // Windows is shutting down or signing off: nothing can wait for an answer any more.
        if (Application.Current is { } app)
            app.SessionEnding += (_, _) => SystemSessionEnding = true;
    }

    /// <summary>True once Windows has started to end the session.</summary>
    public static bool SystemSessionEnding { get; private set; }

    /// <summary>
    /// Adds an editor window: <paramref name="isModified"/> says whether it holds unsaved
    /// changes, <paramref name="saveAsync"/> saves them and says whether that worked. The editor
    /// leaves the list when it closes.
    /// </summary>
    public static void Track(Window editor, Func<bool> isModified, Func<Task<bool>> saveAsync)
    {
        var entry = new Entry(editor, isModified, saveAsync);
        Open.Add(entry);
        editor.Closed += (_, _) => Open.Remove(entry);
    }

    /// <summary>Every open editor with unsaved changes.</summary>
    public static IReadOnlyList<Window> All() =>
        Open.Where(e => e.IsModified()).Select(e => e.Editor).ToList();

    /// <summary>The unsaved editors opened from <paramref name="window"/> (owned by it, directly or not).</summary>
    public static IReadOnlyList<Window> In(Window window) =>
        All().Where(e => OwnedBy(e, window)).ToList();

    /// <summary>
    /// Asks about each editor in turn (save, discard, or cancel); true when every one was saved
    /// or discarded, false as soon as one is cancelled or fails to save.
    /// </summary>
    public static async Task<bool> AgreeAsync(IReadOnlyList<Window> editors)
    {
        foreach (var editor in editors)
        {
            var entry = Open.FirstOrDefault(e => e.Editor == editor);
            if (entry is null || !entry.IsModified())
                continue;
            if (editor.WindowState == WindowState.Minimized)
                editor.WindowState = WindowState.Normal;
            editor.Activate();
            var answer = AppDialog.Show(editor,
                LocalizationService.T("\"{0}\" has unsaved changes. Save them?", editor.Title),
                LocalizationService.T("Unsaved changes"),
                MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
            if (answer == MessageBoxResult.Cancel || answer == MessageBoxResult.None)
                return false;
            if (answer == MessageBoxResult.Yes && !await entry.SaveAsync())
                return false;
            if (answer == MessageBoxResult.No)
                Open.Remove(entry);
        }
        return true;
    }

    /// <summary>
    /// Before switching the database: asks about every unsaved editor and, when all agree, closes
    /// them, since they belong to the sessions about to go. Runs the questions to the end before
    /// returning.
    /// </summary>
    public static bool AgreeBeforeSwitch(Window owner)
    {
        var editors = All();
        if (editors.Count == 0)
            return true;
        var agreed = Wait(AgreeAsync(editors));
        if (agreed)
        {
            foreach (var editor in editors)
                editor.Close();
        }
        else
        {
            owner.Activate();
        }
        return agreed;
    }

    /// <summary>
    /// Runs <paramref name="close"/> once the unsaved editors opened from
    /// <paramref name="window"/> have agreed; at once when there are none.
    /// </summary>
    public static async void AskThenClose(Window window, Action close)
    {
        var editors = In(window);
        if (editors.Count == 0 || SystemSessionEnding)
        {
            close();
            return;
        }
        if (await AgreeAsync(editors))
            close();
    }

    /// <summary>
    /// Holds a closing window open while <paramref name="editors"/> has unsaved editors and
    /// <paramref name="ask"/> says this close is guarded; when they all agree, the window is
    /// closed again.
    /// </summary>
    public static void GuardClose(Window window, Func<bool> ask, Func<IReadOnlyList<Window>> editors)
    {
        bool agreed = false, asking = false;
        window.Closing += async (_, e) =>
        {
            if (e.Cancel || agreed || SystemSessionEnding || !ask())
                return;
            if (asking)
            {
                e.Cancel = true;
                return;
            }
            var open = editors();
            if (open.Count == 0)
                return;
            e.Cancel = true;
            asking = true;
            try
            {
                if (!await AgreeAsync(open))
                    return;
            }
            finally
            {
                asking = false;
            }
            agreed = true;
            foreach (var editor in open)
                editor.Close();
            window.Close();
        };
    }

    private static bool OwnedBy(Window editor, Window window)
    {
        for (var owner = editor.Owner; owner != null; owner = owner.Owner)
        {
            if (owner == window)
                return true;
        }
        return false;
    }

    /// <summary>Pumps the dispatcher until the questions are answered.</summary>
    private static bool Wait(Task<bool> task)
    {
        var frame = new System.Windows.Threading.DispatcherFrame();
        task.ContinueWith(_ => frame.Continue = false, TaskScheduler.FromCurrentSynchronizationContext());
        if (!task.IsCompleted)
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        return task.Result;
    }
}
