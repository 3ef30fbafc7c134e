/*
 * Splits a server-init name field into a display name and an optional capability structure: two
 * zero bytes, a big-endian 32-bit flag word, then a 16-byte command bitmap, 22 bytes in all. Parse
 * returns the cleaned name alone when that structure is absent, otherwise the name after it plus
 * an AppleServerCapabilities record. The record answers flag and command questions from those raw
 * values. The remaining records only carry decoded protocol results.
 */
namespace WelbeNo.Core;

public sealed record AppleServerCapabilities(uint Flags, IReadOnlyList<byte> Commands)
{
    public const uint ObserveOnlyFlag = 1u << 0;
    public const uint ControlPrivilegeFlag = 1u << 1;
    public const uint SessionSelectFlag = 1u << 2;
    public const uint ScreenCaptureNotPermittedFlag = 1u << 3;
    public const uint ExtendedServerInitFlag = 1u << 4;
    public const int CommandBitmapLength = 16;

    /// <summary>
    /// The bitmap is most-significant-bit first: type 23 checks byte 23&gt;&gt;3 = 2, shifted by
    /// 7-7 = 0, so its lowest bit. Types past the bitmap return false.
    /// </summary>
    public bool Accepts(byte type) => type >> 3 < Commands.Count && ((Commands[type >> 3] >> (7 - (type & 7))) & 1) == 1;
    public bool PreciseScroll => Accepts(23);
    public bool ObserveOnly => (Flags & ObserveOnlyFlag) != 0;
    public bool ControlPrivilege => (Flags & ControlPrivilegeFlag) != 0;
    public bool SessionSelectFollows => (Flags & SessionSelectFlag) != 0;
    public bool ScreenCaptureNotPermitted => (Flags & ScreenCaptureNotPermittedFlag) != 0;
    /// <summary>
    /// Bits 5 and up form a count, and the unsigned shift keeps it non-negative; flags 0x60 give 3.
    /// </summary>
    public int MaximumVirtualDisplays => unchecked((int)Flags >>> 5);

    public string Describe()
    {
        List<string> modes = [];
        if (ObserveOnly) modes.Add("observe-only");
        if (ControlPrivilege) modes.Add("may-control");
        if (SessionSelectFollows) modes.Add("session-select");
        if (ScreenCaptureNotPermitted) modes.Add("no-screen-capture");
        // With 16 bitmap bytes this tests types 0 through 127.
        var accepted = Enumerable.Range(0, Commands.Count * 8).Where(t => Accepts((byte)t)).Select(t => $"0x{t:x2}");
        return $"flags 0x{Flags:x8} ({string.Join(", ", modes)}; up to {MaximumVirtualDisplays} virtual displays) " +
               $"map {Convert.ToHexString(Commands.ToArray()).ToLowerInvariant()} accepts {string.Join(' ', accepted)}";
    }
}

public static class AppleServerInitName
{
    public const int StructureLength = 22;

    public static (string Name, AppleServerCapabilities? Capabilities) Parse(ReadOnlySpan<byte> field)
    {
        // A short field, or one not opening with two zero bytes, is taken as a plain name with no
        // capabilities.
        if (field.Length < StructureLength || field[0] != 0 || field[1] != 0)
            return (Printable(field), null);
        var flags = BigEndian.ReadUInt32(field[2..]);
        var commands = field.Slice(6, AppleServerCapabilities.CommandBitmapLength).ToArray();
        var name = Printable(field[StructureLength..]);
        return (name, new AppleServerCapabilities(flags, commands));
    }

    // The Name field can contain garbage bytes past the NUL in addition
    // to vendor control characters.
    private static string Printable(ReadOnlySpan<byte> bytes)
    {
        var decoded = new string(System.Text.Encoding.UTF8.GetString(bytes)
            .Where(value => !char.IsControl(value) && value != '\uFFFD').ToArray()).Trim();
        // A name that cleans down to nothing becomes "Mac".
        return decoded is { Length: > 0 } ? decoded : "Mac";
    }
}

public sealed record SecureTransportResult(uint RekeyGeneration);
public sealed record AdaptiveControlRecordSummary(byte MessageType, int BodyLength, ushort RectangleCount,
    int? FirstEncoding, string? DeviceIdentifier = null);

public sealed record FramebufferRectangle(
    ushort X, ushort Y, ushort Width, ushort Height, int Encoding, byte[] Data,
    ushort SourceX = 0, ushort SourceY = 0, int WireBytes = 0);
public sealed record FramebufferUpdate(IReadOnlyList<FramebufferRectangle> Rectangles);
