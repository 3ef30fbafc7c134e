/*
 * Builds the byte messages a viewer sends to a Mac over RFB. Each method returns a new big-endian
 * array in which most messages start with a type byte and every field not written stays zero. No
 * state is kept between calls apart from read-only tables, so the builders can be called in any
 * order. Display sizing is shared: ClampDisplaySize and DisplayScale apply the same minimum and
 * backing-maximum constants that SetDisplayConfiguration uses for its mode list, and
 * PointerInputBlock returns a bare 16-byte block rather than a framed message.
 */
using System.Buffers.Binary;
using System.Linq;

namespace WelbeNo.Core;

public static class AppleMessages
{
    /// <summary>
    /// Lower bounds on a display size: ClampDisplaySize and SetDisplayConfiguration raise smaller
    /// values to these but never lower larger ones.
    /// </summary>
    public const int MinDisplayWidth = 800;
    public const int MinDisplayHeight = 600;
    /// <summary>
    /// Upper bound on the backing size. DisplayScale chooses a factor of 2 only when the doubled
    /// size stays within it, and SetDisplayConfiguration writes both values into its record.
    /// </summary>
    public const int MaxBackingWidth = 3840;
    public const int MaxBackingHeight = 2160;
    /// <summary>
    /// Returns a new array on each call, so a caller can change the result without affecting later
    /// calls.
    /// </summary>
    public static int[] HighPerformanceEncodings() =>
    [
        1010,
        1011,
        1002,
        6,
        16,
        1104,
        1100,
        -223,
        1101,
        1105,
        1107,
        1109,
        1110,
    ];

    /// <summary>
    /// The same list without 1010, in the same order; every other entry, including the negative
    /// one, is kept.
    /// </summary>
    public static int[] HighPerformanceOpeningEncodings() =>
        HighPerformanceEncodings().Where(encoding => encoding != 1010).ToArray();

    public static byte[] ViewerInfo()
    {
        // 66 bytes: a four-byte header, fixed fields from offset 4 to 33, and a capability bitmap
        // in bytes 34 to 65.
        var output = new byte[66];
        output[0] = 33;
        // 62 is the byte count after the four-byte header (66 - 4).
        BigEndian.WriteUInt16(output.AsSpan(2), 62);
        BigEndian.WriteUInt16(output.AsSpan(4), 1);
        BigEndian.WriteUInt32(output.AsSpan(6), 2);
        BigEndian.WriteUInt32(output.AsSpan(10), 6);
        BigEndian.WriteUInt32(output.AsSpan(14), 1);
        BigEndian.WriteUInt32(output.AsSpan(18), 0);
        BigEndian.WriteUInt32(output.AsSpan(22), 15);
        BigEndian.WriteUInt32(output.AsSpan(26), 3);
        // After the last fixed field, each listed feature number n sets bit 0x80 >> (n % 8) of
        // byte 34 + n / 8, most significant bit first. Feature 81, for example, sets 0x40 in byte
        // 44, so the bitmap stays inside the array.
        BigEndian.WriteUInt32(output.AsSpan(30), 0);
        // Apple viewer capability bitmap.
        foreach (var feature in new[] { 0, 2, 3, 20, 21, 30, 31, 32, 35, 81 })
            output[34 + feature / 8] |= (byte)(0x80 >> feature % 8);
        return output;
    }

    /// <summary>
    /// Twelve bytes of type 18 with 1 in the 16-bit field at offset 2; SetEncryptionFinish uses the
    /// same type with 2 there and a shorter tail.
    /// </summary>
    public static byte[] SetEncryptionStart() =>
    [
        18,
        0,
        0, 1,
        0, 1, 0, 1,
        0, 0, 0, 1,
    ];

    /// <summary>
    /// Four bytes of type 10. The last byte is 0 for view-only and 1 otherwise, and the other bytes
    /// stay zero.
    /// </summary>
    public static byte[] SetMode(bool viewOnly) =>
    [
        10,
        0,
        0,
        (byte)(viewOnly ? 0 : 1),
    ];

    public static byte[] SetEncryptionFinish() =>
    [
        18,
        0,
        0, 2,
        0, 1,
        0, 0,
    ];

