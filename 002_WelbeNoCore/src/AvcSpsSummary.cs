namespace WelbeNo.Core;

/// <summary>
/// What an H.264 SPS says about the stream: profile and level, reference frames, the coded size in
/// macroblock columns and map units, and the VUI fields the decoder's colour and latency depend on
/// (null when the SPS leaves them out).
/// </summary>
public sealed record AvcSpsSummary(
    int Profile,
    int Level,
    int RefFrames,
    int WidthMbs,
    int HeightUnits,
    bool HasVui,
    bool? FullRange,
    int? Matrix,
    int? MaxReorder,
    int? MaxDecBuffering);
