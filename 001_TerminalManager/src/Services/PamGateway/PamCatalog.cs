/*
 * Immutable records form a catalog in which folders link to parents by nullable id, and servers
 * point at a folder by nullable id and carry their accounts. Optional fields default to null,
 * while Weak defaults to false.
 */
namespace TerminalManager.Services.PamGateway;

public sealed record PamCatalogFolder(Guid Id, Guid? ParentId, string Name);

public sealed record PamCatalogAccount(
    Guid Id,
    string Name,
    string? Files = null,
    bool? Terminal = null,
    string? Source = null,
    DateTimeOffset? Until = null,
    bool? CommandControl = null,
    string? Clipboard = null,
    bool? RemoteInput = null,
    bool? ChannelOff = null);

public sealed record PamCatalogServer(
    Guid Id,
    string Name,
    Guid? FolderId,
    IReadOnlyList<PamCatalogAccount> Accounts,
    string? Protocol = null,
    bool? Cleartext = null,
    bool Weak = false,
    PamCatalogApp? App = null);

public sealed record PamCatalogApp(string? Kind = null, string? Host = null);

public sealed record PamCatalog(
    IReadOnlyList<PamCatalogFolder> Folders,
    IReadOnlyList<PamCatalogServer> Servers)
{
    /// <summary>
    /// One shared instance built once from empty arrays, so it has no folders and no servers.
    /// </summary>
    public static PamCatalog Empty { get; } = new(Array.Empty<PamCatalogFolder>(), Array.Empty<PamCatalogServer>());
}
