using System.Text;
using System.Text.RegularExpressions;

namespace TerminalManager.Services.Ai;

/// <summary>
/// Secret Shield: replaces secrets in text bound for an AI provider, a report or a support bundle
/// with a marker naming what was hidden. Private keys, credentials in URLs, well-known token
/// formats, password hashes and "password=…"-style assignments are found anywhere; output of a
/// command that reads secrets (env, .env files, shadow, secret stores) also loses every assigned
/// value.
/// </summary>
public static class AiSecretRedactor
{
    private const RegexOptions Options = RegexOptions.Compiled | RegexOptions.CultureInvariant;

    private static readonly Regex PemBegin = new(@"-----BEGIN ((?:[A-Z0-9]+ )*PRIVATE KEY(?: BLOCK)?)-----", Options);

    // Each pattern replaces group "v" when present, otherwise the whole match.
    private static readonly (string Category, Regex Pattern)[] Patterns =
    [
        ("url-credentials", new(@"\b[a-z][a-z0-9+.\-]*://[^\s:/@""'<>]+:(?<v>[^\s@/""'<>]+)@", Options | RegexOptions.IgnoreCase)),
        ("authorization", new(@"\b(?:authorization|proxy-authorization)\s*:\s*(?:bearer|basic|token|digest)\s+(?<v>[A-Za-z0-9._~+/=\-]{8,})", Options | RegexOptions.IgnoreCase)),
        ("bearer-token", new(@"\bbearer\s+(?<v>[A-Za-z0-9._~+/\-]{16,}=*)", Options | RegexOptions.IgnoreCase)),
        ("aws-key", new(@"\b(?:AKIA|ASIA)[0-9A-Z]{16}\b", Options)),
        ("github-token", new(@"\b(?:gh[pousr]_[A-Za-z0-9]{30,}|github_pat_[A-Za-z0-9_]{40,})\b", Options)),
        ("gitlab-token", new(@"\bglpat-[A-Za-z0-9_\-]{20,}\b", Options)),
        ("slack-token", new(@"\bxox[abposr]-[A-Za-z0-9\-]{10,}\b", Options)),
        ("api-key", new(@"\bsk-(?:ant-|proj-|or-)?[A-Za-z0-9_\-]{20,}\b", Options)),
        ("google-api-key", new(@"\bAIza[0-9A-Za-z_\-]{35}\b", Options)),
        ("jwt", new(@"\beyJ[A-Za-z0-9_\-]{8,}\.eyJ[A-Za-z0-9_\-]{8,}\.[A-Za-z0-9_\-]{8,}\b", Options)),
        ("password-hash", new(@"\$(?:1|2[abxy]?|5|6|y|7|argon2id?)\$[^\s:$]*\$[./A-Za-z0-9$=+,\-]{8,}", Options)),
        ("connection-string", new(@"(?:^|[;\s""'])(?:password|pwd)\s*=\s*(?<v>[^;\s""']+)", Options | RegexOptions.IgnoreCase | RegexOptions.Multiline)),
        ("password", new(@"(?<![A-Za-z0-9])(?:[A-Za-z0-9_.\-]*(?:password|passwd|passphrase|secret|token|api[_-]?key|access[_-]?key|private[_-]?key|client[_-]?secret)[A-Za-z0-9_.\-]*)[""']?\s*[:=]\s*[""']?(?<v>[^\s""',;]{4,})", Options | RegexOptions.IgnoreCase)),
        ("password-option", new(@"(?:^|\s)(?:--password|--passwd|--token|--secret|--api-key)(?:=|\s+)(?<v>[^\s-][^\s]{3,})", Options | RegexOptions.IgnoreCase | RegexOptions.Multiline)),
    ];

    // In the output of a secret source every assigned value goes, whatever its name.
    private static readonly Regex AnyAssignment = new(@"^(?<k>\s*(?:export\s+)?[A-Za-z_][A-Za-z0-9_.\-]*\s*[=:]\s*)(?<v>\S.*)$", Options | RegexOptions.Multiline);
    // name:hash:... lines of shadow-style files.
    private static readonly Regex ShadowLine = new(@"^(?<k>[a-z_][a-z0-9_\-]*\$?:)(?<v>[^:\s]{2,})(?=:)", Options | RegexOptions.Multiline);

