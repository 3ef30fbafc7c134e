/*
 * Defines the request sent to the PAM gateway for a ticket to a server account, the VNC and web
 * ticket records, and the data for opening a VNC session. Record ToString calls PrintMembers, and
 * each of the three ticket-bearing records supplies its own. As a result, Ticket prints as ***
 * instead of its value, Notice is left out, and the other fields print as usual.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TerminalManager.Services.PamGateway;

/// <summary>Request to the PAM gateway for a ticket to a server account.</summary>
internal sealed record PamTicketRequest(Guid Server, Guid Account,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Accept = null);

/// <summary>
/// Clipboard and RemoteInput are nullable, so a missing value stays null and does not read as
/// false.
/// </summary>
public sealed record PamVncTicket(
    string Ticket,
    DateTimeOffset ExpiresAt,
    string Kind,
    string VncHost,
    int VncPort,
    string VncUser,
    string GatewayCertSpkiSha256,
    string? Notice,
    string? Clipboard,
    bool? RemoteInput)
{
    /// <summary>
    /// Returning true tells the record's ToString that members were written, so it adds a space
    /// before the closing brace.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Ticket is replaced with a fixed ***, so logs and debugger output never show the ticket
        // string.
        builder.Append("Ticket = ***, ExpiresAt = ").Append(ExpiresAt).Append(", Kind = ").Append(Kind).Append(", VncHost = ").Append(VncHost).Append(", VncPort = ").Append(VncPort).Append(", VncUser = ").Append(VncUser).Append(", GatewayCertSpkiSha256 = ").Append(GatewayCertSpkiSha256).Append(", Clipboard = ").Append(Clipboard).Append(", RemoteInput = ").Append(RemoteInput);
        return true;
    }
}

public sealed record PamWebTicket(
    string Ticket,
    DateTimeOffset ExpiresAt,
    string Kind,
    string WebHost,
    int WebPort,
    string GatewayCertSpkiSha256,
    string? StartUrl,
    string? ServerName,
    string? AccountName,
    string? Notice)
{
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // StringBuilder appends nothing for a null string, so an absent StartUrl or name prints as
        // empty text.
        builder.Append("Ticket = ***, ExpiresAt = ").Append(ExpiresAt).Append(", Kind = ").Append(Kind).Append(", WebHost = ").Append(WebHost).Append(", WebPort = ").Append(WebPort).Append(", GatewayCertSpkiSha256 = ").Append(GatewayCertSpkiSha256).Append(", StartUrl = ").Append(StartUrl).Append(", ServerName = ").Append(ServerName).Append(", AccountName = ").Append(AccountName);
        return true;
    }
}

/// <summary>Data needed to open a VNC session through the PAM gateway.</summary>
public sealed record PamVncOpen(
    string Host,
    int Port,
    string User,
    string Ticket,
    string SpkiSha256,
    string? Notice,
    string? Clipboard,
    bool RemoteInput)
{
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // RemoteInput is a plain bool here, so it always prints True or False rather than empty.
        builder.Append("Host = ").Append(Host).Append(", Port = ").Append(Port).Append(", User = ").Append(User).Append(", Ticket = ***, SpkiSha256 = ").Append(SpkiSha256).Append(", Clipboard = ").Append(Clipboard).Append(", RemoteInput = ").Append(RemoteInput);
        return true;
    }
}
