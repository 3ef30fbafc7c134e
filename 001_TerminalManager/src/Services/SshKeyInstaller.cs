using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using Renci.SshNet;

using TerminalManager.Localization;
using TerminalManager.Models;

namespace TerminalManager.Services;

/// <summary>
/// Puts this computer's key into a machine's authorized_keys — once, by password,
/// so that every next login is by key alone.
/// </summary>
public static class SshKeyInstaller
{
    // What the answer carries and what may leave it as the whole line.
    internal const string CountMarker = "bcm-count:";
    internal const int MaximumDetailLength = 512;

    // The most kept of a command's output, and the longest key line accepted.
    private const int MaximumKeptBytes = 16_384;

    // Where this user's keys live. On OpenWrt, root's keys are read by Dropbear
    // from /etc/dropbear/authorized_keys instead of the home directory.
    private const string PickFile =
        "f=$HOME/.ssh/authorized_keys; " +
        "if [ -f /etc/openwrt_release ]; then u=$LOGNAME; " +
        "if [ -z \"$u\" ]; then if [ \"$(id -u)\" = 0 ]; then u=root; fi; fi; " +
        "if [ \"$u\" = root ]; then f=/etc/dropbear/authorized_keys; fi; " +
        "fi; ";

    // One option of an authorized_keys line, such as from="..." or no-pty.
    private const string KeyOptionToken = "[A-Za-z0-9-]+(=\"[^\"\\]*([\\].[^\"\\]*)*\")?";

    private static string InSh(string script)
    {
        // The login shell may be anything; sh runs the script, which must reach it
        // unchanged inside single quotes.
        if (script.Contains('\'') || script.Contains('!')
            || script.Contains("\\\\", StringComparison.Ordinal)
            || script.Contains('\n') || script.Contains('\r'))
        {
            // Thrown rather than quietly escaped, so a script that would be changed on the way is
            // never sent at all.
            throw new InvalidOperationException("The script would not reach sh unchanged.");
        }

        // Single quotes hold everything literally in sh, so nothing in the script is expanded
        // before sh sees it; the checks above keep out the one character that would end the
        // quoting early.
        return "exec sh -c '" + script + "'";
    }

