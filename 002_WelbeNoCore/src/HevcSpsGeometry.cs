using System.Buffers.Binary;

namespace WelbeNo.Core;

/// <summary>
/// Reads picture geometry from an HEVC sequence parameter set.
/// </summary>
internal static class HevcSpsGeometry
{
    private const int SpsNalType = 33;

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
