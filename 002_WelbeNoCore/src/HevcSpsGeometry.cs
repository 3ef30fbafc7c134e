using System.Buffers.Binary;

namespace WelbeNo.Core;

/// <summary>
/// Reads picture geometry from an HEVC sequence parameter set.
/// </summary>
internal static class HevcSpsGeometry
{
    private const int SpsNalType = 33;

    /// <summary>
    /// The display size an SPS NAL unit (two-byte header included) declares, after its conformance
    /// window; null when it is not an SPS or cannot be read.
    /// </summary>
    public static (int Width, int Height)? Read(ReadOnlySpan<byte> nal)
    {
        if (nal.Length < 3 || (nal[0] >> 1 & 0x3F) != SpsNalType) return null;
        var reader = new Reader(nal[2..]);
        reader.Skip(4); // sps_video_parameter_set_id
        var maxSubLayersMinus1 = (int)reader.Read(3);
        reader.Skip(1); // sps_temporal_id_nesting_flag
        // profile_tier_level: general part, then the per-sub-layer presence flags and parts.
        reader.Skip(2 + 1 + 5 + 32 + 4 + 43 + 1 + 8);
        Span<bool> profilePresent = stackalloc bool[8];
        Span<bool> levelPresent = stackalloc bool[8];
        for (var i = 0; i < maxSubLayersMinus1; i++)
        {
            profilePresent[i] = reader.Read(1) == 1;
            levelPresent[i] = reader.Read(1) == 1;
        }
        if (maxSubLayersMinus1 > 0)
            for (var i = maxSubLayersMinus1; i < 8; i++) reader.Skip(2);
        for (var i = 0; i < maxSubLayersMinus1; i++)
        {
            if (profilePresent[i]) reader.Skip(88);
            if (levelPresent[i]) reader.Skip(8);
        }
        reader.ReadUe(); // sps_seq_parameter_set_id
        var chromaFormat = reader.ReadUe();
        if (chromaFormat == 3) reader.Skip(1); // separate_colour_plane_flag
        var width = reader.ReadUe();
        var height = reader.ReadUe();
        if (reader.Read(1) == 1)
        {
            // The conformance window is counted in chroma samples.
            var unitX = chromaFormat is 1 or 2 ? 2UL : 1UL;
            var unitY = chromaFormat == 1 ? 2UL : 1UL;
            var left = reader.ReadUe();
            var right = reader.ReadUe();
            var top = reader.ReadUe();
            var bottom = reader.ReadUe();
            var cropX = (left + right) * unitX;
            var cropY = (top + bottom) * unitY;
            if (cropX >= width || cropY >= height) return null;
            width -= cropX;
            height -= cropY;
        }
        if (reader.Failed || width == 0 || height == 0 || width > 16384 || height > 16384) return null;
        return ((int)width, (int)height);
    }

    /// <summary>
    /// Reads bits of a NAL unit, skipping each emulation-prevention byte that follows two
    /// zero bytes.
    /// </summary>
    ref struct Reader(ReadOnlySpan<byte> payload)
    {
        private readonly ReadOnlySpan<byte> _payload = payload;
        private int _index;
        private int _zeros;
        private int _bit = 8;
        private byte _current;
        public bool Failed { get; private set; }

        private bool NextBit()
        {
            if (_bit == 8)
            {
                // A 0x03 after two zero bytes is an emulation-prevention byte and is skipped
                // before the next byte is read.
                if (_index < _payload.Length && _zeros >= 2 && _payload[_index] == 3)
                {
                    ++_index;
                    _zeros = 0;
                }
                // Running out of data sets Failed, after which Read stops and returns the bits
                // gathered so far.
                if (_index >= _payload.Length)
                {
                    Failed = true;
                    return false;
                }
                _current = _payload[_index++];
                // The zero count runs across bytes and resets on any non-zero byte.
                _zeros = _current == 0 ? _zeros + 1 : 0;
                _bit = 0;
            }
            // Bits are taken from the most significant first.
            return (_current >> (7 - _bit++) & 1) == 1;
        }

        public ulong Read(int count)
        {
            ulong value = 0;
            for (int bit = 0; bit < count && !Failed; ++bit)
                value = value << 1 | (NextBit() ? 1UL : 0);
            return value;
        }

        public void Skip(int count) => Read(count);

        /// <summary>
        /// Reads an unsigned Exp-Golomb value; more than 32 leading zeros marks the reader
        /// as failed.
        /// </summary>
        public ulong ReadUe()
        {
            int leadingZeros = 0;
            while (!Failed && !NextBit())
                if (++leadingZeros > 32)
                {
                    Failed = true;
                    return 0;
                }
            // A value with n leading zeros is 2^n - 1 plus the next n bits, so bits 00101 decode
            // to 3 + 1 = 4.
            return Failed ? 0 : ((1UL << leadingZeros) - 1) + Read(leadingZeros);
        }
    }
}
