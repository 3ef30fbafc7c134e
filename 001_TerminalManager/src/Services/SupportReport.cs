using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TerminalManager.Services.LocalServers;
using TerminalManager.Services.Ai;
using TerminalManager.Views;
using System.Text.RegularExpressions;

namespace TerminalManager.Services;

/// <summary>
/// "Problem report". A report is one JSON document keyed by a
/// client-generated id.
///
/// Built here — not by the caller — so consent is enforced in a single place and
/// nothing that reaches the server is produced anywhere else.
///
/// Nothing in this file touches the network; that split is what makes the
/// cleaning rules testable on their own.
/// </summary>
public static class SupportReport
{
    /// <summary>Contract version this build writes. A reader that does not know
    /// it refuses rather than misinterprets.</summary>
    public const int Schema = 1;

    /// <summary>Client identity for the <c>product</c> field. The preview maps it
    /// to the display name (<see cref="ProductDisplay"/>).</summary>
    public const string Product = "wpf";

    /// <summary>Log tail kept per file. The tail is where the failure is.</summary>
    private const int LogTailBytes = 64 * 1024;

    /// <summary>Total attachment budget.</summary>
    private const int AttachmentBudget = 10 * 1024 * 1024;

    /// <summary>Attachment count the contract allows.</summary>
    public const int MaxAttachments = 5;

    /// <summary>Whether the report flows are offered at all by this client.
    /// PAM gateway mode hides them, and a user who turned problem reports off
    /// must not be surprised.</summary>
    public static bool OffersEnabled
    {
        // Reading settings can throw; a failed read leaves the flows offered rather than hiding
        // them.
        get
        {
            try
            {
                AppSettings s = SettingsService.Load();
                return s.ProblemReportsEnabled && !s.IsPamGatewayMode;
            }
            catch { return true; }
        }
    }

