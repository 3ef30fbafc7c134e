/*
 * Holds the protocol settings of a connection and reads them from stored JSON so that one bad part
 * does not spoil the rest. Parse reads the document block by block through Block and
 * ForwardsBlock, and a malformed block falls back to its default. Carried then keeps the top-level
 * keys that have no property here. They go into UnknownKeys, which System.Text.Json writes back as
 * extension data, and OnDeserialized applies the same filter when the type is deserialized
 * directly. The setters replace null with a fresh default, so the block properties are never null.
 */
namespace TerminalManager.Models;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

public class ProtocolOptions : IJsonOnDeserialized
{
    private SerialOptions _serial = new();
    private WebOptions _web = new();
    private FtpOptions _ftp = new();
    private VncOptions _vnc = new();
    private WinRmOptions _winRm = new();
    private ArdOptions _ard = new();
    private List<PortForward> _sshForwards = [];

    /// <summary>
    /// Null from JSON or from a caller becomes a new default block, so readers need no null check;
    /// the other block setters below work the same way.
    /// </summary>
    public SerialOptions Serial
    {
        get => _serial;
        set => _serial = value ?? new SerialOptions();
    }

    public WebOptions Web
    {
        get => _web;
        set => _web = value ?? new WebOptions();
    }

    public FtpOptions Ftp
    {
        get => _ftp;
        set => _ftp = value ?? new FtpOptions();
    }

    public VncOptions Vnc
    {
        get => _vnc;
        set => _vnc = value ?? new VncOptions();
    }

    public WinRmOptions WinRm
    {
        get => _winRm;
        set => _winRm = value ?? new WinRmOptions();
    }

    public ArdOptions Ard
    {
        get => _ard;
        set => _ard = value ?? new ArdOptions();
    }

    public List<PortForward> SshForwards
    {
        get => _sshForwards;
        set => _sshForwards = value ?? [];
    }

    public string? MacAddress { get; set; }
    public bool LogSession { get; set; }
    public bool SshTmux { get; set; }
    public string? SshTmuxSession { get; set; }
    public string? SshStartupCommand { get; set; }