    public static byte[] SetEncodings(params int[] encodings)
    {
        ArgumentNullException.ThrowIfNull(encodings);
        // The count field is 16 bits, so a list longer than 65535 entries cannot be framed.
        if (encodings.Length is < 0 or > ushort.MaxValue)
            throw new ArgumentException("Too many encodings.", nameof(encodings));

        // Standard RFB SetEncodings layout: type 2, a padding byte, a 16-bit count, then each
        // encoding as a signed 32-bit value. Three encodings give 4 + 12 = 16 bytes, and -223 goes
        // out in two's complement.
        var output = new byte[4 + (encodings.Length * 4)];
        output[0] = 2;
        BigEndian.WriteUInt16(output.AsSpan(2), (ushort)encodings.Length);
        for (var i = 0; i < encodings.Length; i++)
            BinaryPrimitives.WriteInt32BigEndian(output.AsSpan(4 + (i * 4)), encodings[i]);
        return output;
    }

    public static byte[] FramebufferUpdateRequest(ushort width, ushort height, bool incremental = false)
    {
        // Standard RFB FramebufferUpdateRequest. x and y at offsets 2 and 4 stay zero, so the
        // request always covers width by height from the top-left corner.
        var output = new byte[10];
        output[0] = 3;
        output[1] = incremental ? (byte)1 : (byte)0;
        BigEndian.WriteUInt16(output.AsSpan(6), width);
        BigEndian.WriteUInt16(output.AsSpan(8), height);
        return output;
    }

    public static byte[] AutoFramebufferUpdate(ushort width, ushort height)
    {
        // 16 bytes of type 9: the 16-bit value 1 at offset 2, all ones at offset 4, zeros from 8
        // to 11, and the size at 12 and 14.
        var output = new byte[16];
        output[0] = 9;
        BigEndian.WriteUInt16(output.AsSpan(2), 1);
        BigEndian.WriteUInt32(output.AsSpan(4), 0xffff_ffff);
        BigEndian.WriteUInt16(output.AsSpan(12), width);
        BigEndian.WriteUInt16(output.AsSpan(14), height);
        return output;
    }

    /// <summary>
    /// Both messages are returned in send order: the automatic-update message first, then a full,
    /// non-incremental request for the same size.
    /// </summary>
    public static byte[][] FramebufferSenderRearm(ushort width, ushort height) =>
    [
        AutoFramebufferUpdate(width, height),
        FramebufferUpdateRequest(width, height),
    ];

    public static byte[] SetCombinedDisplay() =>
    [
        13,
        1,
        0, 0,
        0, 0, 0, 0,
    ];

    public static byte[] PointerInputBlock(byte buttonMask, ushort x, ushort y)
    {
        // Exactly one 16-byte block, the size AppleRecordCipher.EncryptInputEvent requires. Bytes
        // 0 to 9 stay zero, byte 10 is 0xff, byte 11 holds the button mask, and the last four
        // bytes hold x and y.
        var output = new byte[16];
        output[10] = 0xff;
        output[11] = buttonMask;
        BigEndian.WriteUInt16(output.AsSpan(12), x);
        BigEndian.WriteUInt16(output.AsSpan(14), y);
        return output;
    }

    /// <summary>
    /// First byte of every ScrollWheel message.
    /// </summary>
    public const byte ScrollWheelType = 0x17;
    /// <summary>
    /// ScrollWheel divides each amount by this both for the whole-line count and for the 16.16
    /// fixed-point value.
    /// </summary>
    private const int ScrollPointsPerLine = 10;
    private const uint ScrollContinuous = 2;

    /// <summary>
    /// SetDisplayConfiguration reads only the last two fields (point sizes) and cycles through the
    /// entries with i % 5. Entries 0 and 2 are identical, so a mode count of 3 repeats the first
    /// mode.
    /// </summary>
    private static readonly (int Width, int Height, int PointWidth, int PointHeight)[] NativeDisplayModes =
    [
        (3840, 2160, 1920, 1080),
        (2880, 1800, 1440, 900),
        (3840, 2160, 1920, 1080),
        (2880, 1620, 1440, 810),
        (2624, 1696, 1312, 848),
    ];

