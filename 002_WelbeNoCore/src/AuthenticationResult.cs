namespace WelbeNo.Core;

public sealed record AuthenticationResult(ProbeResult Probe, RsaServerKey ServerKey,
											ushort Width, ushort Height, string DesktopName,
											AppleServerCapabilities? Capabilities = null)
{
	/// <summary>
	/// The pixel format the Mac will actually send for this session.
	/// </summary>
	public ServerPixelFormat? PixelFormat { get; init; }
}
