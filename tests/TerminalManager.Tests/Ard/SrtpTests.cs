using System.Security.Cryptography;
using WelbeNo.Core;

namespace TerminalManager.Tests.Ard;

public class SrtpTests
{
    [Fact]
    public void ProtectedRtpOpensOnceAndNotAfterTampering()
    {
        // Sender and receiver share the same 46 bytes of key material.
        var key = RandomNumberGenerator.GetBytes(46);
        using var sender = new AppleSrtpSender(key, 0x1234);
        using var receiver = new AppleSrtpReceiver(key);
        var first = sender.Protect(100, true, 3000, "tile"u8);
        var second = sender.Protect(100, false, 3000, "next"u8);

        var opened = receiver.TryUnprotect(first);
        Assert.NotNull(opened);
        Assert.Equal("tile"u8.ToArray(), opened.Payload);
        Assert.True(opened.Marker);
        Assert.Equal(0x1234u, opened.Ssrc);
        // The same packet again is a replay.
        Assert.Null(receiver.TryUnprotect(first));
        // Flipping a bit of the last byte breaks authentication. This packet was never opened, so
        // the rejection is not a replay.
        second[^1] ^= 1;
        Assert.Null(receiver.TryUnprotect(second));
        // The third argument advances the timestamp for the next packet. The first is at T, the
        // second at T+3000 and this one at T+6000, so 6000 - 3000 = 3000. The unsigned subtraction
        // holds across wraparound.
        Assert.Equal(3000u, receiver.TryUnprotect(sender.Protect(100, false, 0, "x"u8))!.Timestamp - opened.Timestamp - 3000);
    }

    [Fact]
    public void ProtectedRtcpOpensOnce()
    {
        var key = RandomNumberGenerator.GetBytes(46);
        using var sender = new AppleSrtcpSender(key, 0x77);
        using var receiver = new AppleSrtcpReceiver(key);
        var report = AppleRtcpMessages.ReceiverReport(0x77);
        var packet = sender.Protect(report);
        Assert.Equal(report, receiver.Unprotect(packet));
        // Opening the same SRTCP packet a second time yields null.
        Assert.Null(receiver.Unprotect(packet));
    }
}
