using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace TerminalManager.Services;

/// <summary>
/// Builds the SSH.NET connection for a set of <see cref="SshConnectOptions"/> and connects it:
/// the sign-in methods the options allow (agent keys, a key file, the password, keyboard-interactive
/// answered by <see cref="KeyboardInteractiveResponder"/>) and the host key check against the pin or
/// the known-hosts store.
/// </summary>
public static class SshConnectionFactory
{
    /// <summary>The responder of each connection built here, found again when it connects.</summary>
    private static readonly ConditionalWeakTable<ConnectionInfo, KeyboardInteractiveResponder> Responders = new();

    /// <summary>The connection for <paramref name="opt"/>, sign-in methods in the order they are tried.</summary>
    public static ConnectionInfo BuildConnectionInfo(SshConnectOptions opt)
    {
        var methods = new List<AuthenticationMethod>();
        var keys = new List<IPrivateKeySource>();
        if (opt.UseAgent)
        {
            // An agent that is not running offers nothing; the other methods still apply.
            try
            {
                foreach (var identity in SshAgentClient.ListIdentities())
                    keys.Add(new SshAgentKeySource(identity));
            }
            catch (Exception) { }
        }
        if (opt.UseKeyAuth)
        {
            string? passphrase = string.IsNullOrEmpty(opt.PrivateKeyPassphrase) ? null : opt.PrivateKeyPassphrase;
            if (!string.IsNullOrWhiteSpace(opt.PrivateKey))
            {
                using var text = new MemoryStream(Encoding.UTF8.GetBytes(opt.PrivateKey));
                keys.Add(new PrivateKeyFile(text, passphrase));
            }
            else if (!string.IsNullOrWhiteSpace(opt.PrivateKeyPath))
            {
                keys.Add(new PrivateKeyFile(opt.PrivateKeyPath, passphrase));
            }
        }
        if (keys.Count > 0)
            methods.Add(new PrivateKeyAuthenticationMethod(opt.Username, keys.ToArray()));
        if (!string.IsNullOrEmpty(opt.Password))
            methods.Add(new PasswordAuthenticationMethod(opt.Username, opt.Password));

        KeyboardInteractiveResponder? responder = null;
        if (opt.OfferKeyboardInteractive)
        {
            responder = new KeyboardInteractiveResponder(opt.HostKeyHost ?? opt.Host, opt.HostKeyPort ?? opt.Port,
                opt.Username, opt.Password, opt.AnswerAuthPrompts);
            var keyboard = new KeyboardInteractiveAuthenticationMethod(opt.Username);
            keyboard.AuthenticationPrompt += (_, e) =>
            {
                var prompts = e.Prompts.Select(p => (p.Request, p.IsEchoed)).ToList();
                var answers = responder.Answer(e.Instruction, prompts);
                for (int i = 0; i < answers.Length; i++)
                    e.Prompts[i].Response = answers[i];
            };
            methods.Add(keyboard);
        }
        // A server that lets anyone in still needs one method to be offered.
        if (methods.Count == 0)
            methods.Add(new NoneAuthenticationMethod(opt.Username));

        var info = new ConnectionInfo(opt.Host, opt.Port, opt.Username, methods.ToArray())
        {
            Timeout = TimeSpan.FromSeconds(Math.Max(1, opt.ConnectTimeoutSeconds)),
        };
        if (responder != null) Responders.AddOrUpdate(info, responder);
        return info;
    }

    /// <summary>Connects <paramref name="client"/>, checking the host key on the way; blocks.</summary>
    public static void Connect(BaseClient client, SshConnectOptions opt)
        => ConnectAsync(client, opt, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Connects <paramref name="client"/>. A host key that does not match the announced pin throws
    /// <see cref="HostKeyPinMismatchException"/>; a sign-in the user dismissed throws
    /// <see cref="SshAuthCancelledException"/> (see <see cref="AuthCancelIn"/>).
    /// </summary>
    public static async Task ConnectAsync(BaseClient client, SshConnectOptions opt, CancellationToken ct)
    {
        Exception? refusal = null;
        void OnHostKey(object? sender, HostKeyEventArgs e)
        {
            try { e.CanTrust = CheckHostKey(opt, e.FingerPrintSHA256, e.HostKeyName, e.KeyLength); }
            catch (Exception ex) { refusal = ex; e.CanTrust = false; }
        }

        Responders.TryGetValue(client.ConnectionInfo, out var responder);
        responder?.BeginLogin(ct);
        client.HostKeyReceived += OnHostKey;
        try
        {
            await client.ConnectAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (refusal != null)
        {
            // The library only says the key exchange failed; the reason is the refusal.
            throw refusal is HostKeyPinMismatchException or OperationCanceledException
                ? refusal
                : new SshConnectionException(refusal.Message, ex);
        }
        catch (SshAuthenticationException)
        {
            responder?.AttemptRefused();
            throw;
        }
        finally
        {
            client.HostKeyReceived -= OnHostKey;
        }
    }

    /// <summary>
    /// Whether the presented key may be used: the announced pin when there is one, else the
    /// known-hosts store under the policy ("off" takes any key, "strict" only the pinned one,
    /// "tofu" asks about a new or changed key).
    /// </summary>
    internal static bool CheckHostKey(SshConnectOptions opt, string presented, string keyType, int keyLength)
    {
        if (!string.IsNullOrEmpty(opt.PinnedHostKeySha256))
        {
            if (Fingerprint(opt.PinnedHostKeySha256) == Fingerprint(presented)) return true;
            throw new HostKeyPinMismatchException(opt.PinnedHostKeySha256, presented);
        }
        string policy = (opt.HostKeyPolicy ?? "tofu").Trim().ToLowerInvariant();
        if (policy == "off") return true;

        string host = opt.HostKeyHost ?? opt.Host;
        int port = opt.HostKeyPort ?? opt.Port;
        string? known = KnownHostsService.GetFingerprint(host, port, presented);
        if (known != null && Fingerprint(known) == Fingerprint(presented)) return true;
        if (policy == "strict") return false;

        if (opt.VerifyHostKey is null)
        {
            // Nobody to ask: a first contact is trusted and remembered, a changed key is not.
            if (known != null) return false;
            KnownHostsService.Trust(host, port, presented);
            return true;
        }
        var decision = opt.VerifyHostKey(new HostKeyPromptInfo(host, port, presented, keyType, keyLength, known)
        {
            StoreUnreadable = !KnownHostsService.StoreReadable(),
        });
        if (decision == HostKeyDecision.TrustAndRemember) KnownHostsService.Trust(host, port, presented);
        return decision != HostKeyDecision.Reject;
    }

    /// <summary>
    /// The sign-in the user dismissed, found in <paramref name="ex"/> or any exception inside it;
    /// null when the failure is something else.
    /// </summary>
    public static Exception? AuthCancelIn(Exception? ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is SshAuthCancelledException) return e;
            if (e is AggregateException aggregate)
                foreach (var inner in aggregate.InnerExceptions)
                    if (AuthCancelIn(inner) is { } found) return found;
        }
        return null;
    }

    /// <summary>A SHA-256 fingerprint in one form: no "SHA256:" prefix, no base64 padding.</summary>
    private static string Fingerprint(string value)
    {
        var v = value.Trim();
        if (v.StartsWith("SHA256:", StringComparison.OrdinalIgnoreCase)) v = v[7..];
        return v.TrimEnd('=');
    }
}
