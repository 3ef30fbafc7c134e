// Stands in for the FFmpeg wrapper's hardware device kinds; values are libavutil's AVHWDeviceType.
namespace FFmpeg.HW;

/// <summary>A hardware decoding device a codec context can open on.</summary>
public enum HardwareDevice
{
    VideoToolbox = 6,
    D3D11VA = 7,
}
