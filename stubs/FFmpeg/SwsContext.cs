// Stands in for the FFmpeg wrapper's scaler context: owns one libswscale context.
namespace FFmpeg.Images;

/// <summary>One libswscale converter.</summary>
public sealed unsafe class SwsContext : IDisposable
{
    internal SwsContext(AutoGen.SwsContext* pointer) => Pointer = pointer;

    internal AutoGen.SwsContext* Pointer { get; private set; }

    public void Dispose()
    {
        if (Pointer == null) return;
        AutoGen.ffmpeg.sws_freeContext(Pointer);
        Pointer = null;
    }
}
