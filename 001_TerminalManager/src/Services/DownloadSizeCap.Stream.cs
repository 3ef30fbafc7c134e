using System.IO;
using TerminalManager.Localization;

namespace TerminalManager.Services;

/// <summary>
/// A write-only stream over a download's target that counts what is written and stops a remote
/// writer from sending more than it announced: past the reported size when there is one, and past
/// the free-space reserve of the target drive when there is none.
/// </summary>
public sealed partial class DownloadSizeCap : Stream
{
    private const long SpaceCheckEvery = 1024 * 1024;
    private readonly Stream _target;
    private readonly long _size;
    private readonly string _name;
    private readonly string? _folder;
    private long _sinceSpaceCheck;

    /// <summary>
    /// Writes go to <paramref name="target"/>; <paramref name="inner"/> is the real target below any
    /// counting stream, whose drive is watched when <paramref name="size"/> is unknown (negative).
    /// </summary>
    public DownloadSizeCap(Stream target, long size, string name, Stream inner)
    {
        _target = target;
        _size = size;
        _name = name;
        if (size < 0 && inner is FileStream file) _folder = Path.GetDirectoryName(file.Name);
    }

    /// <summary>Bytes written so far.</summary>
    public long Written { get; private set; }

    /// <summary>Throws when fewer bytes arrived than the server reported, so a short transfer is not taken as a whole file.</summary>
    public static void EnsureComplete(long written, long size, string name)
    {
        if (size >= 0 && written < size)
            throw new IOException(LocalizationService.T("\"{0}\" was cut short: {1} of {2} bytes arrived.", name, written, size));
    }

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        Check(buffer.Length);
        _target.Write(buffer);
        Written += buffer.Length;
    }

    public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        await WriteAsync(buffer.AsMemory(offset, count), cancellationToken).ConfigureAwait(false);

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        Check(buffer.Length);
        await _target.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
        Written += buffer.Length;
    }

    private void Check(int count)
    {
        if (_size >= 0 && Written + count > _size)
            throw new IOException(LocalizationService.T("\"{0}\" grew past the {1} bytes the server reported, so the download was stopped.", _name, _size));
        if (_folder == null) return;
        _sinceSpaceCheck += count;
        if (_sinceSpaceCheck < SpaceCheckEvery) return;
        _sinceSpaceCheck = 0;
        var (free, total) = SpaceOf(_folder);
        if (WebDownloadMustStop(Written, -1, free, total))
            throw new IOException(LocalizationService.T("\"{0}\" was stopped before it filled the disk.", _name));
    }

    public override void Flush() => _target.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => _target.FlushAsync(cancellationToken);
    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => Written;
    public override long Position { get => Written; set => throw new NotSupportedException(); }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
