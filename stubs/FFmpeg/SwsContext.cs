// Stands in for the FFmpeg wrapper's scaler context: holds one libswscale context.
namespace FFmpeg.Images;

/// <summary>One libswscale converter.</summary>
public sealed unsafe class SwsContext
{
    internal SwsContext(AutoGen.SwsContext* pointer) => Pointer = pointer;

    internal AutoGen.SwsContext* Pointer { get; }
}
