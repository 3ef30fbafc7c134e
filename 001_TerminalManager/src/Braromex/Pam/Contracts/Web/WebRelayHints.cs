namespace Braromex.Pam.Contracts.Web;

/// <summary>
/// What the web session allows: file transfer ("none", "up", "down", "both") and clipboard
/// ("none", "in", "out", "both").
/// </summary>
public sealed record WebRelayHints(string Files, string Clipboard);
