/*
 * Defines the settings for an SSH connection, a record describing a presented host key, an
 * exception for a pinned-key mismatch, and a helper that holds extra lines back until they can be
 * spliced into terminal output. The settings can nest through JumpHost, and host-key trust and
 * auth prompts are answered through the callback properties. LateTerminalLines takes lines through
 * Offer, possibly from another thread. On each output chunk, Through finds where they can be
 * inserted: at the start of a line and outside the alternate screen. It keeps a short tail of
 * earlier output, so escape sequences split across chunks are still recognized.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using TerminalManager.Localization;
using TerminalManager.Models;

namespace TerminalManager.Services;

public sealed record SshConnectOptions
{
    public required string Host { get; init; }
    public required int Port { get; init; }
    public required string Username { get; init; }

    /// <summary>The gateway to hop through, when there is one.</summary>
    public SshConnectOptions? JumpHost { get; init; }

    /// <summary>Whose fingerprint the <see cref="HostKeyPolicy"/> and <see cref="PinnedHostKeySha256"/> refer to.</summary>
    public string? HostKeyHost { get; init; }
    public int? HostKeyPort { get; init; }

    public string? Password { get; init; }
    public bool UseKeyAuth { get; init; }
    public string? PrivateKeyPath { get; init; }
    public string? PrivateKey { get; init; }
    public string? PrivateKeyPassphrase { get; init; }
    public bool UseAgent { get; init; }
    public IReadOnlyList<PortForward> Forwards { get; init; } = Array.Empty<PortForward>();
    public bool Tmux { get; init; }
    public string? TmuxSession { get; init; }
    public bool CommandControl { get; init; }
    public string? StartupCommand { get; init; }
    public int ConnectTimeoutSeconds { get; init; } = 15;
    public int KeepAliveSeconds { get; init; } = 15;
    public string TerminalType { get; init; } = "xterm-256color";
    public string HostKeyPolicy { get; init; } = "tofu";
    public string? PinnedHostKeySha256 { get; init; }
    public Func<HostKeyPromptInfo, HostKeyDecision>? VerifyHostKey { get; init; }
    public Func<SshAuthChallenge, CancellationToken, string[]>? AnswerAuthPrompts { get; init; }
    public bool OfferKeyboardInteractive { get; init; } = true;

    /// Secrets are masked so the options can be printed safely.
    private bool PrintMembers(StringBuilder builder)
    {
        // A record's ToString calls PrintMembers, so the nested JumpHost's secrets are masked the
        // same way. Properties not appended here, such as Forwards and the callbacks, are left out
        // of the printed form.
        builder.Append("Host = ").Append(Host)
            .Append(", Port = ").Append(Port)
            .Append(", Username = ").Append(Username)
            .Append(", Password = ").Append(Password == null ? "null" : "***")
            .Append(", UseKeyAuth = ").Append(UseKeyAuth)
            .Append(", PrivateKey = ").Append(PrivateKey == null ? "null" : "***")
            .Append(", PrivateKeyPath = ").Append(PrivateKeyPath)
            .Append(", PrivateKeyPassphrase = ").Append(PrivateKeyPassphrase == null ? "null" : "***")
            .Append(", UseAgent = ").Append(UseAgent)
            .Append(", HostKeyHost = ").Append(HostKeyHost)
            .Append(", HostKeyPort = ").Append(HostKeyPort)
            .Append(", HostKeyPolicy = ").Append(HostKeyPolicy)
            .Append(", PinnedHostKeySha256 = ").Append(PinnedHostKeySha256)
            .Append(", JumpHost = ").Append(JumpHost?.ToString() ?? "null");
        // Returning true tells the record's ToString that members were written.
        return true;
    }
}

public sealed record HostKeyPromptInfo(string Host, int Port, string FingerprintSha256, string KeyType, int KeyLengthBits, string? PreviousFingerprint)
{
    public bool StoreUnreadable { get; init; }
}

public sealed class HostKeyPinMismatchException : InvalidOperationException
{
    /// <summary>
    /// Expected and Presented keep both fingerprints for the caller, because the message itself is
    /// a fixed localized text without them.
    /// </summary>
    public HostKeyPinMismatchException(string expected, string presented, Exception? inner = null)
        : base(LocalizationService.T("The gateway's SSH key does not match the one it announced, so the connection was refused. Tell the administrator."), inner)
    { Expected = expected; Presented = presented; }

    public string Expected { get; }
    public string Presented { get; }
}

/// <summary>
/// Holds lines back until the terminal output reaches the start of a line outside the alternate screen, then releases them
/// together with the position in the chunk where they belong.
/// </summary>
internal sealed class LateTerminalLines
{
    /// <summary>
    /// The longest marker is eight characters, so seven kept characters plus at least one new
    /// character is enough to catch any marker split across two chunks.
    /// </summary>
    private const int Tail = 7;
    private static readonly string[] Enter = { "\u001b[?1049h", "\u001b[?1047h", "\u001b[?47h" };
    private static readonly string[] Leave = { "\u001b[?1049l", "\u001b[?1047l", "\u001b[?47l" };

    private readonly object _gate = new();
    private readonly List<string> _waiting = new();
    private bool _lineStart = true;
    private bool _alternate;
    private string _tail = "";

    public void Offer(string line)
    {
        lock (_gate) _waiting.Add(line);
    }

    /// The held lines and the offset in <paramref name="chunk"/> to insert them at, or null while they must wait.
    public (string Out, int Hold)? Through(string chunk)
    {
        lock (_gate)
        {
            // Offset 0 is allowed only when lines are waiting, the previous chunk ended with a
            // newline, and the terminal is not in the alternate screen.
            int cut = _waiting.Count > 0 && _lineStart && !_alternate ? 0 : -1;
            var seen = _tail + chunk;
            for (int i = 0; i < seen.Length; i++)
            {
                if (seen[i] == '\x1b')
                {
                    foreach (var s in Enter)
                        if (Starts(seen, i, s)) { if (i + s.Length > _tail.Length) _alternate = true; break; }
                    foreach (var s in Leave)
                        if (Starts(seen, i, s)) { if (i + s.Length > _tail.Length) _alternate = false; break; }
                }
                else if (seen[i] == '\n' && i >= _tail.Length && !_alternate && _waiting.Count > 0)
                    cut = i + 1 - _tail.Length;
            }
            // An empty chunk leaves the line-start flag and the tail unchanged.
            if (chunk.Length > 0) { _lineStart = chunk[^1] == '\n'; _tail = seen.Length <= Tail ? seen : seen[^Tail..]; }

            // On null the lines stay queued for a later chunk.
            if (cut < 0) return null;
            string held = string.Concat(_waiting);
            _waiting.Clear();
            return (held, cut);
        }
    }

    /// <summary>
    /// If text ends before the whole marker, the compared lengths differ and this is false. A
    /// marker cut off at the end is then matched on the next call through the tail.
    /// </summary>
    private static bool Starts(string text, int at, string what)
        => string.CompareOrdinal(text, at, what, 0, what.Length) == 0;
}
