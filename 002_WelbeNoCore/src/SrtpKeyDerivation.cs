/*
 * Generates an AES counter-mode keystream, both to derive session keys from a master key and salt
 * and to encrypt or decrypt data by XOR. The same file picks a connection route from the offered
 * security types and decides when a setup failure may fall back to RFB. It also adapts an audio
 * jitter-buffer target, raising it after underruns and lowering it after quiet periods.
 */
using System.Security.Cryptography;

namespace WelbeNo.Core;

public static class SrtpKeyDerivation
{
    public static byte[] Derive(ReadOnlySpan<byte> masterKey, ReadOnlySpan<byte> masterSalt, byte label, int length)
    {
        // 16, 24 and 32 bytes are the AES-128, AES-192 and AES-256 key sizes.
        if (masterKey.Length is not (16 or 24 or 32)) throw new ArgumentException("AES master key length is invalid.", nameof(masterKey));
        if (masterSalt.Length != 14) throw new ArgumentException("SRTP master salt must be 14 bytes.", nameof(masterSalt));
        if (length is < 1 or > 4096) throw new ArgumentOutOfRangeException(nameof(length));
        var counter = new byte[16];
        // The salt fills bytes 0-13 and the label is XORed into byte 7; bytes 14-15 stay zero and
        // act as the block counter.
        masterSalt.CopyTo(counter);
        counter[7] ^= label;
        var derived = new byte[length];
        Generate(masterKey, counter, derived);
        return derived;
    }

    public static void TransformAesCtr(ReadOnlySpan<byte> key, ReadOnlySpan<byte> initialCounter, Span<byte> data)
    {
        if (initialCounter.Length != 16) throw new ArgumentException("AES counter must be 16 bytes.", nameof(initialCounter));
        var keystreamBlock = new byte[data.Length];
        // Copying the counter protects the caller's span, because Generate increments its counter
        // array in place.
        Generate(key, initialCounter.ToArray(), keystreamBlock);
        // XOR with the keystream both encrypts and decrypts, so calling this twice with the same
        // key and counter restores the data.
        for (var i = 0; i < data.Length; i++) data[i] ^= keystreamBlock[i];
        CryptographicOperations.ZeroMemory(keystreamBlock);
    }

    private static void Generate(ReadOnlySpan<byte> key, byte[] counter, Span<byte> output)
    {
        using var aes = Aes.Create();
        aes.Key = key.ToArray();
        // ECB on single blocks without padding gives the raw AES block function, and the counter
        // mode is built on top of it.
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        using var encryptor = aes.CreateEncryptor();
        var block = new byte[16];
        for (var offset = 0; offset < output.Length; offset += 16)
        {
            encryptor.TransformBlock(counter, 0, 16, block, 0);
            // The final block may be cut short: a 20-byte output takes 16 bytes and then 4.
            block.AsSpan(0, Math.Min(16, output.Length - offset)).CopyTo(output[offset..]);
            Increment(counter);
        }
        CryptographicOperations.ZeroMemory(block);
    }

    private static void Increment(Span<byte> counter)
    {
        // Adds one to the 16-byte counter as a big-endian number with carry; all 0xFF bytes wrap
        // to zero.
        for (var i = 15; i >= 0; i--)
            if (++counter[i] != 0) break;
    }
}

public static class ArdRouting
{
    public static readonly TimeSpan TransportStartTimeout = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan SeparateSessionStartTimeout = TimeSpan.FromSeconds(60);

    public static ArdRoute DecideRoute(IReadOnlyList<AppleSecurityType> appleTypes, bool preferHighPerformance)
    {
        // The high-performance route needs both the preference and an offered type; otherwise any
        // offered type gives RfbApple and an empty list gives RfbVnc.
        if (preferHighPerformance && appleTypes.Contains(AppleSecurityType.AppleHighPerformance)) return ArdRoute.HighPerformance;
        return appleTypes.Count > 0 ? ArdRoute.RfbApple : ArdRoute.RfbVnc;
    }

    /// <summary>
    /// Falls back only when none of the four stopping conditions is true.
    /// </summary>
    public static bool ShouldFallBackToRfb(bool callerCancelled, bool sessionClosed, bool authenticationRefused, bool hostKeyMismatch = false)
        => !callerCancelled && !sessionClosed && !authenticationRefused && !hostKeyMismatch;

    public static TimeSpan TransportStartTimeoutFor(AppleSession session) =>
        session.SeparateSession ? SeparateSessionStartTimeout : TransportStartTimeout;
}

public sealed class AudioJitterPolicy
{
    public const int MinTargetMs = 60;
    public const int MaxTargetMs = 240;
    public const int StepUpMs = 40;
    public const int TrimSlackMs = 60;
    public const int RelaxAfterMs = 30_000;
    public const int StepDownMs = 20;

    public int TargetMs { get; private set; } = MinTargetMs;
    public long Underruns { get; private set; }
    public long Trims { get; private set; }

    /// <summary>
    /// Starts in filling mode, so nothing plays until the buffer reaches TargetMs.
    /// </summary>
    private bool _filling = true;
    private long _lastUnderrunMs;
    private long _lastRelaxMs;
    private bool _clockStarted;

    // bufferedMs     : audio currently queued in the player.
    // neededMs       : audio the caller wants to render.
    // nowMs          : monotonic clock.
    // Returns whether the player may advance virtual time.
    public bool ShouldPlay(int bufferedMs, int neededMs, long nowMs)
    {
        // The first call sets both relax timers, so the 30-second wait counts from the start of
        // playback.
        if (!_clockStarted)
        {
            _clockStarted = true;
            _lastUnderrunMs = nowMs;
            _lastRelaxMs = nowMs;
        }

        if (_filling)
        {
            if (bufferedMs < TargetMs) return false;
            _filling = false;
        }
        else if (bufferedMs < neededMs)
        {
            Underruns++;
            // Example: an underrun raises a target of 60 to 100; the target never exceeds 240, and
            // the buffer refills before playing again.
            TargetMs = Math.Min(MaxTargetMs, TargetMs + StepUpMs);
            _lastUnderrunMs = nowMs;
            _lastRelaxMs = nowMs;
            _filling = true;
            return false;
        }

        // The target drops by 20 ms only after 30 s without an underrun and 30 s since the last
        // drop; for example, 140 falls to 120 and then to 100 after another 30 s.
        if (TargetMs > MinTargetMs && nowMs - _lastUnderrunMs >= RelaxAfterMs && nowMs - _lastRelaxMs >= RelaxAfterMs)
        {
            TargetMs = Math.Max(MinTargetMs, TargetMs - StepDownMs);
            _lastRelaxMs = nowMs;
        }
        return true;
    }

    // Returns milliseconds excess to drop before queueing a packet (0 = queue as-is).
    public int ExcessBeforeQueue(int bufferedMs)
    {
        // Trims only when more than 60 ms over the target, and then trims down to the target.
        // Example: target 60 and 150 ms buffered exceeds 120, so 90 ms is dropped.
        if (bufferedMs <= TargetMs + TrimSlackMs) return 0;
        Trims++;
        return bufferedMs - TargetMs;
    }
}
