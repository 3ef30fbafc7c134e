namespace WelbeNo.Core;

/// <summary>
/// A decoded frame as one 32-bit BGRA buffer with its exact row width.
/// <see cref="Stride"/> is bytes per row and is not always <c>Width * 4</c>.
/// </summary>
public sealed record DecodedVideoFrame(int Width, int Height, int Stride, byte[] Bgra);
