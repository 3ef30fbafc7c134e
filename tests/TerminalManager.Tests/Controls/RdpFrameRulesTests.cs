using TerminalManager.Controls;
using TerminalManager.Services;

namespace TerminalManager.Tests.Controls;

public class RdpFrameRulesTests
{
    private static RdpScale.Size S(int w, int h, int scale = 100) => new(w, h, scale);

    [Fact]
    public void AFrameAtAnotherSizeThanWantedIsCorrectedOncePerLeg()
    {
        // The pane opens wanting 1600x900; the desktop's first frame comes at 1280x800.
        var legs = new RdpLegWatch();
        var sync = new RdpSizeSync(multimon: false);
        sync.Opened(S(1600, 900));
        var tick = legs.Frame(1280, 800);
        Assert.Equal(RdpLegTick.Leg, tick);
        Assert.Equal(S(1600, 900), sync.Tick(tick, 1280, 800, S(1600, 900)));

        // The same size again changes nothing; the answer at another size is counted, not corrected.
        Assert.Equal(RdpLegTick.Same, legs.Frame(1280, 800));
        Assert.Equal(RdpLegTick.Resized, legs.Frame(1600, 896));
        Assert.Null(sync.Tick(RdpLegTick.Resized, 1600, 896, S(1600, 900)));
        Assert.False(sync.AwaitingAnswer);
        Assert.Equal(((1600, 900), (1600, 896)), sync.Gives);

        // A reconnect starts a new leg; a frame at the size the desktop gives is taken as held.
        legs.Connecting();
        Assert.Equal(RdpLegTick.Leg, legs.Frame(1600, 896));
        Assert.Null(sync.Tick(RdpLegTick.Leg, 1600, 896, S(1600, 900)));
        Assert.Equal(2, legs.Legs);
    }

    [Fact]
    public void CanvasAsksOnlyForANewSizeAndSpanLeavesFramesAlone()
    {
        var sync = new RdpSizeSync(multimon: true);
        Assert.Null(sync.Canvas(S(800, 600)));          // not opened yet
        sync.Opened(null);
        Assert.Null(sync.Tick(RdpLegTick.Leg, 1024, 768, S(800, 600)));
        Assert.Equal(S(800, 600), sync.Canvas(S(800, 600)));
        Assert.Null(sync.Canvas(S(800, 600)));

        // Leaving the span settles the last frame against the next wanted size.
        Assert.True(sync.SingleMonitor());
        Assert.False(sync.SingleMonitor());
        Assert.Equal(S(900, 700), sync.Canvas(S(900, 700)));
    }

    [Fact]
    public void PictureShowsWhenPixelsDifferOrAfterTheLongestWait()
    {
        var gate = new RdpPictureGate();
        gate.Begin();
        Assert.Equal(RdpPictureReference.EngineFill, gate.Reference);
        Assert.Equal(new RdpPictureStep(false, false), gate.Tick(1000, 0, newPixels: true, () => true));
        Assert.Equal(new RdpPictureStep(true, false), gate.Tick(1100, 0, newPixels: true, () => false));
        Assert.True(gate.PictureShown);

        // A stall hides it and takes a snapshot; nothing new shows it again only after the wait.
        Assert.Equal(new RdpPictureStep(true, true), gate.Tick(2000, RdpPictureGate.StallMs, false, () => true));
        Assert.Equal(RdpPictureReference.Snapshot, gate.Reference);
        Assert.Equal(new RdpPictureStep(false, false), gate.Reconnecting(2500));
        Assert.Equal(new RdpPictureStep(false, false), gate.Tick(7400, 0, true, () => true));
        Assert.Equal(new RdpPictureStep(true, false), gate.Tick(7500, 0, false, () => true));
    }

    [Fact]
    public void EngineFillIsRecognisedOnlyOverTheVisiblePixels()
    {
        // Two rows of two pixels with a padded stride: the padding is not part of the picture.
        var frame = new byte[2 * 12];
        Array.Fill(frame, (byte)0xFF);
        frame[8] = 0; frame[20] = 0;
        Assert.True(RdpFramePixels.IsUniform(frame, 2, 2, 12, RdpPictureGate.EngineFillPixel));
        frame[4] = 0;
        Assert.False(RdpFramePixels.IsUniform(frame, 2, 2, 12, RdpPictureGate.EngineFillPixel));
    }

    [Fact]
    public void ScaleFollowsHiDpiAndTheProtocolLimits()
    {
        // HiDPI on: every device pixel at the screen's scale; off: the logical size at 100 %.
        Assert.Equal(S(2400, 1350, 150), RdpScale.FromPhysical(2400, 1350, 1.5, hiDpi: true));
        Assert.Equal(S(1600, 900, 100), RdpScale.FromPhysical(2400, 1350, 1.5, hiDpi: false));
        Assert.Equal(S(1500, 1001, 125), RdpScale.Target(1201, 801, 1.25, hiDpi: true));
        // Widths go out even and within 200..8192; a zero DPI counts as 1.
        Assert.Equal(S(200, 200, 100), RdpScale.FromPhysical(50, 10, 0, hiDpi: false));
        Assert.Equal(S(8192, 8192, 100), RdpScale.FromPhysical(10000, 9000, 1, hiDpi: true));
        Assert.Equal((1280, 800), RdpScale.Logical(1920, 1200, 150));
        Assert.Equal((2880, 1620), RdpScale.Monitor(1920, 1080, 1.5, 1.5));
    }
    [Fact]
    public void RemotePointerBecomesACursorFileScaledWithThePicture()
    {
        // A 2x1 pointer (red, blue) with its hot spot on the second pixel, shown at twice the size.
        byte[] bgra = [0, 0, 255, 255, 255, 0, 0, 255];
        var file = RdpCursorImage.CursorFile(bgra, 2, 1, 1, 0, 2.0)!;
        Assert.Equal(2, BitConverter.ToUInt16(file, 2));           // a cursor, not an icon
        Assert.Equal(4, file[6]);                                   // 4 wide
        Assert.Equal(2, file[7]);                                   // 2 high
        Assert.Equal(2, BitConverter.ToUInt16(file, 10));          // hot spot x scaled
        Assert.Equal(4, BitConverter.ToInt32(file, 22 + 4));       // DIB width
        Assert.Equal(4, BitConverter.ToInt32(file, 22 + 8));       // colour and mask rows together
        int pixels = 22 + 40;
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, file[pixels..(pixels + 4)]);              // bottom row starts red
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, file[(pixels + 12)..(pixels + 16)]);      // and ends blue
        Assert.Equal(22 + 40 + 4 * 2 * 4 + 4 * 2, file.Length);    // a 4-byte mask row per cursor row
        Assert.Null(RdpCursorImage.CursorFile(bgra, 3, 1, 0, 0, 1));
    }
}