    /// <summary>An Apple scroll as the Mac takes it: the trackpad's signed amounts.</summary>
    public static byte[] ScrollWheel(int dxPoints, int dyPoints, ushort x, ushort y)
    {
        // Both signs are flipped. The work is done in long so that negating int.MinValue cannot
        // overflow, and the third axis is always zero.
        var delta = new[] { -(long)dxPoints, -(long)dyPoints, 0L };
        // 58 bytes: length 54 (58 - 4) at offset 2, three 16-bit line counts at 8, three 16.16
        // values at 14, three raw amounts at 26, zeros from 38 to 49, the flag at 50, and x and y
        // at 54 and 56.
        var output = new byte[58];
        output[0] = ScrollWheelType;
        BigEndian.WriteUInt16(output.AsSpan(2), 54);
        BigEndian.WriteUInt16(output.AsSpan(4), 1);
        BigEndian.WriteUInt16(output.AsSpan(6), 11);
        for (var axis = 0; axis < 3; axis++)
        {
            // Clamping back to int range matters only for a negated int.MinValue, whose 2147483648
            // becomes int.MaxValue.
            var amount = Math.Clamp(delta[axis], int.MinValue, int.MaxValue);
            // Integer division truncates toward zero. For dyPoints = 25 the amount is -25, lines
            // is -2, the fixed-point value is -25 * 65536 / 10 = -163840, and the raw field holds
            // 0xFFFFFFE7.
            var lines = Math.Clamp(amount / ScrollPointsPerLine, short.MinValue, short.MaxValue);
            var fixed16_16 = Math.Clamp(amount * 65536L / ScrollPointsPerLine, int.MinValue, int.MaxValue);
            BigEndian.WriteUInt16(output.AsSpan(8 + (axis * 2)), unchecked((ushort)lines));
            BigEndian.WriteUInt32(output.AsSpan(14 + (axis * 4)), unchecked((uint)fixed16_16));
            BigEndian.WriteUInt32(output.AsSpan(26 + (axis * 4)), unchecked((uint)amount));
        }
        BigEndian.WriteUInt32(output.AsSpan(50), ScrollContinuous);
        BigEndian.WriteUInt16(output.AsSpan(54), x);
        BigEndian.WriteUInt16(output.AsSpan(56), y);
        return output;
    }

    public static byte[] KeyEvent(uint keysym, bool down)
    {
        // Standard RFB KeyEvent: type 4, the down flag, two padding bytes, and the 32-bit keysym.
        var output = new byte[8];
        output[0] = 4;
        output[1] = down ? (byte)1 : (byte)0;
        BigEndian.WriteUInt32(output.AsSpan(4), keysym);
        return output;
    }

    /// <summary>
    /// Only raises each side to its minimum: 640 x 480 becomes 800 x 600, and larger sizes pass
    /// unchanged with no upper bound.
    /// </summary>
    public static (int Width, int Height) ClampDisplaySize(int width, int height) =>
        (Math.Max(width, MinDisplayWidth), Math.Max(height, MinDisplayHeight));

    public static int DisplayScale(double requested, int width, int height)
    {
        // The result is 1 or 2. A request below 1.5, NaN, or infinity gives 1.
        if (!double.IsFinite(requested) || requested < 1.5)
            return 1;
        // A zero side counts as 1920 or 1080, which matches how SetDisplayConfiguration treats
        // zero as an unspecified size.
        if (width == 0) width = 1920;
        if (height == 0) height = 1080;
        // 2 only when doubling both sides fits the backing maximum. 1920 x 1080 doubles to exactly
        // 3840 x 2160 and gets 2, while 2000 x 1080 would need 4000 wide and gets 1.
        return width * 2 > MaxBackingWidth || height * 2 > MaxBackingHeight ? 1 : 2;
    }

