using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TerminalManager.Services.PamGateway;

/// <summary>
/// One server in the requestable feed, with the accounts the caller may request on it.
/// </summary>
public sealed record PamRequestableServer(
    Guid Id,
    string Name,
    Guid? FolderId,
    string Protocol,
    IReadOnlyList<PamRequestableAccount> Accounts,
    bool? Weak = null);