    /// <summary>Builds a report from the given details, the settings and, with
    /// consent, the log tails. Nothing is sent.</summary>
    public static Envelope Build(
        Kind kind,
        string description,
        string steps,
        string email,
        Consent consent,
        Exception? exception = null,
        string? component = null,
        string? crashText = null,
        byte[]? screenshotPng = null,
        Guid? reportId = null,
        string? exceptionType = null,
        string? messageText = null)
    {
        Guid id = reportId ?? Guid.NewGuid();
        List<Attachment> attachments = [];

        // Built here and only here. Nothing that reaches the server is produced
        // by a caller: that is what makes the consent switches meaningful and
        // keeps this file as the single producer of the report.
        //
        // Type, message and stack are cleaned before they go into the report;
        // the fingerprint is computed over the raw type and stack.
        string type = exception?.GetType().FullName ?? exceptionType ?? "";
        // The type name is cleaned because a type name can carry a dotted name that MaskHosts
        // would treat as a host. The 200-char cap is applied after cleaning, so a cut never splits
        // a "[REDACTED]" marker that cleaning wrote.
        string clippedType = Clean(type, consent);
        if (clippedType.Length > 200) clippedType = clippedType[..200];
        // The exception's ToString is used so the stack includes the type, message and inner
        // exceptions. crashText is the fallback when only the text of an earlier crash is
        // available.
        string stack = exception?.ToString() ?? crashText ?? "";
        string message = exception?.Message ?? messageText ?? "";
        string cleanedMessage = Clean(message, consent);
        string cleanedStack = Clean(stack, consent);

        JsonObject root = new()
        {
            ["schema"] = Schema,
            ["report_uuid"] = id.ToString("D"),
            ["kind"] = KindName(kind),
            ["client"] = new JsonObject
            {
                ["product"] = Product,
                ["version"] = AppVersion(),
                ["build"] = BuildId(),
                ["channel"] = "release",
                ["locale"] = AppLanguage()
            },
            ["system"] = System(),
            ["app"] = AppState(),
            // The fingerprint is the key the server groups on.
            ["occurrence"] = new JsonObject
            {
                ["at"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                ["component"] = component ?? "",
                ["exception_type"] = clippedType,
                ["message"] = cleanedMessage,
                ["stack"] = cleanedStack,
                ["fingerprint"] = Fingerprint(type, stack)
            },
            ["user"] = new JsonObject { ["email"] = string.IsNullOrWhiteSpace(email) ? "" : email.Trim() },
            ["description"] = description.Trim(),
            ["steps"] = steps.Trim(),
            ["consent"] = new JsonObject
            {
                ["logs"] = consent.IncludeLogs,
                ["hosts"] = consent.IncludeHostNames,
                ["screenshot"] = consent.IncludeScreenshot
            }
        };

        if (consent.IncludeLogs)
            foreach (Attachment a in CollectLogs(consent))
                attachments.Add(a);

        // An empty screenshot array is skipped, so an unchecked or blank capture never adds an
        // attachment.
        if (consent.IncludeScreenshot && screenshotPng is { Length: > 0 })
            attachments.Add(new Attachment("screen.png", "image/png", Convert.ToBase64String(screenshotPng)));

        // Over the contract's count, log files are dropped before the
        // screenshot, the last one first.
        while (attachments.Count > MaxAttachments)
        {
            // Picks the last attachment that is not the PNG, so logs are dropped before the
            // screenshot. Only when every attachment is a PNG does the tail entry go. With the
            // crash log, logs.txt and a screenshot the count is three, so the loop never runs in
            // practice.
            int drop = attachments.FindLastIndex(static a => a.Mime != "image/png");
            attachments.RemoveAt(drop >= 0 ? drop : attachments.Count - 1);
        }
        root["attachments"] = AttachmentsJson(attachments);

        return new Envelope(id, kind, description, steps, email, attachments, root);
    }

    private static string KindName(Kind k) => k switch
    {
        Kind.Crash => "crash",
        Kind.Error => "error",
        _ => "manual",
    };

    private static JsonArray AttachmentsJson(IReadOnlyList<Attachment> attachments)
    {
        JsonArray a = [];
        foreach (Attachment at in attachments)
        {
            string encoded = at.Mime == "image/png" ? at.Text : Convert.ToBase64String(Encoding.UTF8.GetBytes(at.Text));
            // The decoded size comes from the base64 length minus its padding. For example, "QUJD"
            // is 4 chars and 3 bytes, and "QUI=" is 4 chars less 1, so 2 bytes. The screenshot
            // already holds base64 text; other attachments are encoded from UTF-8 here.
            int padding = encoded.EndsWith("==", StringComparison.Ordinal) ? 2 : encoded.EndsWith("=", StringComparison.Ordinal) ? 1 : 0;
            a.Add(new JsonObject
            {
                ["name"] = at.Name,
                ["mime"] = at.Mime,
                ["encoding"] = "base64",
                ["bytes"] = encoded.Length / 4 * 3 - padding,
                ["content"] = encoded
            });
        }
        return a;
    }
    /// <summary>Plain text of what would be sent — the preview the user sees
    /// before consenting.</summary>
    public static string ToPreview(Envelope e)
    {
        StringBuilder sb = new();

        JsonObject doc = e.Json;

        void add(string key, string? value) { if (!string.IsNullOrWhiteSpace(value)) sb.Append(key).Append(": ").Append(value).Append('\n'); }
        // Each group has a header, so the preview reads as sections
        // rather than a flat dump. Same information as the JSON; nothing is
        // added that is not in the payload.
        void section(string title) => sb.Append('\n').Append("── ").Append(title).Append(" ──\n");

        add("Report", doc["report_uuid"]?.GetValue<string>());
        add("Kind", doc["kind"]?.GetValue<string>());
        section("Application");
        foreach (string group in (string[])["client", "system", "app"])
            if (doc[group] is JsonObject g)
                foreach (KeyValuePair<string, JsonNode?> kv in g)
                    add(kv.Key, kv.Key == "product" ? ProductDisplay(kv.Value?.ToString()) : kv.Value?.ToString());
        if (doc["occurrence"] is JsonObject o)
        {
            string type = o["exception_type"]?.GetValue<string>() ?? "";
            string msg = o["message"]?.GetValue<string>() ?? "";
            string stk = o["stack"]?.GetValue<string>() ?? "";
            // The Failure section is left out of a manual report that has no type, message or
            // stack.
            if (type.Length + msg.Length + stk.Length > 0)
            {
                section("Failure");
                add("when", o["at"]?.GetValue<string>());
                add("component", o["component"]?.GetValue<string>());
                add("type", type);
                if (msg.Length > 0) sb.Append(msg).Append('\n');
                if (stk.Length > 0) sb.Append('\n').Append(stk).Append('\n');
            }
        }

        section("What you wrote");
        sb.Append(string.IsNullOrWhiteSpace(e.Description) ? "(nothing)" : e.Description).Append('\n');
        if (!string.IsNullOrWhiteSpace(e.Steps))
            sb.Append('\n').Append(e.Steps).Append('\n');
        add("reply to", string.IsNullOrWhiteSpace(e.Email) ? "(not given)" : e.Email);

        foreach (Attachment a in e.Attachments)
        {
            section($"Attachment: {a.Name}");
            if (a.Mime == "image/png")
            {
                // The JSON carries base64 of the PNG; printing that as text is
                // useless. The screenshot is shown separately above the
                // checkbox; the decoded size stands in for it here.
                sb.Append("(a PNG screenshot, ")
                  .Append((a.Text.Length * 3 / 4 / 1024).ToString(CultureInfo.InvariantCulture))
                  .Append(" KB — shown above the checkbox)\n");
            }
            else
            {
                sb.Append(a.Text).Append('\n');
            }
        }
        // A section always starts with a newline, so a preview that opens with one is trimmed.
        return sb.ToString().TrimStart('\n');
    }

    private static string AppLanguage()
    {
        try
        {
            string code = SettingsService.Load().LanguageCode;
            if (!string.IsNullOrWhiteSpace(code)) return code;
        }
        catch { }
        return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
    }

    public static string AppVersion()
    {
        string full = FullVersion();
        int plus = full.IndexOf('+');
        return plus < 0 ? full : full[..plus];
    }

    /// <summary>The build suffix of the informational version, so a report maps
    /// to an exact build. Empty when there is none.</summary>
    public static string BuildId()
    {
        string full = FullVersion();
        int plus = full.IndexOf('+');
        return plus < 0 ? "" : full[(plus + 1)..];
    }

    /// <summary>"1.0.0+BUILD" or "1.0.0".</summary>
    private static string FullVersion() =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "";

    private static JsonObject System() => new()
    {
        ["os"] = RuntimeInformation.OSDescription,
        ["os_version"] = Environment.OSVersion.Version.ToString(),
        ["arch"] = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
        ["runtime"] = RuntimeInformation.FrameworkDescription,
        ["device"] = RuntimeInformation.ProcessArchitecture == Architecture.X64
            ? "x64 process"
            : RuntimeInformation.ProcessArchitecture.ToString(),
        ["memory_mb"] = (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024))
    };