    public static byte[] SetDisplayConfiguration(
        int width,
        int height,
        double hidpiScale = 1,
        bool hdr = false,
        string displayName = "OblaVia Virtual Display",
        int modeCount = 5,
        int refreshRate = 60)
    {
        // Validation runs before any allocation. With at most 256 modes the record is at most 156
        // + 28 * 256 = 7324 bytes, so the checked 16-bit casts below cannot overflow.
        if (modeCount is < 1 or > 256)
            throw new ArgumentOutOfRangeException(nameof(modeCount));
        if (refreshRate is not (30 or 60))
            throw new ArgumentOutOfRangeException(nameof(refreshRate), "The refresh rate must be 30 or 60.");
        ArgumentNullException.ThrowIfNull(displayName);
        // A 156-byte fixed part followed by one 28-byte entry per mode; the default of 5 modes
        // gives 296 bytes.
        var recordLength = 156 + (28 * modeCount);
        var record = new byte[recordLength];
        BinaryPrimitives.WriteUInt16BigEndian(record.AsSpan(0), checked((ushort)recordLength));
        var nameBytes = System.Text.Encoding.UTF8.GetBytes(displayName);
        // The UTF-8 name is cut to 119 bytes at offset 2, which leaves byte 121 zero before the
        // fields at 122.
        nameBytes.AsSpan(0, Math.Min(nameBytes.Length, 119)).CopyTo(record.AsSpan(2));
        BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(122), 1);
        BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(126), 4);
        BinaryPrimitives.WriteSingleBigEndian(record.AsSpan(130), 369.45456f);
        BinaryPrimitives.WriteSingleBigEndian(record.AsSpan(134), 207.81818f);
        // The backing maximum goes at 138 and 142. Bytes 146 to 149 stay zero, and the mode count
        // is the 16-bit field at 154.
        BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(138), MaxBackingWidth);
        BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(142), MaxBackingHeight);
        BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(150), 7);
        BinaryPrimitives.WriteUInt16BigEndian(record.AsSpan(154), checked((ushort)modeCount));
        // Zero stays zero and means unspecified: it gives a size factor of 1.0 below, and
        // DisplayScale reads it as 1920 or 1080.
        if (width != 0)
            width = Math.Max(width, MinDisplayWidth);
        if (height != 0)
            height = Math.Max(height, MinDisplayHeight);
        // The scale is chosen once from the requested size, so every mode gets the same factor.
        var hidpiFactor = DisplayScale(hidpiScale, width, height);
        // Each mode's point size is the table size scaled by the requested size relative to 1920 x
        // 1080. For 2560 x 1440 both factors are 4/3, so the first mode becomes 2560 x 1440
        // points.
        var factorW = width != 0 ? width / 1920.0 : 1.0;
        var factorH = height != 0 ? height / 1080.0 : 1.0;
        var hdrFlag = hdr ? 1u : 0u;
        for (var i = 0; i < modeCount; i++)
        {
            var (_, _, nativePointWidth, nativePointHeight) = NativeDisplayModes[i % NativeDisplayModes.Length];
            // Adding 0.5 before the cast rounds these positive values to nearest, and the result
            // is never below the display minimum.
            var pointWidth = Math.Max((int)(nativePointWidth * factorW + 0.5), MinDisplayWidth);
            var pointHeight = Math.Max((int)(nativePointHeight * factorH + 0.5), MinDisplayHeight);
            // With no size given and hidpiScale 2, the factor is 2 and the first mode is 1920 x
            // 1080 points on a 3840 x 2160 backing.
            var backingWidth = pointWidth * hidpiFactor;
            var backingHeight = pointHeight * hidpiFactor;
            // Entry layout: backing width and height and point width and height as 32-bit values,
            // the refresh rate as a double at +16, and the HDR flag at +24.
            var offset = 156 + (28 * i);
            BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(offset), (uint)backingWidth);
            BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(offset + 4), (uint)backingHeight);
            BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(offset + 8), (uint)pointWidth);
            BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(offset + 12), (uint)pointHeight);
            BinaryPrimitives.WriteDoubleBigEndian(record.AsSpan(offset + 16), refreshRate);
            BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(offset + 24), hdrFlag);
        }
        // A 12-byte header wraps the record: type 29, a length of 8 + record length (total minus
        // 4), two 16-bit ones, and a zero 32-bit field.
        var output = new byte[12 + recordLength];
        output[0] = 29;
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(2), checked((ushort)(8 + recordLength)));
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(4), 1);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(6), 1);
        BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(8), 0);
        record.CopyTo(output.AsSpan(12));
        return output;
    }
}
