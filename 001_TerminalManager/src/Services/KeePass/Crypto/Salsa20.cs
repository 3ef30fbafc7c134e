/*
 * Generates a Salsa20 keystream and XORs it into caller data in place, so encryption and
 * decryption are the same call. The constructor puts the four constants on the state's diagonal
 * (words 0, 5, 10 and 15), the key halves in words 1–4 and 11–14, the nonce in words 6–7 and a
 * zeroed counter in words 8–9. Process takes bytes from a 64-byte keystream block and refills it
 * through NextBlock, keeping its position across calls. Dispose zeroes the state and the
 * keystream.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace TerminalManager.Services.KeePass.Crypto;

/// <summary>
/// Salsa20 keystream (Bernstein's original: 64-bit little-endian counter +
/// 64-bit nonce - used by the inner stream cipher of KDBX 3.1).
/// </summary>
internal sealed class Salsa20 : IDisposable
{
    private readonly uint[] _state = new uint[16];
    private readonly uint[] _working = new uint[16];
    private readonly byte[] _keystream = new byte[64];
    /// <summary>
    /// 64 marks the keystream as used up, so the first processed byte triggers NextBlock.
    /// </summary>
    private int _position = 64;

    public Salsa20(ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce)
    {
        if (key.Length != 32) throw new ArgumentException("Salsa20 needs a 32-byte key.", nameof(key));
        if (nonce.Length != 8) throw new ArgumentException("Salsa20 needs an 8-byte nonce.", nameof(nonce));
        _state[0] = 0x61707865; _state[5] = 0x3320646E; _state[10] = 0x79622D32; _state[15] = 0x6B206574;
        for (int i = 0; i < 4; i++)
        {
            _state[1 + i] = BinaryPrimitives.ReadUInt32LittleEndian(key.Slice(i * 4));
            _state[11 + i] = BinaryPrimitives.ReadUInt32LittleEndian(key.Slice(16 + i * 4));
        }
        _state[6] = BinaryPrimitives.ReadUInt32LittleEndian(nonce);
        _state[7] = BinaryPrimitives.ReadUInt32LittleEndian(nonce.Slice(4));
        _state[8] = 0; _state[9] = 0;               // block counter
    }

    public void Process(Span<byte> data)
    {
        for (int i = 0; i < data.Length; i++)
        {
            if (_position == 64) NextBlock();
            data[i] ^= _keystream[_position++];
        }
    }

    private void NextBlock()
    {
        var x = _state;
        var w = _working;
        for (int i = 0; i < 16; i++) w[i] = x[i];
        // Each iteration is a column round plus a row round, so ten iterations give Salsa20's 20
        // rounds.
        for (int round = 0; round < 10; round++)
        {
            // column round
            QuarterRound(w, 0, 4, 8, 12); QuarterRound(w, 5, 9, 13, 1);
            QuarterRound(w, 10, 14, 2, 6); QuarterRound(w, 15, 3, 7, 11);
            // row round
            QuarterRound(w, 0, 1, 2, 3); QuarterRound(w, 5, 6, 7, 4);
            QuarterRound(w, 10, 11, 8, 9); QuarterRound(w, 15, 12, 13, 14);
        }
        for (int i = 0; i < 16; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(_keystream.AsSpan(i * 4), w[i] + x[i]);
        // The 64-bit counter is split across words 8 (low) and 9 (high). When the low word wraps
        // from 0xFFFFFFFF to 0, the carry goes into word 9.
        if (++x[8] == 0) x[9]++;
        _position = 0;
    }

    // quarter-round with Salsa20's own rotation schedule: b^=(a+d)<<<7,
    // c^=(b+a)<<<9, d^=(c+b)<<<13, a^=(d+c)<<<18
    private static void QuarterRound(uint[] v, int a, int b, int c, int d)
    {
        // Each step reads words changed by the step before it, so the order b, c, d, a cannot be
        // rearranged.
        v[b] ^= RotateLeft(v[a] + v[d], 7);
        v[c] ^= RotateLeft(v[b] + v[a], 9);
        v[d] ^= RotateLeft(v[c] + v[b], 13);
        v[a] ^= RotateLeft(v[d] + v[c], 18);
    }

    /// <summary>
    /// Callers pass only 7, 9, 13 or 18, so neither shift reaches 0 or 32.
    /// </summary>
    private static uint RotateLeft(uint x, int n) => (x << n) | (x >> (32 - n));

    public void Dispose()
    {
        Array.Clear(_state);
        Array.Clear(_working);
        CryptographicOperations.ZeroMemory(_keystream);
        _position = 64;
    }
}
