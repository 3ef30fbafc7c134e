using System.Runtime.InteropServices;
using TerminalManager.Services;

namespace TerminalManager.Tests.Sessions;

/// <summary>
/// The VNC viewer's session against the Xtigervnc tests/services/vnc.sh starts; the X tools
/// change its desktop and read what input reached it. No password is given: the server offers
/// None first, since asking about a password needs WPF.
/// </summary>
public class VncSessionTests
{
    private static string X(string tool, params string[] args)
        => TestServers.Run("env", ["DISPLAY=" + TestServers.Env("TM_TEST_VNC_DISPLAY"), tool, .. args]);

    /// <summary>The pixel at (x, y) as VncControl copies the frame: B, G, R.</summary>
    private static (byte B, byte G, byte R) Pixel(VncSession session, int x, int y)
    {
        var (w, h) = session.FrameSize;
        var buffer = Marshal.AllocHGlobal(w * h * 4);
        try
        {
            if (!session.CopyFrameTo(buffer, w * h * 4, out int fw, out _)) return default;
            int at = (y * fw + x) * 4;
            return (Marshal.ReadByte(buffer, at), Marshal.ReadByte(buffer, at + 1), Marshal.ReadByte(buffer, at + 2));
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    [Fact]
    public async Task FramesArriveAndThePointerAndAKeyReachTheXServer()
    {
        using var session = new VncSession("");
        int frames = 0;
        session.FrameArrived += () => Interlocked.Increment(ref frames);
        await session.ConnectAsync("127.0.0.1", TestServers.Port("TM_TEST_VNC_PORT"), viewOnly: false, TimeSpan.FromSeconds(10));
        TestServers.WaitFor(() => Volatile.Read(ref frames) > 0, "the first frame");
        Assert.Equal((640, 480), session.FrameSize);

        X("xsetroot", "-solid", "#2080c0");
        TestServers.WaitFor(() => Pixel(session, 600, 400) == (0xc0, 0x80, 0x20), "the new desktop colour");

        session.SendPointer(123, 45, 0);
        TestServers.WaitFor(() => X("xdotool", "getmouselocation").StartsWith("x:123 y:45 "), "the pointer move");

        session.SendKey(0x61, down: true); // the keysym of 'a'
        TestServers.WaitFor(() => X("xinput", "query-state", "TigerVNC keyboard").Contains("=down"), "the key press");
        session.SendKey(0x61, down: false);
        TestServers.WaitFor(() => !X("xinput", "query-state", "TigerVNC keyboard").Contains("=down"), "the key release");
    }
}
