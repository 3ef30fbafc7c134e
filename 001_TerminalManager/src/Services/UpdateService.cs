using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace TerminalManager.Services;

using Version = System.Version;

public static class UpdateService
{
    private const string VersionUrl = "https://fennenex.example/downloads/version.json";

    public const string DownloadPageUrl = "https://fennenex.example/download";

    private const string ProductToken = "FenneNex";

    /// <summary>An 8 MiB ceiling on the feed response.</summary>
    private const long MaxFeedBytes = 8L << 20;

    /// <summary>"released" is shown as-is, so it is capped.</summary>
    private const int MaxReleasedChars = 4096;

    private const int MaxChangeRows = 1000;

    private const int MaxChangeRowChars = 8192;

    /// <summary>The changelog's running total stays below this ceiling.</summary>
    private const int MaxChangeChars = 1 << 20;

    private static readonly HttpClient Http = NewFeedClient(CloudCertPinning.CreateHandler());

    /// <summary>Seams for the client, where the feed lives, the running version, the clock, the local zone
    /// and how the settings are updated.</summary>
    internal sealed record CheckEnvironment(
        HttpClient Http,
        Uri FeedUrl,
        Func<Version?> Running,
        Func<DateTime> UtcNow,
        TimeZoneInfo Zone,
        Func<Action<AppSettings>, AppSettings>? UpdateSettings = null);

    /// <summary>
    /// When this is set, the public check uses it in place of the real network, clock and zone.
    /// </summary>
    internal static CheckEnvironment? EnvironmentOverride;

    /// <summary>
    /// The 12-second timeout covers the whole request, including reading the body.
    /// </summary>
    internal static HttpClient NewFeedClient(HttpMessageHandler handler) => new(handler)
    {
        Timeout = TimeSpan.FromSeconds(12),
        MaxResponseContentBufferSize = MaxFeedBytes,
    };

    private static CheckEnvironment RealEnvironment() => new(
        Http,
        new Uri(VersionUrl),
        CurrentVersion,
        () => DateTime.UtcNow,
        TimeZoneInfo.Local);