    /// <summary>Puts an expression in double quotes for the shell, escaping quotes and dollars.</summary>
    private static string Quoted(string ere) =>
        "\"" + ere.Replace("\"", "\\\"", StringComparison.Ordinal)
            .Replace("$", "\\$", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// The command that appends an OpenSSH public key line to the login's
    /// authorized_keys, or null when a key comes out that should not be put there.
    /// </summary>
    /// <remarks>
    /// It only appends, and only when no line with the same key is there yet;
    /// nothing is moved and nothing is deleted.
    /// </remarks>
    public static string? BuildCommand(string publicKeyLine)
    {
        var split = Split(publicKeyLine);
        if (split is null)
        {
            return null;
        }

        // The whole line, with the comment, is what gets appended: the comment is
        // what names the key afterwards.
        var line = split.Value.Comment.Length == 0
            ? split.Value.Type + " " + split.Value.Base64
            : $"{split.Value.Type} {split.Value.Base64} {split.Value.Comment}";

        // A file that does not end in a newline gets one before the new line.
        return InSh(
            "umask 077 && " + PickFile +
            "d=${f%/*}; " +
            "mkdir -p \"$d\" && touch \"$f\" && { " +
            "grep -qE -- " + Quoted(KeyLinePattern(split.Value.Type, split.Value.Base64)) +
            " \"$f\" || " +
            "if [ -s \"$f\" ] && [ -n \"$(tail -c 1 \"$f\")\" ]; then " +
            "printf \"\\n%s\\n\" \"" + line + "\" >> \"$f\"; " +
            "else printf \"%s\\n\" \"" + line + "\" >> \"$f\"; fi; } && { " +
            // Restores the SELinux context where restorecon exists; a failure there is ignored.
            "if type restorecon >/dev/null 2>&1; then restorecon -F \"$d\" \"$f\" 2>/dev/null || true; fi; }");
    }

    /// <summary>
    /// An extended regular expression matching an authorized_keys line with this key,
    /// with or without options before it and a comment after it.
    /// </summary>
    internal static string KeyLinePattern(string type, string base64) =>
        @"^[[:space:]]*(" + KeyOptionToken + @"(," + KeyOptionToken + @")*[[:space:]]+)?" +
        EreLiteral(type) + @"[[:space:]]+" + EreLiteral(base64) + @"([[:space:]].*)?$";

    /// <summary>What <paramref name="token"/> reads as, literally, inside an extended regular expression.</summary>
    /// <remarks>Throws for any character a key type or base64 body does not have.</remarks>
    private static string EreLiteral(string token)
    {
        var into = new StringBuilder(token.Length + 8);
        foreach (var character in token)
        {
            // These characters mean nothing special in an extended regular expression outside
            // brackets; the shell quoting later escapes the dollar and the double quote.
            if (char.IsAsciiLetterOrDigit(character) || character is '-' or '=' or '/' or '@' or '_')
            {
                into.Append(character);
            }
            else if (character is '+' or '.')
            {
                // Inside a bracket expression it stands for itself.
                into.Append('[').Append(character).Append(']');
            }
            else
            {
                // Throwing keeps any other character out of both the pattern and the shell text it
                // is put into.
                throw new ArgumentException("Not a key token.", nameof(token));
            }
        }

        return into.ToString();
    }

    /// <summary>
    /// The command that counts how many lines of the login's authorized_keys already
    /// hold the key, whatever options or comment each of them carries.
    /// The same file as BuildCommand.
    /// </summary>
    /// <remarks>
    /// The answer is the marker followed by the count; a path that exists but is not a
    /// regular file is reported and ends the command with status 2.
    /// </remarks>
    public static string? BuildVerifyCommand(string type, string base64) =>
        SshKeyGenerator.ParsePublicKeyLine(type + " " + base64) is (var t, var b, "") && type == t && base64 == b
            ? InSh(
                "umask 077; " + PickFile +
                "printf \"bcm-%s:\" count; " +
                "if [ -f \"$f\" ]; then grep -cE -- " + Quoted(KeyLinePattern(type, base64)) + " \"$f\"; " +
                "elif [ -e \"$f\" ]; then echo \"$f: not a regular file\"; exit 2; " +
                "else echo 0; fi")
            : throw new ArgumentException("Not an SSH public key type and base64.", nameof(base64));

    /// <summary>How long the remote answer may run before the session gives up on it and says as much.</summary>
    /// <remarks>
    /// An exec channel may not end until its process has exited, so a command that keeps
    /// its output open would otherwise hold the session here.
    /// </remarks>
    internal static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(20);

    /// <summary>Appends this computer's key to the given login on the machine, unless a line with the same key body is already there.</summary>
    /// <remarks>
    /// A key whose base64 body is already there is left as it is, whatever its label, so the
    /// same key does not gain a second line on every sign-in with the same password.
    /// </remarks>
    public static async Task<(SshKeyInstallResult Result, string? Detail)> InstallAsync(
        SshConnectOptions options, string publicKeyLine, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(options);
        _ = Split(publicKeyLine)
            ?? throw new ArgumentException("Not an SSH public key line.", nameof(publicKeyLine));

        try
        {
            // Split is repeated inside; the check above only makes a bad line fail before any
            // connection is made.
            return await InstallOnAsync(options, publicKeyLine, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ct.IsCancellationRequested && ex is not OperationCanceledException)
        {
            // A cancelled link may surface as a transport fault: the panel promises cancellation
            // as cancellation.
            throw new OperationCanceledException(ex.Message, ex, ct);
        }
    }

    private static async Task<(SshKeyInstallResult Result, string? Detail)> InstallOnAsync(
        SshConnectOptions options, string publicKeyLine, CancellationToken ct)
    {
        return await Task.Run(async () =>
        {
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(ct);

            // The bastion is crossed exactly as a session crosses it, then the target is reached
            // across it. The client is disposed first, then the tunnel.
            options = SshMacReader.WithLoginCeiling(options);
            // Declared before the client, so the client is disposed first and the tunnel after it.
            using var forward = SshJumpTunnel.Open(options, cancel.Token);
            // Through a jump host the client connects to the tunnel's local end, while the host
            // key is still checked against the real host and port.
            var target = forward is null
                ? options
                : options with
                {
                    Host = forward.LocalHost,
                    Port = (int)forward.LocalPort,
                    HostKeyHost = options.Host,
                    HostKeyPort = options.Port,
                    JumpHost = null,
                };

            using var client = new SshClient(SshConnectionFactory.BuildConnectionInfo(target));

            try
            {
                await SshConnectionFactory.ConnectAsync(client, target, cancel.Token).ConfigureAwait(false);

                // Cancelling the token disconnects the client, so whichever command is in
                // flight stops waiting.
                using var stop = cancel.Token.Register(
                    static c => { try { ((SshClient)c!).Disconnect(); } catch { } }, client);
                // The timeout starts only after the connection is up, so it covers the commands
                // and not the sign-in.
                cancel.CancelAfter(AnswerTimeout);

                // Two tokens go in: the linked one that also ends on the timeout, and the caller's
                // own, so InstallWith can tell the two apart.
                return await InstallWith(
                    (c, t) => RunAsync(client, c, t), publicKeyLine, cancel.Token, ct).ConfigureAwait(false);
            }
            finally
            {
                // Disconnect may throw on a link already broken, for example by the timeout
                // callback; that is ignored so the result or the first fault gets through.
                try { client.Disconnect(); } catch { }
            }
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Signs in to the row with PUBLIC KEY ALONE, and says whether that worked.
    /// </summary>
    /// <remarks>
    /// Successful authentication is enough; the session is closed again at once and opens
    /// no shell. Any failure to sign in reads as false unless the caller cancelled.
    /// </remarks>
    public static async Task<bool> SignsInWithKeyAsync(
        SshConnectOptions row, string privateKey, string? passphrase, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(row);
        ct.ThrowIfCancellationRequested();

        // Nothing is tried without a key; a blank one gives false without connecting.
        if (string.IsNullOrWhiteSpace(privateKey))
        {
            return false;
        }

        // The caller's row is copied, not changed; KeyOnly clears every other way of signing in,
        // so success can only come from the key.
        var trial = SshMacReader.WithLoginCeiling(KeyOnly(row, privateKey, passphrase));
        return await Task.Run(async () =>
        {
            try
            {
                using var forward = SshJumpTunnel.Open(trial, ct);
                var target = forward is null
                    ? trial
                    : trial with
                    {
                        Host = forward.LocalHost,
                        Port = (int)forward.LocalPort,
                        HostKeyHost = trial.Host,
                        HostKeyPort = trial.Port,
                        JumpHost = null,
                    };

                using var client = new SshClient(SshConnectionFactory.BuildConnectionInfo(target));

                try
                {
                    await SshConnectionFactory.ConnectAsync(client, target, ct).ConfigureAwait(false);

                    // Public key alone.
                    return client.IsConnected;
                }
                finally
                {
                    try { client.Disconnect(); } catch { }
                }
            }
            catch when (!ct.IsCancellationRequested)
            {
                return false;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Only with the caller cancelled: a fault then is reported as cancellation, with
                // the fault kept as the inner exception.
                throw new OperationCanceledException(ex.Message, ex, ct);
            }
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A copy of a login that signs in with the given key alone: no agent, no password,
    /// no keyboard-interactive prompts, no forwards and no tmux.
    /// </summary>
    public static SshConnectOptions KeyOnly(SshConnectOptions row, string privateKey, string? passphrase)
    {
        ArgumentNullException.ThrowIfNull(row);
        return row with
        {
            UseKeyAuth = true,
            UseAgent = false,
            PrivateKey = privateKey,
            PrivateKeyPassphrase = string.IsNullOrEmpty(passphrase) ? null : passphrase,
            PrivateKeyPath = null,
            Password = null,
            AnswerAuthPrompts = null,
            OfferKeyboardInteractive = false,
            // Never longer than the key sign-in's own limit.
            ConnectTimeoutSeconds = row.ConnectTimeoutSeconds > 0 && row.ConnectTimeoutSeconds < KeySignInTimeoutSeconds
                ? row.ConnectTimeoutSeconds : KeySignInTimeoutSeconds,
            Forwards = [],
            Tmux = false,
        };
    }

    internal const int KeySignInTimeoutSeconds = 10;

    internal static async Task<(SshKeyInstallResult Result, string? Detail)> InstallWith(
        Func<string, CancellationToken, Task<RemoteAnswer>> run, string publicKeyLine,
        CancellationToken answer, CancellationToken ct)
    {
        var split = Split(publicKeyLine)
            ?? throw new ArgumentException("Not an SSH public key line.", nameof(publicKeyLine));

        // Both commands exist before either is sent.
        var count = BuildVerifyCommand(split.Type, split.Base64);
        // BuildCommand cannot return null here, because Split above already accepted the same
        // line.
        var append = BuildCommand(publicKeyLine)!;

        try
        {
        var first = await run(count, answer).ConfigureAwait(false);
        // A missing marker is checked before the count, so a shell that did not run the script is
        // told apart from a plain failure.
        if (!first.Output.Contains(CountMarker, StringComparison.Ordinal))
        {
            // No marker: the login's shell did not run the command as a POSIX shell would.
            return (SshKeyInstallResult.NotPosixShell, Words(first));
        }

        var have = CountIn(first);
        if (have is null)
        {
            return (SshKeyInstallResult.Failed, Words(first));
        }

        // Any line with the same body counts, whatever its options or comment, so nothing is
        // appended a second time.
        if (have > 0)
        {
            return (SshKeyInstallResult.AlreadyThere, null);
        }

        var wrote = await run(append, answer).ConfigureAwait(false);
        if (wrote.ExitStatus != 0)
        {
            return (SshKeyInstallResult.Failed, Words(wrote));
        }

        // Counted afterwards by the same rule, so the key is recognised by its body.
        var after = await run(count, answer).ConfigureAwait(false);
        // Installed only when the count after the append finds the key; a status of 0 alone is not
        // taken as proof.
        return CountIn(after) is > 0
            ? (SshKeyInstallResult.Installed, null)
            : (SshKeyInstallResult.Failed, Words(after));

        }
        catch (Exception) when (answer.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // Only the per-step ceiling gets this far as a fault: the caller's own
            // cancellation is MEANT to surface as such, below, not as this wording.
            return (SshKeyInstallResult.Failed, LocalizationService.N(
                "The login succeeded, but the machine did not answer within {0} second.|The login succeeded, but the machine did not answer within {0} seconds.",
                (int)AnswerTimeout.TotalSeconds));
        }
        catch (Exception ex) when (ex is not OperationCanceledException && !ct.IsCancellationRequested)
        {
            // Reached when neither the step timeout nor the caller has cancelled; the message is
            // cut to one line for the panel.
            return (SshKeyInstallResult.Failed, OneLine(ex.Message));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Reached only when the caller has cancelled, so every fault then surfaces as
            // cancellation.
            throw new OperationCanceledException(ex.Message, ex, ct);
        }
    }

    /// <summary>Splits the line into key, base64 and comment or says it is not one.</summary>
    /// <remarks>
    /// The type and base64 must parse as a public key on their own; the comment is sanitised
    /// before it is used.
    /// </remarks>
    private static (string Type, string Base64, string Comment)? Split(string line)
    {
        // Nothing arrives from outside that could go beyond this.
        if (string.IsNullOrEmpty(line) || line.Length > MaximumKeptBytes)
        {
            return null;
        }

        // No control characters but tab.
        foreach (var c in line)
        {
            // A newline or carriage return would split the line in authorized_keys and would also
            // be refused by InSh.
            if (c != '\t' && char.IsControl(c))
            {
                return null;
            }
        }

        var trimmed = line.Trim(' ', '\t');
        var sp = trimmed.IndexOfAny(new[] { ' ', '\t' });
        // Zero means the line starts with a separator, which cannot happen after the trim, and -1
        // means there is no body; both are refused.
        if (sp <= 0)
        {
            return null;
        }

        var type = trimmed[..sp];
        trimmed = trimmed[sp..].TrimStart(' ', '\t');
        var sp2 = trimmed.IndexOfAny(new[] { ' ', '\t' });
        var base64 = sp2 < 0 ? trimmed : trimmed[..sp2];
        var rest = sp2 < 0 ? "" : trimmed[sp2..];
        // Only type and base64 must parse; a non-empty third element means the two did not stand
        // alone as a key.
        if (SshKeyGenerator.ParsePublicKeyLine(type + " " + base64) is (var t, var b, ""))
        {
            // The type and body returned are the parser's, and the comment is sanitised because it
            // goes into the shell script in double quotes.
            return (t, b, SshKeyGenerator.SanitizeComment(rest));
        }

        return null;
    }

    /// <summary>What the answer says about the count, or null when it does not say one at all.</summary>
    /// <remarks>
    /// Found by its own marker and nothing looser: the last marker in the answer, followed
    /// by digits and the end of a line.
    /// </remarks>
    private static readonly Regex CountAnswer =
        new(Regex.Escape(CountMarker) + @"(\d{1,9})(?=\r?\n|$)", RegexOptions.RightToLeft | RegexOptions.CultureInvariant);

    private static int? CountIn(RemoteAnswer answer)
    {
        // grep -c exits 1 when it counts zero lines, so 1 still carries a valid count of 0; status
        // 2 and anything else mean no count.
        if (answer.ExitStatus is not (0 or 1))
        {
            return null;
        }

        var match = CountAnswer.Match(answer.Output);

        // At most nine digits are matched, so the parse always fits in an int.
        return match.Success
            ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>What can go to a panel as the machine's own wording.</summary>
    /// <remarks>
    /// The error stream when it says anything, otherwise the output without the marker,
    /// collapsed to one line.
    /// </remarks>
    private static string? Words(RemoteAnswer answer) =>
        OneLine(answer.Error) ?? OneLine(answer.Output.Replace(CountMarker, "", StringComparison.Ordinal));

    /// <summary>One length of text, without the control sequences of it or two gaps in a row.</summary>
    internal static string? OneLine(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        var line = new StringBuilder(Math.Min(text.Length, MaximumDetailLength));
        foreach (var character in text)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(character);
            if (character is '\t' or '\n' or '\r'
                || category is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator)
            {
                // Every kind of line break becomes at most one space, so the panel text stays on
                // one line.
                if (line.Length > 0 && line[^1] != ' ')
                {
                    line.Append(' ');
                }
            }
            else if (category is UnicodeCategory.Control or UnicodeCategory.Format)
            {
                // Invisible; dropped.
            }
            else if (character != ' ' || line.Length == 0 || line[^1] != ' ')
            {
                line.Append(character);
            }

            // Stops at the limit even in the middle of input, so a long answer costs no more than
            // 512 characters.
            if (line.Length >= MaximumDetailLength)
            {
                break;
            }
        }

        // A half surrogate is not text either.
        if (line.Length > 0 && char.IsHighSurrogate(line[^1]))
        {
            line.Length--;
        }

        // Trim drops a space left over from a break at either end, so an answer of only breaks
        // becomes null.
        var answer = line.ToString().Trim();

        return answer.Length == 0 ? null : answer;
    }

    /// <summary>
    /// What one command answered: its exit status, output and error output.
    /// </summary>
    /// <remarks>
    /// Both streams are drained while the command runs; the exit status is read once the
    /// command has finished.
    /// </remarks>
    private static async Task<RemoteAnswer> RunAsync(
        SshClient client, string text, CancellationToken token)
    {
        var command = client.CreateCommand(text);
        Task started;
        try
        {
            started = command.ExecuteAsync(token);
        }
        catch
        {
            // ExecuteAsync can throw after the command has already begun on the remote host,
            // without returning the task Dispose waits on.
            SshCommandFaults.ObserveUnreturnedTask(command);
            // The command is not disposed on this path, so its finalizer is suppressed instead.
            GC.SuppressFinalize(command);
            throw;
        }

        // Disposed only once ExecuteAsync has returned its task, which Dispose waits on.
        using var _ = command;
        var output = Drain(command.OutputStream);
        var error = Drain(command.ExtendedOutputStream);

        // The command is awaited after both drains have started, so a full output stream cannot
        // stall the remote process while this waits for it.
        await started.ConfigureAwait(false);
        var exit = command.ExitStatus;

        return new RemoteAnswer(exit, await output.ConfigureAwait(false), await error.ConfigureAwait(false));
    }

    /// <summary>
    /// Reads what a machine says up to its end, keeping what can be shown.
    /// </summary>
    /// <remarks>
    /// Everything is read so the channel is not held up, but only the first
    /// <see cref="MaximumKeptBytes"/> bytes are kept.
    /// </remarks>
    private static Task<string> Drain(Stream stream) =>
        Task.Factory.StartNew(() =>
        {
            var kept = new MemoryStream();
            var chunk = new byte[4096];
            try
            {
                int n;
                // Reading goes on after the cap is reached so the channel keeps moving and the
                // command can finish.
                while ((n = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    if (kept.Length < MaximumKeptBytes)
                    {
                        // Writes only up to the cap: with 16,380 bytes kept and a 4,096-byte
                        // chunk, just 4 bytes go in and the rest of the chunk is read and dropped.
                        kept.Write(chunk, 0, (int)Math.Min(n, MaximumKeptBytes - kept.Length));
                    }
                }
            }
            catch
            {
                // Whatever was kept is what gets matched.
            }

            // GetBuffer is longer than the data, so only kept.Length bytes are decoded; a
            // multibyte character cut by the cap decodes as a replacement character.
            return Encoding.UTF8.GetString(kept.GetBuffer(), 0, (int)kept.Length);
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    /// <summary>What one command answered, with the machine's own exit status.</summary>
    internal readonly record struct RemoteAnswer(int? ExitStatus, string Output, string Error);
}