    private static JsonObject AppState()
    {
        JsonObject o = [];
        try
        {
            AppSettings s = SettingsService.Load();
            // Cloud mode is checked before PostgreSQL mode, so cloud wins when both flags are set.
            o["mode"] = s.IsBraromexCloudMode ? "cloud" : s.IsPostgreSqlMode ? "postgres" : "local";
            o["diagnostics_enabled"] = AppLog.Enabled;
            o["theme"] = s.ThemeMode ?? "";
            // Local servers are summarised only once their manager exists;
            // the report does not create it.
            if (LocalServersUi.IsCreated)
            {
                LocalServerManager manager = LocalServersUi.Manager;
                o["local_servers"] = LocalServersSummary(manager.List(), manager.RecentLog());
            }
        }
        catch
        {
            o["mode"] = "unknown";
        }
        return o;
    }

    /// <summary>One entry per local server: its kind, state and port, and the
    /// count of read/write events against that kind in the recent log, so a
    /// report against "sftp broke" tells us whether connections reached it at all.
    /// Never credentials, root paths, client addresses, or the event details.</summary>
    public static JsonArray LocalServersSummary(IReadOnlyList<LocalServerStatus> statuses, IReadOnlyList<LocalServerEvent> recent)
    {
        JsonArray a = [];
        foreach (var st in statuses)
        {
            a.Add(new JsonObject
            {
                ["kind"] = st.Kind.ToString().ToLowerInvariant(),
                ["state"] = st.State.ToString().ToLowerInvariant(),
                ["port"] = st.Options.Port,
                ["reads"] = recent.Count(e => e.Kind == st.Kind && e.Code == LocalServerEventCode.Read),
                ["writes"] = recent.Count(e => e.Kind == st.Kind && e.Code == LocalServerEventCode.Wrote),
            });
        }
        return a;
    }