    /// <summary>
    /// What is running, read from the informational version and falling back to the assembly version.
    /// </summary>
    public static Version? CurrentVersion()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        string? raw = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                      ?? assembly.GetName().Version?.ToString();
        return ParseRunningVersion(raw);
    }

    /// <summary>
    /// Only the part before the first <c>+</c> is the release; the rest is build metadata.
    /// </summary>
    internal static Version? ParseRunningVersion(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // For example "2.3.1+abc123" becomes "2.3.1". A prerelease suffix such as "2.3.1-beta" is
        // left in place and fails to parse, which gives null.
        int plus = raw.IndexOf('+');
        if (plus >= 0)
        {
            raw = raw[..plus];
        }

        return Version.TryParse(raw, out Version? parsed) ? parsed : null;
    }

    /// <summary>
    /// <see langword="null"/> on anything but a known version and a known platform: omitted, not faked.
    /// </summary>
    internal static string? UserAgent(Version? running) =>
        running is not null && OperatingSystemName() is { } os
            ? $"{ProductToken}/{running} ({os}; {ArchitectureName(RuntimeInformation.ProcessArchitecture)})"
            : null;

    internal static string? OperatingSystemName() =>
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : OperatingSystem.IsLinux() ? "linux" : null;

    internal static string ArchitectureName(Architecture arch) => arch switch
    {
        Architecture.X64 => "x64",
        Architecture.Arm64 => "arm64",
        Architecture.X86 => "x86",
        _ => "other",
    };

    internal static bool TryParseFeedVersion(string? text, [NotNullWhen(true)] out Version? version)
    {
        version = null;

        // Only digits and dots are accepted before Version.TryParse sees the text.
        if (text is null || !text.All(FeedChar))
        {
            return false;
        }

        // char.IsAsciiDigit keeps out non-ASCII digits, signs and whitespace, which
        // Version.TryParse would otherwise accept or treat differently.
        bool FeedChar(char c) => c == '.' || char.IsAsciiDigit(c);

        return Version.TryParse(text, out version);
    }

    private static readonly CheckOutcome NothingNew = new(null, Failed: false);
    private static readonly CheckOutcome CouldNotTell = new(null, Failed: true);

    /// <summary>Missing build and revision components count as zero.</summary>
    private static Version Normal(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    internal static bool IsNewer(Version offered, Version running) => Normal(offered) > Normal(running);

    internal static bool SameVersion(string? a, string? b) =>
        TryParseFeedVersion(a, out Version? left) && TryParseFeedVersion(b, out Version? right)
            ? Normal(left) == Normal(right)
            : string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True unless a completed check already happened on <paramref name="zone"/>'s current date.
    /// </summary>
    public static bool IsDue(DateTime? lastCheckUtc, DateTime nowUtc, TimeZoneInfo zone)
    {
        if (lastCheckUtc is not { } last)
        {
            return true;
        }

        // Only calendar dates in the zone are compared, so a check at 23:59 local and another at
        // 00:01 count as different days. The stored value is treated as UTC whatever its Kind.
        DateTime lastLocal = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(last, DateTimeKind.Utc), zone).Date;
        DateTime nowLocal = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc), zone).Date;
        return lastLocal != nowLocal;
    }

    /// <summary>What a check decided. <c>Failed</c> means the outcome could not be determined.</summary>
    public sealed record CheckOutcome(UpdateInfo? Update, bool Failed);

    public static async Task<CheckOutcome> CheckDetailedAsync(bool manual = false) =>
        await CheckDetailedAsync(manual, EnvironmentOverride ?? RealEnvironment());

    internal static async Task<UpdateInfo?> CheckAsync(bool manual, CheckEnvironment env) =>
        (await CheckDetailedAsync(manual, env)).Update;

    internal static async Task<CheckOutcome> CheckDetailedAsync(bool manual, CheckEnvironment env)
    {
        AppSettings settings = SettingsService.Load();
        if (!manual)
        {
            if (!settings.AutoUpdateCheckEnabled)
            {
                return NothingNew;
            }

            if (!IsDue(settings.LastUpdateCheckUtc, env.UtcNow(), env.Zone))
            {
                return NothingNew;
            }
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, env.FeedUrl);
            // When no agent string can be built, no User-Agent header is sent at all.
            if (UserAgent(env.Running()) is { } userAgent)
            {
                request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            }

            using HttpResponseMessage response = await env.Http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            // The response is buffered up to MaxResponseContentBufferSize, so a body over 8 MiB
            // throws and becomes CouldNotTell.
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());

            // Stamped before the feed is checked for a usable version, so an unusable version
            // still counts as a completed check and an automatic check does not retry it the same
            // day. A failed request or unparseable body throws before this line, so a network
            // failure leaves the date unchanged.
            AppSettings updated = MarkChecked(env, settings);
            VersionFile? feed = JsonSerializer.Deserialize<VersionFile>(json);
            string? rawVersion = feed?.Version;
            if (rawVersion is null || !TryParseFeedVersion(rawVersion, out Version? offered))
            {
                return CouldNotTell;
            }

            Version? running = env.Running();
            // Without a running version nothing can be compared, so this reports a failure rather
            // than no update.
            if (running is null)
            {
                return CouldNotTell;
            }

            if (!IsNewer(offered, running))
            {
                return NothingNew;
            }

            // A skipped version only silences automatic checks; a manual check still offers it.
            // Comparison is numeric when both sides parse, so a skip of "5.7" also covers "5.7.0".
            if (!manual && SameVersion(updated.SkippedUpdateVersion, rawVersion))
            {
                return NothingNew;
            }

            string? notes = Text(feed!.Notes);
            // A changelog entry for this version wins, even when its list is empty. The notes
            // string is used only when no entry matches.
            List<string> changes = ChangesOf(feed.Changelog, rawVersion) ?? (!string.IsNullOrWhiteSpace(notes) ? [notes] : []);
            string? released = Text(feed.Released);
            return new CheckOutcome(new UpdateInfo(
                rawVersion,
                released is not null && released.Length <= MaxReleasedChars ? released : null,
                Bounded(changes)), Failed: false);
        }
        catch
        {
            return CouldNotTell;
        }
    }

    /// <summary>A string field's value, or <see langword="null"/> when it is not a string or cannot be
    /// decoded.</summary>
    private static string? Text(JsonElement field)
    {
        if (field.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        try
        {
            // GetString can throw on a string that cannot be transcoded, for example a lone
            // surrogate escape. That case is reported as absent.
            return field.GetString();
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// That release's own list of changes, or <see langword="null"/> when the changelog has no entry for it.
    /// </summary>
    private static List<string>? ChangesOf(JsonElement changelog, string version)
    {
        if (changelog.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (JsonElement entry in changelog.EnumerateArray())
        {
            // String equality: "5.7" is not "5.7.0".
            if (entry.ValueKind == JsonValueKind.Object
                && entry.TryGetProperty("version", out JsonElement v)
                && Text(v) == version
                && entry.TryGetProperty("changes", out JsonElement changes)
                && changes.ValueKind == JsonValueKind.Array)
            {
                // Non-string and blank rows are removed, so the list may end up empty.
                return [.. changes.EnumerateArray().Select(Text).Where(r => !string.IsNullOrWhiteSpace(r))!];
            }
        }

        return null;
    }

    /// <summary>Stamps the time of the check into the settings. Failures are swallowed and the loaded
    /// settings are returned instead.</summary>
    private static AppSettings MarkChecked(CheckEnvironment env, AppSettings loaded)
    {
        try
        {
            return (env.UpdateSettings ?? SettingsService.Update)(x => x.LastUpdateCheckUtc = env.UtcNow());
        }
        catch
        {
            // If saving fails, the skip check uses the settings as they were loaded.
            return loaded;
        }
    }

    /// <summary>Drops overlong rows and stops at the row and character limits.</summary>
    private static List<string> Bounded(List<string> rows)
    {
        var kept = new List<string>();
        long chars = 0;
        // Overlong rows are dropped and the next row is tried, unlike the total limit, which stops
        // the loop.
        foreach (string row in rows.Where(r => r.Length <= MaxChangeRowChars))
        {
            chars += row.Length;
            // The count test runs before the add, so at most MaxChangeRows rows are kept. The
            // running total includes the row being considered, so the kept total never exceeds
            // MaxChangeChars. One row that would cross it ends the list instead of being skipped.
            if (kept.Count == MaxChangeRows || chars > MaxChangeChars)
            {
                break;
            }

            kept.Add(row);
        }

        return kept;
    }

    /// <summary>The feed's own keys.</summary>
    private sealed class VersionFile
    {
        [JsonPropertyName("version")]
        public string? Version { get; set; }

        [JsonPropertyName("released")]
        public JsonElement Released { get; set; }

        [JsonPropertyName("notes")]
        public JsonElement Notes { get; set; }

        [JsonPropertyName("changelog")]
        public JsonElement Changelog { get; set; }
    }

    public sealed record UpdateInfo(string Version, string? Released, IReadOnlyList<string> Changes);
}