    private static readonly Regex SensitiveSource = new(
        @"(^|[\s;|&(])(env|printenv|set|export\s+-p|declare\s+-x|compgen\s+-v)(\s|$|[;|&)])" +
        @"|\.env\b|\.netrc|\.pgpass|\.my\.cnf|\.git-credentials|\.npmrc|\.pypirc|\.aws/|\.docker/config|\.kube/config|kubeconfig" +
        @"|/etc/(g?shadow|sudoers|ssl/private|ssh/ssh_host_)|id_(rsa|dsa|ecdsa|ed25519)(?!\.pub)|\.pem\b|\.key\b|\.p12\b|\.pfx\b|\.keytab\b" +
        @"|wp-config\.php|credentials|secrets?\b|vault\s+(kv\s+get|read)|kubectl\s+get\s+secrets?|docker\s+inspect|Get-Credential|ConvertFrom-SecureString|Export-PfxCertificate|Get-Secret\b",
        Options | RegexOptions.IgnoreCase);

    /// <summary>
    /// Whether a command reads a place that holds secrets, so its output is shielded more strictly.
    /// </summary>
    public static bool IsSensitiveSource(string? command)
        => !string.IsNullOrWhiteSpace(command) && SensitiveSource.IsMatch(command);

    /// <summary>
    /// The spans of PEM private-key blocks as (start, end) with end exclusive; a block whose END
    /// line is missing runs to the end of the text.
    /// </summary>
    public static IEnumerable<(int Start, int End)> PrivateKeyBlocks(string text)
    {
        if (string.IsNullOrEmpty(text)) yield break;
        var at = 0;
        while (at < text.Length)
        {
            var begin = PemBegin.Match(text, at);
            if (!begin.Success) yield break;
            var endMarker = "-----END " + begin.Groups[1].Value + "-----";
            var end = text.IndexOf(endMarker, begin.Index + begin.Length, StringComparison.Ordinal);
            var stop = end < 0 ? text.Length : end + endMarker.Length;
            yield return (begin.Index, stop);
            at = stop;
        }
    }

    public static SecretRedactionResult Redact(string? text, string? sourceCommand = null)
    {
        if (string.IsNullOrEmpty(text)) return new SecretRedactionResult(text ?? "", 0, []);
        var count = 0;
        var categories = new List<string>();
        void Note(string category)
        {
            count++;
            if (!categories.Contains(category)) categories.Add(category);
        }

        // Key blocks first, so no other pattern sees key material.
        var blocks = PrivateKeyBlocks(text).ToList();
        if (blocks.Count > 0)
        {
            var sb = new StringBuilder(text.Length);
            var last = 0;
            foreach (var (start, end) in blocks)
            {
                sb.Append(text, last, start - last).Append(Marker("private-key"));
                Note("private-key");
                last = end;
            }
            sb.Append(text, last, text.Length - last);
            text = sb.ToString();
        }

        foreach (var (category, pattern) in Patterns)
            text = pattern.Replace(text, m => ReplaceValue(m, category, Note));

        if (IsSensitiveSource(sourceCommand))
        {
            text = ShadowLine.Replace(text, m => IsMarker(m.Groups["v"].Value) || m.Groups["v"].Value is "*" or "!" or "!!" or "x"
                ? m.Value
                : ReplaceValue(m, "password-hash", Note));
            text = AnyAssignment.Replace(text, m => IsMarker(m.Groups["v"].Value)
                ? m.Value
                : ReplaceValue(m, "secret-value", Note));
        }
        return new SecretRedactionResult(text, count, categories);
    }

    private static string ReplaceValue(Match m, string category, Action<string> note)
    {
        var v = m.Groups["v"];
        if (v.Success)
        {
            // A value already hidden is left alone, so redacting twice counts once.
            if (IsMarker(v.Value)) return m.Value;
            note(category);
            return m.Value[..(v.Index - m.Index)] + Marker(category) + m.Value[(v.Index - m.Index + v.Length)..];
        }
        note(category);
        return Marker(category);
    }

    private static string Marker(string category) => "[redacted " + category + "]";

    private static bool IsMarker(string value) => value.StartsWith("[redacted", StringComparison.Ordinal);
}
