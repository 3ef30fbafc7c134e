namespace WelbeNo.Core;

// Decoded video in a bit-exact, GPU-ready form. libavcodec recycles its frame
// buffers, so the planes are copied out at decode time (see
// FFmpegVideoDecoder). The backend converts these to the display's biplanar
// 4:2:0 -- the display is natively NV12 -- with the matrix and range the
// stream was encoded with.
public sealed record DecodedVideoPlanes(
    int Width,
    int Height,
    VideoPixelLayout Layout,
    // Luma plane, alignment padding included: YStride may exceed Width.
    byte[] Y,
    int YStride,
    // First chroma plane. Planar: U. Biplanar: interleaved Cb/Cr.
    byte[] U,
    int UStride,
    // Second chroma plane; null for biplanar.
    byte[] V,
    int VStride,
    int ChromaWidth,
    int ChromaHeight)
{
    /// <summary>
    /// Planar and biplanar differ in whether V exists; only Biplanar420 counts as biplanar, so
    /// every other layout is read with a separate V plane.
    /// </summary>
    public bool Biplanar => Layout == VideoPixelLayout.Biplanar420;

    // Independent deep copy. The decoder hands back buffers it owns and keeps
    // reusing -- a live-video viewer retaining a frame across the next one
    // would otherwise read memory the decoder has already overwritten.
    public DecodedVideoPlanes Snapshot() => new(
        Width, Height, Layout,
        (byte[])Y.Clone(), YStride,
        (byte[])U.Clone(), UStride,
        V is null ? null : (byte[])V.Clone(), VStride,
        ChromaWidth, ChromaHeight)
    {
        Corrupt = Corrupt,
        DecodeErrorFlags = DecodeErrorFlags,
    };

    // libavcodec delivered this frame carrying decode-error flags. For IDR/sync
    // frames these mean a reference was unavailable and the picture was concealed
    // (grey) — the video-wedge signature.
    public bool Corrupt { get; init; }
    /// <summary>
    /// Raw flags carried alongside Corrupt; Snapshot copies both, so a retained copy keeps the same
    /// corruption verdict as the decoder's buffer.
    /// </summary>
    public int DecodeErrorFlags { get; init; }
}
