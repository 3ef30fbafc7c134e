using System.Runtime.InteropServices;
using WelbeNo.Core;
using NAudio.Wave;

namespace TerminalManager.Controls;

/// <summary>
/// Plays Bursuand's float PCM stream through a shared-mode WASAPI player:
/// silence instead of a stream ending when the buffer runs dry, and a jitter
/// gate that holds playback back until the jitter policy lets it start.
/// </summary>
public sealed class ArdAudioPlayback : IDisposable
{
    public ArdAudioPlayback()
    {
        _buffer = new(_format, TimeSpan.FromSeconds(2))
        {
            DiscardOnBufferOverflow = true,  // real-time: drop what does not fit instead of throwing
            ReadFully = true,                // silence instead of a stream end on underrun
        };
        _output = new WasapiPlayerBuilder().WithSharedMode().WithEventSync().WithLatency(20).Build();
        _output.PlaybackStopped += (_, args) =>
        {
            // A stop with no exception is an ordinary stop and is not reported as device loss.
            if (args.Exception is not null) DeviceLost?.Invoke(this, args.Exception);
        };
        // If Init or Play throws, the player is disposed here because the caller never gets an
        // instance to dispose.
        try { _output.Init(new JitterGate(_buffer, _policy, _policyLock)); _output.Play(); }
        catch { _output.Dispose(); throw; }
    }

    /// <summary>Raised on the audio thread when playback stops with an error,
    /// such as the playback device going away.</summary>
    public event Action<ArdAudioPlayback, Exception>? DeviceLost;

    /// <summary>Chunks pushed so far, read lock-free.</summary>
    public long Chunks => Interlocked.Read(ref _chunks);

    /// <summary>Buffer trims made by the jitter policy.</summary>
    public long Dropped
    {
        get { lock (_policyLock) return _policy.Trims; }
    }

    /// <summary>Underruns counted by the jitter policy.</summary>
    public long Underruns
    {
        get { lock (_policyLock) return _policy.Underruns; }
    }
    public int TargetMs
    {
        get { lock (_policyLock) return _policy.TargetMs; }
    }

    /// <summary>What is ready to play right now.</summary>
    public int BufferedMs => (int)_buffer.BufferedDuration.TotalMilliseconds;

    // Before a chunk is queued, whatever the jitter policy counts as excess
    // is read out of the buffer and dropped, so the player never sees it.
    public void Push(float[] pcm)
    {
        if (_disposed || pcm.Length == 0) return;
        var excess = 0;
        // The policy is asked under the same lock the audio thread takes in JitterGate, so its
        // counters and state stay consistent across both threads.
        lock (_policyLock) excess = _policy.ExcessBeforeQueue(BufferedMs);
        if (excess > 0)
        {
            // Converts milliseconds to bytes at 384 bytes per ms (48 kHz stereo float), so 50 ms
            // of excess drains 19,200 bytes.
            var bytes = excess * (_format.AverageBytesPerSecond / 1000);
            while (bytes > 0)
            {
                // The drain goes through the scratch array in pieces of at most 38,400 bytes (100
                // ms), so a large excess needs no new allocation.
                int chunk = Math.Min(bytes, _scratch.Length);
                _buffer.Read(_scratch.AsSpan(0, chunk));
                bytes -= chunk;
            }
        }
        int size = pcm.Length * 4;
        // Chunks up to 9,600 floats reuse the scratch array, and larger ones get their own array.
        var bytes_ = size <= _scratch.Length ? _scratch : new byte[size];
        Buffer.BlockCopy(pcm, 0, bytes_, 0, size);
        _buffer.AddSamples(bytes_, 0, size);
        Interlocked.Increment(ref _chunks);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Stopping may throw these when the device is already gone, and disposal still has to go
        // ahead.
        try { _output.Stop(); }
        catch (Exception exception) when (exception is InvalidOperationException or COMException)
        { }
        _output.Dispose();
    }

    private sealed class JitterGate(BufferedWaveProvider inner, AudioJitterPolicy policy, object policyLock) : IWaveProvider
    {
        public WaveFormat WaveFormat => inner.WaveFormat;

        public int Read(Span<byte> buffer)
        {
            var bytesPerMs = _inner_bytesPerMs;
            var buffered = (int)inner.BufferedDuration.TotalMilliseconds;
            bool gate;
            // The requested length is turned into milliseconds for the policy, e.g. a 7,680-byte
            // read asks for 20 ms.
            lock (policyLock) gate = policy.ShouldPlay(buffered, buffer.Length / bytesPerMs, Environment.TickCount64);
            if (gate) return inner.Read(buffer);
            // While the gate is shut the player gets a full buffer of silence, so it keeps running
            // instead of seeing a short read.
            buffer.Clear();
            return buffer.Length;
        }

        public int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
        private int _inner_bytesPerMs => inner.WaveFormat.AverageBytesPerSecond / 1000;
    }

    private readonly BufferedWaveProvider _buffer;
    private readonly WasapiPlayer _output;
    private long _chunks;
    private bool _disposed;
    private readonly WaveFormat _format = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
    private readonly AudioJitterPolicy _policy = new();
    private readonly object _policyLock = new();
    private readonly byte[] _scratch = new byte[38400];
}
