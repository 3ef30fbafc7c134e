using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using WelbeNo.Core;

namespace TerminalManager.Tests.Ard;

/// <summary>The High Performance media socket against a UDP peer on 127.0.0.1 standing in for the Mac.</summary>
public class MediaSessionTests
{
    [Fact]
    public async Task TheSessionReportsToTheMacAndCountsOnlyAuthenticVideo()
    {
        using var mac = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)mac.Client.LocalEndPoint!).Port;
        var (media, offer) = await AppleAdaptiveMediaSession.CreateAsync(IPAddress.Loopback, port, AppleVideoCodec.Hevc444,
            false, default, null, false, null, null, false, false, null);
        await using var _ = media;
        var seen = new List<VideoDatagramSummary>();
        media.DatagramObserver = summary => { lock (seen) seen.Add(summary); };
        media.StartFirewallPunch();

        // The punch is a receiver report under the offer's video send key, from the offer's SSRC.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var punch = await mac.ReceiveAsync(timeout.Token);
        using var feedback = new AppleSrtcpReceiver(offer.Keys.VideoSend);
        var report = feedback.Unprotect(punch.Buffer);
        Assert.NotNull(report);
        Assert.Equal(201, report[1]);
        Assert.Equal(offer.VideoSsrc, BinaryPrimitives.ReadUInt32BigEndian(report.AsSpan(4)));

        // Video under the key the Mac sends with is counted; the same under an unknown key is not.
        Assert.Equal(-1, media.LastRtpClockMs);
        using var video = new AppleSrtpSender(offer.Keys.VideoReceive, 0x5151);
        using var forged = new AppleSrtpSender(System.Security.Cryptography.RandomNumberGenerator.GetBytes(46), 0x5252);
        await mac.SendAsync(forged.Protect(100, true, 0, [0x40, 0x01]), punch.RemoteEndPoint);
        await mac.SendAsync(video.Protect(100, true, 0, [0x40, 0x01]), punch.RemoteEndPoint);
        while (media.Diagnostics.VideoDatagrams < 2 && !timeout.IsCancellationRequested) await Task.Delay(20);
        Assert.Equal(1, media.Diagnostics.AuthenticatedVideoPackets);
        Assert.True(media.LastRtpClockMs >= 0);
        lock (seen) Assert.Equal([false, true], seen.Where(s => !s.IsRtcp).Select(s => s.Authenticated));
    }

    [Fact]
    public void AnAggregationPacketYieldsEachOfItsNalUnits()
    {
        // STAP-A (RFC 6184): the one-byte header, then each NAL unit after its 16-bit size.
        byte[] sps = [0x67, 0x42, 0xC0, 0x1F], pps = [0x68, 0xCE, 0x3C, 0x80];
        byte[] payload = [0x78, 0, 4, .. sps, 0, 4, .. pps];
        var units = new AppleAvcDepayloader().Push(new DecryptedRtpPacket(100, false, 1, 100, 0x1000, 1, payload));
        Assert.Equal([sps, pps], units.Select(unit => unit.Data));
    }

    [Fact]
    public void AMarkerThatOvertakesAnEarlierPacketOfItsFrameWaitsForIt()
    {
        // One tile, single-NAL packets of one timestamp; the marker arrives before the middle one.
        var assembler = new AppleHevcTileAssembler(1);
        DecryptedRtpPacket Packet(ushort sequence, bool marker) =>
            new(96, marker, sequence, 3000, 0x1000, sequence, [0x02, 0x01, 0, (byte)sequence, 0xAA]);

        Assert.Null(assembler.Push(Packet(1, false)));
        Assert.Null(assembler.Push(Packet(3, true)));
        var unit = assembler.Push(Packet(2, false));

        Assert.Equal([1, 2, 3], unit!.Units.Select(nal => (int)nal.Donl));
        Assert.Equal(0, assembler.DroppedIncompleteAccessUnits);
    }

    [Fact]
    public async Task FourTileStreamsDecodeIntoOnePicture()
    {
        var clip = VideoDecoderTests.Clip("TM_TEST_HEVC_CLIP");
        using var mac = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var (media, offer) = await AppleAdaptiveMediaSession.CreateAsync(IPAddress.Loopback,
            ((IPEndPoint)mac.Client.LocalEndPoint!).Port, AppleVideoCodec.Hevc444,
            false, default, null, false, null, null, false, false, null);
        await using var _ = media;
        var pictures = new TaskCompletionSource<DecodedPlanesUpdate>(TaskCreationOptions.RunContinuationsAsynchronously);
        media.PlanesDecoded += update => pictures.TrySetResult(update);
        media.StartFirewallPunch();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var client = (await mac.ReceiveAsync(timeout.Token)).RemoteEndPoint;

        // Each tile is its own SSRC carrying the clip as one access unit: a single-NAL packet per NAL
        // unit with its decoding order number, the marker on the last.
        var nals = VideoDecoderTests.Nals(clip).ToArray();
        for (uint tile = 0; tile < 4; tile++)
        {
            using var sender = new AppleSrtpSender(offer.Keys.VideoReceive, 0x1000 + tile);
            for (var i = 0; i < nals.Length; i++)
            {
                byte[] payload = [nals[i][0], nals[i][1], 0, (byte)i, .. nals[i][2..]];
                await mac.SendAsync(sender.Protect(100, i == nals.Length - 1, 0, payload), client);
            }
        }

        var update = await pictures.Task.WaitAsync(timeout.Token);
        Assert.Equal(4, update.Tiles.Count);
        Assert.All(update.Tiles, tile => Assert.Equal((318, 238, VideoPixelLayout.Planar444), (tile.Width, tile.Height, tile.Layout)));
        Assert.Equal(4, media.Diagnostics.DecodedTiles);
    }
}