    // ------------------------------------------------------------------
    // Fingerprint
    // ------------------------------------------------------------------

    /// <summary>Exception type plus the first five stack frames without
    /// source-location tails (" in file:line", " (…)" or a trailing ":line:col")
    /// — stable across builds of the same bug. With neither a type nor a frame,
    /// the first non-empty line of the stack text is the basis; empty when there
    /// is none.</summary>
    public static string Fingerprint(Exception? exception, string stack) =>
        Fingerprint(exception?.GetType().FullName ?? "", stack);

    public static string Fingerprint(string exceptionType, string stack)
    {
        List<string> frames = [];
        foreach (string line in stack.Split('\n'))
        {
            string frame = line.Trim();
            // Only lines beginning "at " count as frames. Message and header lines never affect
            // the fingerprint.
            if (!frame.StartsWith("at ", StringComparison.Ordinal)) continue;
            int cut = frame.IndexOf(" in ", StringComparison.Ordinal);
            // When a frame has no " in " location, the argument list is cut at " (" instead.
            if (cut < 0) cut = frame.IndexOf(" (", StringComparison.Ordinal);
            string head = cut > 0 ? frame[..cut] : frame;
            // The ":line:col" suffix is stripped only when nothing was cut. A cut frame has
            // already lost its location.
            if (cut < 0) head = PositionTail.Replace(head, "");
            frames.Add(head);
            if (frames.Count == 5) break;
        }
        string basis = exceptionType + "\n" + string.Join('\n', frames);
        // With no type and no frames, the basis becomes the first non-blank line of the stack.
        // Text that is entirely blank yields an empty fingerprint rather than the hash of an empty
        // string.
        if (exceptionType.Length == 0 && frames.Count == 0)
        {
            string first = "";
            foreach (string l in stack.Split('\n')) { string t = l.Trim(); if (t.Length > 0) { first = t; break; } }
            if (first.Length == 0) return "";
            basis = first;
        }
        // The SHA-256 hash is written as lowercase hex and truncated to 32 chars, which is the
        // first 16 bytes.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(basis))).ToLowerInvariant()[..32];
    }

    // ------------------------------------------------------------------
    // Privacy ("clean secrets before anything leaves")
    // ------------------------------------------------------------------

