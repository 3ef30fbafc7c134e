using FFmpeg.HW;

namespace WelbeNo.Core;

/// <summary>The decoding device each platform's bundled FFmpeg is built with.</summary>
internal static class FfmpegHardwareDecode
{
    /// <summary>D3D11VA on Windows, VideoToolbox on macOS; null (software) elsewhere.</summary>
    public static HardwareDevice? PreferredDevice()
    {
        if (OperatingSystem.IsWindows()) return HardwareDevice.D3D11VA;
        if (OperatingSystem.IsMacOS()) return HardwareDevice.VideoToolbox;
        return null;
    }
}
