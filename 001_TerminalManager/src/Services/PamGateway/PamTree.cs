namespace TerminalManager.Services.PamGateway
{
    /// <summary>One host row in the PAM tree: its server identity, folder path, accounts and protocol posture.</summary>
    public sealed record PamTreeRow(
        int Id,
        Guid ServerId,
        string Name,
        string FolderPath,
        IReadOnlyList<PamCatalogAccount> Accounts,
        string Protocol = "ssh",
        bool Cleartext = false,
        bool Weak = false,
        PamTreeApp? App = null);

    /// <summary>S109.4: a discovered web/db surface as the tree carries it — which app kind
    /// (<c>web</c> | <c>database</c>) and its human label (<c>host:port</c>). The row's existing
    /// <c>Protocol</c> carries the proposal's transport, so no new field is needed there.</summary>
    public sealed record PamTreeApp(string Kind, string Host);

    /// <summary>A built PAM tree — <see cref="FolderPaths"/> feeds the panel's folder dropdown,
    /// <see cref="FolderIds"/> maps a folder path to its folder-node id.</summary>
    /// <param name="FolderPaths">The folder paths of the tree.</param>
    /// <param name="Rows">The host rows of the tree.</param>
    /// <param name="FolderIds">Folder path → folder-node id.</param>
    public sealed record PamTree(
        IReadOnlyList<string> FolderPaths,
        IReadOnlyList<PamTreeRow> Rows,
        IReadOnlyDictionary<string, Guid>? FolderIds = null)
    {
        /// <summary>
        /// Shared single instance with no paths and no rows; FolderIds stays null here, so callers
        /// must handle a missing folder-id map rather than expect an empty one.
        /// </summary>
        public static PamTree Empty { get; } = new([], [], null);

        /// <summary>
        /// Linear scan returning the first row whose Id matches, so with duplicate ids only the
        /// earliest row is found; null when no row matches or Rows is empty.
        /// </summary>
        public PamTreeRow? RowById(int id) => Rows.FirstOrDefault(r => r.Id == id);
    }
}