    /// <summary>Applies the active consent switches. Secrets are always removed;
    /// hosts are masked unless the host switch is on.</summary>
    public static string Clean(string? text, Consent consent)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Secrets are removed before hosts are masked. This way a host inside a credential is gone
        // along with the credential.
        string masked = CleanSecrets(text);
        return consent.IncludeHostNames ? masked : MaskHosts(masked);
    }

    /// <summary>Removes secrets. Always applied regardless of consent switches:
    /// no switch may turn a credential in a stack line or log tail into data.
    /// Delegates to <see cref="AiSecretRedactor"/> so this path and the AI
    /// provider path share one rule set.</summary>
    public static string CleanSecrets(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        text = AiSecretRedactor.Redact(text, null).Text;
        // Keeps the stable [REDACTED] marker on inline key=value / key: value
        // secret shapes.
        return InlineSecret.Replace(text, m => m.Groups["prefix"].Value + "[REDACTED]");
    }

    /// <summary>Masks hosts and local usernames, but keeps the application's own
    /// package, service and product names readable — a stack trace that says
    /// "[host]" for every frame is no diagnosis. Masked are a user@host, IPv4
    /// addresses other than loopback, IPv6 addresses other than ::1, and dotted
    /// names whose final label is letters only. The head of a stack frame is
    /// code, not a location, and is left as-is.</summary>
    public static string MaskHosts(string text)
    {
        text = UserAtHost.Replace(text, "[user@host]");
        text = IpAddress.Replace(text, m => IsLoopback(m.Value) ? m.Value : "[ip]");
        // The full IPv6 pattern runs before the compressed forms. This way an eight-group address
        // is not partly matched by the "::" patterns.
        text = Ipv6Full.Replace(text, "[ip]");
        text = Ipv6Compressed.Replace(text, "[ip]");
        // The IPv6 loopback stays readable, as IPv4 loopback does above.
        text = Ipv6LeadingDoubleColon.Replace(text, m => m.Value == loopbackV6 ? m.Value : "[ip]");
        // In a stack frame only the location after " in " is masked; every
        // other line is masked whole.
        string[] rows = text.Split('\n');
        for (int i = 0; i < rows.Length; i++)
        {
            // cut > 0 rather than >= 0, so a row that begins with " in " is treated as having no
            // location.
            int cut = rows[i].IndexOf(" in ", StringComparison.Ordinal);
            string head = cut > 0 ? rows[i][..cut] : rows[i];
            // A line that is not a frame head is masked whole, with only the IsOurs names kept.
            if (!IsFrameHead(head))
            {
                rows[i] = HostLike.Replace(rows[i], m => IsOurs(m.Value) ? m.Value : "[host]");
                continue;
            }
            string param = cut > 0 ? rows[i][cut..] : "";
            // For a frame, the method text before " in " is kept unchanged and only the location
            // part is masked.
            rows[i] = head + (param.Length > 0
                ? HostLike.Replace(param, m => IsOurs(m.Value) ? m.Value : "[host]")
                : "");
        }
        return string.Join('\n', rows);
    }

    /// <summary>True when the text is a stack frame head: "at" followed by a
    /// method with its argument list, or by a location. Log text like
    /// "saved at file" is not one.</summary>
    private static bool IsFrameHead(string head)
    {
        string t = head.TrimStart();
        if (!t.StartsWith("at ", StringComparison.Ordinal)) return false;
        string sym = t[3..];
        // "at async Foo(" counts as a frame the same way as "at Foo(".
        if (sym.StartsWith("async ", StringComparison.Ordinal)) sym = sym[6..];
        int paren = sym.IndexOf('(');
        int space = sym.IndexOf(' ');
        // A '(' before any space marks a method with arguments, e.g. "at A.B(String x)".
        if (paren > 0 && (space < 0 || paren < space)) return true;
        // Covers "at fn (/path:1:2)", where a space comes right before a '(' that opens a
        // location.
        if (paren > 0 && space == paren - 1 && paren + 1 < sym.Length && IsLocationStart(sym[(paren + 1)..])) return true;
        // Covers a bare location with no method, e.g. "at /app/x.js:3:4".
        return space < 0 && IsLocationStart(sym);
    }

    private static bool IsLocationStart(string s) =>
        s.StartsWith("/", StringComparison.Ordinal) ||
        s.StartsWith("node:", StringComparison.Ordinal) ||
        s.StartsWith("file:", StringComparison.Ordinal) ||
        (s.Length > 2 && char.IsAsciiLetter(s[0]) && s[1] == ':' && (s[2] == '\\' || s[2] == '/'));

    /// <summary>127.0.0.0/8 and the unspecified address are not anyone's address.
    /// Keeping them readable costs nothing.</summary>
    private static bool IsLoopback(string ip) =>
        ip.StartsWith("127.", StringComparison.Ordinal) || ip == "0.0.0.0";

    /// <summary>True when a dotted name is ours to keep: the product's own
    /// domains, source and binary file names, and the namespaces of the app and
    /// its libraries. Masking those flattens a stack trace into a list of
    /// "[host]" lines.</summary>
    private static bool IsOurs(string host)
    {
        if (host.Equals("fennenex.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".fennenex.com", StringComparison.OrdinalIgnoreCase) ||
            host.Equals("zaltarix.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".zaltarix.com", StringComparison.OrdinalIgnoreCase)) return true;
        int dot = host.LastIndexOf('.');
        // A name with no dot has an empty final label and never matches the extension checks.
        string tld = dot >= 0 ? host[(dot + 1)..] : "";
        return tld.Equals("cs", StringComparison.OrdinalIgnoreCase) ||
               tld.Equals("xaml", StringComparison.OrdinalIgnoreCase) ||
               tld.Equals("dll", StringComparison.OrdinalIgnoreCase) ||
               tld.Equals("exe", StringComparison.OrdinalIgnoreCase) ||
               host.StartsWith("System.", StringComparison.Ordinal) ||
               host.StartsWith("Microsoft.", StringComparison.Ordinal) ||
               host.StartsWith("TerminalManager.", StringComparison.Ordinal) ||
               host.StartsWith("Renci.", StringComparison.Ordinal) ||
               host.StartsWith("FluentFTP.", StringComparison.Ordinal) ||
               host.StartsWith("Npgsql.", StringComparison.Ordinal) ||
               host.StartsWith("ICSharpCode.", StringComparison.Ordinal) ||
               host.StartsWith("SQLitePCL.", StringComparison.Ordinal) ||
               host.StartsWith("RemoteViewing.", StringComparison.Ordinal) ||
               host.StartsWith("OpenAI.", StringComparison.Ordinal) ||
               host.StartsWith("Anthropic.", StringComparison.Ordinal) ||
               host.StartsWith("Google.", StringComparison.Ordinal) ||
               host.StartsWith("CommunityToolkit.", StringComparison.Ordinal);
    }

    /// <summary>A frame location suffix (":42", ":42:7"). Removed from the frame
    /// a fingerprint is computed on so the same frame matches across builds
    /// whose lines moved.</summary>
    private static readonly Regex PositionTail = new(@":\d+(?::\d+)?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>user@host — a local account name and the host beside it, both of
    /// which point at a person.</summary>
    private static readonly Regex UserAtHost = new(
        @"\b[A-Za-z0-9._%+\-]{1,64}@(?:\[[0-9A-Fa-f:.]+\]|[A-Za-z0-9.\-]{1,255})",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>IPv4 address — an SSH server, a gateway or DNS server the user typed
    /// somewhere, left behind in an error message. Masked as [ip] unless it is
    /// loopback.</summary>
    private static readonly Regex IpAddress = new(@"\b\d{1,3}(?:\.\d{1,3}){3}\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>A dotted name whose final label is letters only — host.example,
    /// db-01.internal.corp — with at least one dot. File and namespace names are
    /// kept by <see cref="IsOurs"/>.</summary>
    private static readonly Regex HostLike = new(
        @"\b(?:[A-Za-z0-9](?:[A-Za-z0-9\-]{0,61}[A-Za-z0-9])?\.)+[A-Za-z]{2,24}\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Five to eight colon-separated hex groups, e.g. 2001:0db8:85a3:0000:0000:8a2e:0370:7334.</summary>
    private static readonly Regex Ipv6Full = new(
        @"(?<![0-9A-Za-z:.])(?:[0-9A-Fa-f]{1,4}:){4,7}[0-9A-Fa-f]{1,4}(?![0-9A-Za-z:])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Compressed IPv6 address (2001:db8::1). Masked as [ip].</summary>
    private static readonly Regex Ipv6Compressed = new(
        @"(?<![0-9A-Za-z:.])(?:[0-9A-Fa-f]{1,4}:){1,6}:(?:[0-9A-Fa-f]{1,4}(?::[0-9A-Fa-f]{1,4}){0,5})?(?![0-9A-Za-z:])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private const string loopbackV6 = "::1";

    private static readonly Regex Ipv6LeadingDoubleColon = new(
        @"(?<![0-9A-Za-z:.])::[0-9A-Fa-f]{1,4}(?::[0-9A-Fa-f]{1,4}){0,6}(?![0-9A-Za-z:.])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Secrets shaped like "password = hunter2" or "token: abc". The
    /// label stays, the value becomes [REDACTED].</summary>
    private static readonly Regex InlineSecret = new(
        @"(?i)(?<prefix>\b(?:password|passwd|pwd|secret|api[_-]?key|access[_-]?token|refresh[_-]?token|token)\s*[:=]\s*)(?:""[^""]{0,200}""|'[^']{0,200}'|\S+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // ------------------------------------------------------------------
    // Logs
    // ------------------------------------------------------------------

    /// <summary>Attachments for the current log set: the crash log, then the
    /// diagnostic logs in one file when diagnostics are on.</summary>
    public static IReadOnlyList<Attachment> CollectLogs(Consent consent)
    {
        List<Attachment> atts = [];
        // The budget is shared by every file TakeText reads, in call order. The crash log is read
        // first, so it is served first.
        int budget = AttachmentBudget;
        try
        {
            string crash = TakeText(CrashLogPath);
            if (crash.Length > 0) atts.Add(new Attachment("crash.log", "text/plain", crash));

            // The per-channel logs are joined into one attachment. This keeps the attachment count
            // low whatever the number of channels.
            if (AppLog.Enabled)
            {
                StringBuilder all = new();
                foreach (string g in (string[])["app", "crash", "sync", "sftp", "rdp"])
                {
                    string t = TakeText(AppLog.PathFor(g));
                    if (t.Length == 0) continue;
                    all.Append("══ ").Append(g).Append(".log ══\n").Append(t);
                    // A newline is added so the next "══" header always starts on a line of its
                    // own.
                    if (!t.EndsWith("\n", StringComparison.Ordinal)) all.Append('\n');
                    all.Append('\n');
                }
                if (all.Length > 0) atts.Add(new Attachment("logs.txt", "text/plain", all.ToString()));
            }
        }
        catch { }
        return atts;

        string TakeText(string path)
        {
            // Once the budget reaches zero, later files are skipped whole rather than read.
            if (budget <= 0) return "";
            string raw = Tail(path);
            if (raw.Length == 0) return "";
            // Cleaning happens before the budget cut. Masking changes the length, so measuring raw
            // text would misstate the size sent.
            string cleaned = Clean(raw, consent);
            byte[] bytes = Encoding.UTF8.GetBytes(cleaned);
            if (bytes.Length > budget)
                cleaned = Encoding.UTF8.GetString(bytes[^budget..]).TrimStart('\uFFFD');
            // The budget is charged by the bytes actually kept, after the trim.
            budget -= Encoding.UTF8.GetByteCount(cleaned);
            return cleaned;
        }
    }

    /// <summary>
    /// The crash log lives beside the profile files, not under the AppLog paths.
    /// </summary>
    public static string CrashLogPath => Path.Combine(ProfileFiles.Root, "crash.log");

    /// <summary>Last 64 KB of a file, aligned to a line. Sending a 5 MB sync log
    /// to explain one exception would blow the attachment budget for one file.</summary>
    private static string Tail(string path)
    {
        try
        {
            if (!File.Exists(path)) return "";
            using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            long len = fs.Length;
            bool cut = len > LogTailBytes;
            // Seeking may land inside a multibyte character or a line. The partial first line is
            // dropped below.
            if (cut) fs.Seek(len - LogTailBytes, SeekOrigin.Begin);
            using StreamReader r = new(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            string s = r.ReadToEnd();
            // Only a file that was cut loses its first line. A file read whole keeps everything.
            int nl = cut ? s.IndexOf('\n') : -1;
            // If a cut tail holds no newline at all, the whole tail is kept.
            return nl < 0 ? s : s[(nl + 1)..];
        }
        catch { return ""; }
    }

    /// <summary>Display name for the wire product value, shown in the
    /// preview.</summary>
    internal static string ProductDisplay(string? wire) => wire switch
    {
        Product => "FenneNex",
        "universal" => "FenneNex-Cross",
        _ => wire ?? ""
    };

    public enum Kind
    {
        Crash,
        Error,
        Manual,
    }

    public sealed record Envelope(
        Guid Id,
        Kind ReportKind,
        string Description,
        string Steps,
        string Email,
        IReadOnlyList<Attachment> Attachments,
        JsonObject Json)
    {
        /// <summary>
        /// Indented output only changes the layout; it is the same node that Build filled in.
        /// </summary>
        public string ToJson() => Json.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    public sealed record Attachment(string Name, string Mime, string Text);

    /// <param name="IncludeLogs">Log files are attached at all.</param>
    /// <param name="IncludeHostNames">Host names and addresses survive masking.
    /// Off masks them everywhere; secrets are always removed regardless.</param>
    /// <param name="IncludeScreenshot">Only ever true when the user attached one.</param>
    public sealed record Consent(bool IncludeLogs, bool IncludeHostNames, bool IncludeScreenshot);
}