    // The keys this build knows how to read, derived from the class's own public properties.
    private static readonly HashSet<string> KnownKeys = typeof(ProtocolOptions)
        .GetProperties()
        .Where(p => p.GetMethod is { IsPublic: true } && p.GetIndexParameters().Length == 0
                    && !p.IsDefined(typeof(JsonExtensionDataAttribute), false)
                    && !p.IsDefined(typeof(JsonIgnoreAttribute), false))
        .Select(p => p.Name)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    // Keys this build has no property for, carried along and written back as they were.
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; set; }

    /// <summary>
    /// With case-sensitive matching, a key that differs from a property only in case lands in
    /// extension data. KnownKeys ignores case, so Carried drops such a key here and it is not
    /// written back beside the typed property.
    /// </summary>
    void IJsonOnDeserialized.OnDeserialized() =>
        UnknownKeys = UnknownKeys is null ? null : Carried(UnknownKeys);

    /// <summary>
    /// Yields the root's properties as name/value pairs and skips a property whose name throws when
    /// read.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, JsonElement>> Named(JsonElement root)
    {
        foreach (var property in root.EnumerateObject())
        {
            string name;
            try
            {
                name = property.Name;
            }
            catch (InvalidOperationException)
            {
                continue;
            }

            yield return new KeyValuePair<string, JsonElement>(name, property.Value);
        }
    }

    // Only keys this build does NOT understand. Ones it does are dropped on purpose: it
    // re-derives them from the typed property on every save. An entry that cannot be
    // written back is skipped.
    private static Dictionary<string, JsonElement>? Carried(IEnumerable<KeyValuePair<string, JsonElement>> entries)
    {
        // Stays null unless a key is kept, so a document that holds only known keys leaves
        // UnknownKeys null and nothing extra is written.
        Dictionary<string, JsonElement>? carried = null;
        foreach (var (name, value) in entries)
        {
            if (KnownKeys.Contains(name))
            {
                continue;
            }

            JsonElement owned;
            try
            {
                // A trial write to Stream.Null checks that the name and value can be serialized
                // again; an entry the writer rejects is skipped rather than carried.
                using (var writer = new Utf8JsonWriter(Stream.Null))
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName(name);
                    value.WriteTo(writer);
                    writer.WriteEndObject();
                }

                // Cloning detaches the element from its JsonDocument, which Parse disposes, so the
                // value stays readable afterwards; with duplicate names the later one wins.
                owned = value.Clone();
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                continue;
            }

            (carried ??= new Dictionary<string, JsonElement>(StringComparer.Ordinal))[name] = owned;
        }

        return carried;
    }

    // Reads `SshForwards` one entry at a time instead of as a list, so a bad entry is skipped
    // on its own and the rest survive.
    private static List<PortForward>? ForwardsBlock(JsonElement root)
    {
        // A missing or non-array value gives null, so Parse keeps the empty default list.
        if (!root.TryGetProperty("SshForwards", out var block) || block.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var forwards = new List<PortForward>();
        foreach (var entry in block.EnumerateArray())
        {
            try
            {
                // Each element is deserialized on its own; e.g.
                // [{"ListenPort":22},{"ListenPort":"x"}] keeps the first and drops the second, and
                // a null entry is skipped.
                if (JsonSerializer.Deserialize<PortForward>(entry.GetRawText()) is { } forward)
                {
                    forwards.Add(forward);
                }
            }
            catch (JsonException)
            {
            }
        }

        return forwards;
    }

    // A missing block, a present-but-null one and an unreadable one all read as the default.
    private static T? Block<T>(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var block) || block.ValueKind == JsonValueKind.Null)
        {
            return default;
        }

        try
        {
            // Default serializer options apply, so property names must match case exactly; a
            // wrongly typed value throws JsonException and gives default.
            return JsonSerializer.Deserialize<T>(block.GetRawText());
        }
        catch (JsonException)
        {
            return default;
        }
    }

    /// <summary>
    /// Reads the stored options block by block, so one bad block costs only itself.
    /// </summary>
    public static ProtocolOptions Parse(string? json)
    {
        var options = new ProtocolOptions();
        if (string.IsNullOrWhiteSpace(json))
        {
            return options;
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            // Invalid JSON gives the plain defaults; nothing from the text is kept, UnknownKeys
            // included.
            return options;
        }

        using (document)
        {
            var root = document.RootElement;
            // A root array or scalar is not an options object and also gives the defaults.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return options;
            }

            // The ?? keeps the default block when Block returns null for a missing, null or
            // unreadable entry.
            options.Serial = Block<SerialOptions>(root, "Serial") ?? options.Serial;
            options.Web = Block<WebOptions>(root, "Web") ?? options.Web;
            options.Ftp = Block<FtpOptions>(root, "Ftp") ?? options.Ftp;
            options.Vnc = Block<VncOptions>(root, "Vnc") ?? options.Vnc;
            options.WinRm = Block<WinRmOptions>(root, "WinRm") ?? options.WinRm;
            options.Ard = Block<ArdOptions>(root, "Ard") ?? options.Ard;
            options.SshForwards = ForwardsBlock(root) ?? options.SshForwards;
            options.MacAddress = Block<string>(root, "MacAddress");
            // Reading as bool? lets a missing or null value come out false without throwing; a
            // non-boolean such as "yes" throws inside Block and is also false.
            options.LogSession = Block<bool?>(root, "LogSession") == true;
            options.SshTmux = Block<bool?>(root, "SshTmux") == true;
            options.SshTmuxSession = Block<string>(root, "SshTmuxSession");
            options.SshStartupCommand = Block<string>(root, "SshStartupCommand");

            // Runs last over every root key; known keys are dropped by name even when their typed
            // read failed, so an unreadable known block is not carried either.
            options.UnknownKeys = Carried(Named(root));
        }

        return options;
    }

    /// <summary>
    /// Nested blocks and forwards are cloned, so edits to the copy do not reach the original; the
    /// UnknownKeys dictionary is new, while its immutable JsonElement values are shared.
    /// </summary>
    public ProtocolOptions Clone() => new()
    {
        Serial = Serial.Clone(), Web = Web.Clone(), Ftp = Ftp.Clone(), Vnc = Vnc.Clone(),
        WinRm = WinRm.Clone(), Ard = Ard.Clone(),
        SshForwards = SshForwards.Select(f => f.Clone()).ToList(),
        MacAddress = MacAddress, LogSession = LogSession,
        SshTmux = SshTmux, SshTmuxSession = SshTmuxSession,
        SshStartupCommand = SshStartupCommand,
        UnknownKeys = UnknownKeys is null
            ? null
            : new Dictionary<string, JsonElement>(UnknownKeys, StringComparer.Ordinal)
    };
}
