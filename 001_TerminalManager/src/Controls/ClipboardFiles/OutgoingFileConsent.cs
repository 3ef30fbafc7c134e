namespace TerminalManager.Controls.ClipboardFiles;

/// <summary>
/// Asks the user once whether this session may read the copied local selection of
/// <paramref name="itemCount"/> items. Answers false when <paramref name="abandon"/> fires first.
/// </summary>
internal delegate bool OutgoingFileConsent(int itemCount, CancellationToken abandon);
