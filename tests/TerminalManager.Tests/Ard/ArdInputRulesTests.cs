using System.Buffers.Binary;
using TerminalManager.Controls;
using TerminalManager.Services;
using WelbeNo.Core;

namespace TerminalManager.Tests.Ard;

/// <summary>The pointer, resize, advertised-size and clipboard rules the AppleRD tab runs on.</summary>
public class ArdInputRulesTests
{
    [Fact]
    public void PointerButtonsChangeOnlyTheirBit()
    {
        Assert.Equal(((byte)5, true), ArdPointerButtons.Apply(1, NativePointerAction.Down, 4));
        Assert.Equal(((byte)4, true), ArdPointerButtons.Apply(5, NativePointerAction.Up, 1));
        // A lost capture releases everything, and says nothing when nothing was held.
        Assert.Equal(((byte)0, true), ArdPointerButtons.Apply(6, NativePointerAction.CaptureLost, 0));
        Assert.Equal(((byte)0, false), ArdPointerButtons.Apply(0, NativePointerAction.CaptureLost, 0));
        Assert.Equal(((byte)1, true), ArdPointerButtons.Apply(1, NativePointerAction.Down, 256));
        Assert.Equal(((byte)1, false), ArdPointerButtons.Apply(1, NativePointerAction.Move, 0));
    }

    [Fact]
    public void ResizesAreSentOnlyWhenTheSizeChangedAndNotTooOften()
    {
        Assert.Equal(ArdResizeDecision.Skip, ArdResizePolicy.Decide(1920, 1080, 1920, 1080, 10_000, 0));
        Assert.Equal(ArdResizeDecision.Send, ArdResizePolicy.Decide(1920, 1080, 1600, 900, 100, 0));
        Assert.Equal(ArdResizeDecision.Defer, ArdResizePolicy.Decide(1920, 1080, 1600, 900, 2_000, 1_000));
        Assert.Equal(ArdResizeDecision.Send, ArdResizePolicy.Decide(1920, 1080, 1920, 1080, 3_000, 1_000, 2, 1));
    }

    [Fact]
    public void TheAdvertisedSizeIsLogicalEvenAndWithinTheMacsLimits()
    {
        Assert.Equal((1500, 1000, 2.0), ArdAdvertiseSize.ChooseScaled(3000, 2000, 1920, 1080, 2, hiDpi: true));
        // Without HiDPI every pixel is a point; odd sizes round down to even.
        Assert.Equal((1920, 1080, 1.0), ArdAdvertiseSize.ChooseScaled(1921, 1081, 800, 600, 2, hiDpi: false));
        // An unmeasured surface falls back, and a tiny one is raised to the minimum.
        Assert.Equal((1280, 720), ArdAdvertiseSize.Choose(double.NaN, 0, 1280, 720));
        Assert.Equal((800, 600), ArdAdvertiseSize.Choose(300, 200, 1280, 720));
    }

    [Fact]
    public void TheMacsClipboardIsWrittenOnlyForAFocusedTabAndNotAsAnEcho()
    {
        Assert.False(ArdRemoteClipboard.MayWriteLocalClipboard(false, true, true, true));
        Assert.True(ArdRemoteClipboard.MayWriteLocalClipboard(true, false, true, true));
        Assert.False(ArdRemoteClipboard.MayWriteLocalClipboard(true, false, true, false));
        Assert.True(ArdRemoteClipboard.MayWriteLocalClipboard(true, false, false, false, ArdRemoteClipboard.InputGraceMs));
        Assert.True(ArdRemoteClipboard.IsEchoOfOwnPush(AppleClipboardCodec.ToMacText("a\r\nb"), "a\r\nb"));
        Assert.False(ArdRemoteClipboard.IsEchoOfOwnPush("other", "a"));
        Assert.Equal(ArdRemoteClipboard.MaxAcceptedChars, ArdRemoteClipboard.Cap(new string('x', 300_000)).Length);
    }

    [Fact]
    public void TextSentToTheMacIsAWholeZlibStream()
    {
        var body = AppleClipboardCodec.BuildSendText("a\r\nb");
        var inner = AppleClipboardCodec.Decompress(body.AsSpan(16));
        Assert.Equal(AppleClipboardCodec.TryParseSendHeader(body)!.Value.UncompressedSize, inner.Length);
        Assert.Equal("a\nb", AppleClipboardCodec.TryExtractText(AppleClipboardCodec.ParseItems(inner)));
        // The stream is closed: it ends with the Adler-32 of what it carries.
        uint a = 1, b = 0;
        foreach (var value in inner) { a = (a + value) % 65521; b = (b + a) % 65521; }
        Assert.Equal(b << 16 | a, BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(body.Length - 4)));
    }
}
