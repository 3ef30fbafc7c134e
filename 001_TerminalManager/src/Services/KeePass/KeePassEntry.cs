/*
 * Holds one imported entry; every string starts empty and both lists start empty, so a reader that
 * fills only some fields leaves no nulls. Both CSV readers fill title, user name, password, URL
 * and notes.
 */
using System.Collections.Generic;

namespace TerminalManager.Services.KeePass;

/// <summary>One entry read from a password database or export.</summary>
internal sealed class KeePassEntry
{
    public bool InRecycleBin { get; set; }
    public bool IsHistory { get; set; }
    public bool IsMetaInfo { get; set; }
    public bool UnreadableSecret { get; set; }
    public bool Unsupported { get; set; }
    /// <summary>
    /// Group names below the root joined with backslashes, e.g. Root/Servers/Web becomes
    /// Servers\Web; empty for an entry at the root.
    /// </summary>
    public string GroupPath { get; set; } = "";
    public string Title { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public string Url { get; set; } = "";
    public string Notes { get; set; } = "";
    public string Otp { get; set; } = "";
    public List<KeyValuePair<string, string>> CustomFields { get; } = new List<KeyValuePair<string, string>>();
    public List<string> ProtectedFieldNames { get; } = new List<string>();
    public string PrivateKey { get; set; } = "";
    public string PublicKey { get; set; } = "";
    public string KeyPassphrase { get; set; } = "";
}
