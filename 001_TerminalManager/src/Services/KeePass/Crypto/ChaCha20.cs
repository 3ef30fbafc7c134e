/*
 * Generates a ChaCha20 keystream and XORs it into caller data in place, so the same call both
 * encrypts and decrypts. The constructor loads constants, key words, the counter and nonce words
 * into a 16-word state. Process takes bytes from a 64-byte keystream block and calls NextBlock
 * whenever the block is used up; NextBlock runs the rounds on a copy of the state and then
 * advances the counter. The position carries across Process calls, so splitting data over several
 * calls gives the same output as one call.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace TerminalManager.Services.KeePass.Crypto;

/// <summary>
/// Plain ChaCha20 keystream (RFC 8439 block function with a 32-bit little-
/// endian counter and 96-bit nonce). KeePass use: the inner stream cipher of
/// KDBX 4 files.
/// </summary>
internal sealed class ChaCha20 : IDisposable
{
    private readonly uint[] _state = new uint[16];
    private readonly uint[] _working = new uint[16];
    private readonly byte[] _keystream = new byte[64];
    /// <summary>
    /// Starting at 64 marks the buffer as used up, so the first byte processed forces a block to be
    /// generated.
    /// </summary>
    private int _position = 64;

    public ChaCha20(ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce, uint counter = 0)
    {
        if (key.Length != 32) throw new ArgumentException("ChaCha20 needs a 32-byte key.", nameof(key));
        if (nonce.Length != 12) throw new ArgumentException("ChaCha20 needs a 12-byte nonce.", nameof(nonce));
        _state[0] = 0x61707865; _state[1] = 0x3320646E;
        _state[2] = 0x79622D32; _state[3] = 0x6B206574;
        for (int i = 0; i < 8; i++) _state[4 + i] = BinaryPrimitives.ReadUInt32LittleEndian(key.Slice(i * 4));
        _state[12] = counter;
        for (int i = 0; i < 3; i++) _state[13 + i] = BinaryPrimitives.ReadUInt32LittleEndian(nonce.Slice(i * 4));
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
        // The rounds run on a copy because the untouched state is added back afterwards; mixing in
        // place would lose it.
        for (int i = 0; i < 16; i++) w[i] = x[i];
        // Each iteration is a column round followed by a diagonal round, so ten iterations give 20
        // rounds.
        for (int round = 0; round < 10; round++)
        {
            QuarterRound(w, 0, 4, 8, 12); QuarterRound(w, 1, 5, 9, 13);
            QuarterRound(w, 2, 6, 10, 14); QuarterRound(w, 3, 7, 11, 15);
            QuarterRound(w, 0, 5, 10, 15); QuarterRound(w, 1, 6, 11, 12);
            QuarterRound(w, 2, 7, 8, 13); QuarterRound(w, 3, 4, 9, 14);
        }
        for (int i = 0; i < 16; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(_keystream.AsSpan(i * 4), w[i] + x[i]);
        // Block n is made with counter value start plus n, for example 0 then 1.
        x[12]++;
        _position = 0;
    }

    private static void QuarterRound(uint[] v, int a, int b, int c, int d)
    {
        v[a] += v[b]; v[d] ^= v[a]; v[d] = RotateLeft(v[d], 16);
        v[c] += v[d]; v[b] ^= v[c]; v[b] = RotateLeft(v[b], 12);
        v[a] += v[b]; v[d] ^= v[a]; v[d] = RotateLeft(v[d], 8);
        v[c] += v[d]; v[b] ^= v[c]; v[b] = RotateLeft(v[b], 7);
    }

    /// <summary>
    /// Callers pass only shifts of 7, 8, 12 or 16, so neither shift is ever 0 or 32.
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
