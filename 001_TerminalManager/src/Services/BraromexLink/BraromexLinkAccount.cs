using System.Collections.Concurrent;
using System.Text.Json;

namespace TerminalManager.Services.BraromexLink;

/// <summary>
/// The BURSUcloud account owning a client instance: its key and the API client that speaks
/// for it.
/// </summary>
public sealed record BraromexLinkAccount(string Key, BraromexCloudAccountClient Api);
