using System;

namespace WelbeNo.Core;

/// <summary>
/// When to ask the Mac for a fresh key frame.
///
/// Only with hardware decoding, only once enough frames have passed since the last
/// intra frame, and never more often than the request interval.
/// </summary>
internal static class AvcReanchorPolicy
{
	/// <summary>
	/// Frames without an intra frame after which a key frame is requested.
	/// </summary>
	internal const int FramesSinceIntra = 7_000;

	/// <summary>
	/// The shortest time between two key frame requests.
	/// </summary>
	internal static readonly long IntervalTicks = TimeSpan.FromSeconds(3).Ticks;

	/// <summary>
	/// All three conditions must hold; a lastRequest of zero lets the first request through as soon
	/// as the frame count is reached.
	/// </summary>
	internal static bool Due(bool hardware, long framesSinceIntra, long now, long lastRequest) =>
		hardware && framesSinceIntra >= FramesSinceIntra && now - lastRequest >= IntervalTicks;
}
