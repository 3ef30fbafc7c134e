namespace TerminalManager.Services;

/// <summary>
/// Asks for the users a record may be handed to and the one holding it now; called on a
/// background thread, cancelled when the asking window closes.
/// </summary>
public delegate (IReadOnlyList<(int Id, string Name)> Owners, int? Current) OwnerListFetch(CancellationToken ct);
