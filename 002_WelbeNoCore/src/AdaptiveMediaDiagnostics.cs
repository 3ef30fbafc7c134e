using System.Diagnostics.CodeAnalysis;

namespace WelbeNo.Core;

/// <summary>
/// Receive-side adaptive media diagnostics. Trailing fields default to zero so
/// producers that omit them still construct the record unchanged.
/// </summary>
public sealed record AdaptiveMediaDiagnostics(
    long VideoDatagrams,
    long AuthenticatedVideoPackets,
    long AccessUnits,
    long DecodedTiles,
    long DecodedFrameGroups,
    long DecodedBaseTileFrames,
    IReadOnlyList<long> DecodedFramesByTile,
    long HeartbeatsSent,
    long ReceiverReportsSent,
    long RecoveryRequestsSent,
    long DroppedIncompleteAccessUnits,
    long VideoQueueDrops,
    long LongTermReferenceAcksSent,
    DateTimeOffset? LastVideoDatagramUtc,
    string? FeedbackError,
    long AvcReferenceBreaks = 0,
    long AvcContextResets = 0,
    long AvcCorruptFrames = 0,
    long SenderReportsSeen = 0,
    long ControlDatagrams = 0,
    long ControlAudioPackets = 0,
    long ControlRtcpPackets = 0,
    long VideoRtcpPackets = 0,
    long AudioPackets = 0,
    long AudioFrames = 0,
    long TransientSocketErrors = 0,
    long VideoBytes = 0,
    long DecodeTicks = 0,
    long AudioReceiverReportsSent = 0,
    long VideoSenderReportsSeen = 0,
    long AudioSenderReportsSeen = 0,
    DateTimeOffset? LastVideoRtcpUtc = null,
    DateTimeOffset? LastAudioRtcpUtc = null,
    long RateControlReportsSent = 0,
    double RateControlDelayMs = 0,
    long RateControlPackets = 0,
    AvcRepairStats? AvcRepair = null,
    long SimulatedVideoLosses = 0,
    long HevcRefusedPictures = 0,
    long HevcWithheldTiles = 0,
    long HevcKeyframes = 0);
