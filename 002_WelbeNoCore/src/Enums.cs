namespace WelbeNo.Core;

/// <summary>Apple security types offered by the server.</summary>
public enum AppleSecurityType : byte
{
    /// <summary>
    /// The members carry explicit byte values; the type is byte-sized and each value is
    /// non-sequential, so renumbering would change every one.
    /// </summary>
    DiffieHellman = 30,
    RsaSrp = 33,
    Kerberos = 35,
    DirectSrp = 36,

    // Names the probe, the router and the program use for the same four types.

    /// <summary>The user name and password login of <see cref="DiffieHellman"/>.</summary>
    Vnc = DiffieHellman,

    /// <summary>The RSA identity envelope that carries the SRP login.</summary>
    Rsa = RsaSrp,

    /// <summary>The user name and password login the program verifies the Mac's RSA key for.</summary>
    AppleAuthUserPass = RsaSrp,

    /// <summary>Single sign-on with a ticket.</summary>
    SsLogin = Kerberos,

    /// <summary>SRP straight after the type choice.</summary>
    Srp = DirectSrp,

    /// <summary>Offered by a Mac that serves the High Performance media stream.</summary>
    AppleHighPerformance = DirectSrp,
}

public enum AppleVideoCodec
{
    Hevc444 = 0,
    Avc420 = 1,
}

/// <summary>
/// Chroma layout of a decoded video picture.
/// </summary>
public enum VideoPixelLayout
{
    /// <summary>Y, U and V planes with no subsampling.</summary>
    Planar444,

    /// <summary>Y, U and V planes with 2x2 chroma subsampling.</summary>
    Planar420,

    /// <summary>Y plus one interleaved UV plane with 2x2 chroma subsampling.</summary>
    Biplanar420,
}


public enum ArdRoute
{
    HighPerformance,

    RfbApple,

    RfbVnc,
}

/// <summary>
/// Values are distinct bits so several actions can be combined in one result.
/// </summary>
[Flags]
internal enum DisplayWatchAction
{
    None = 0,
    Offer = 1,
    DisplayRequest = 2,
    GaveUp = 4,
}

internal enum FfmpegLogSignal
{
    None = 0,
    ReferenceMissing = 1,
    SliceDiscarded = 2,
    HardwareFailed = 3,
    SliceTailShort = 4,
}

internal enum MediaStreamHold
{
    None = 0,
    Hold = 1,
    End = 2,
}

public enum SessionSelectChoice
{
    /// <summary>
    /// The values are explicit and not sequential, so they must be kept as written; Cancel is -1
    /// and there is no member with value 1.
    /// </summary>
    AskToShare = 0,
    SeparateSession = 2,
    Cancel = -1,
}
