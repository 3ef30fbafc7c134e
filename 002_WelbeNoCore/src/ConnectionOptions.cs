using System.Net;
using System.Net.Sockets;

namespace WelbeNo.Core;

/// <summary>
/// Options used to connect to an AirPlay Screen Mirroring receiver.
/// </summary>
public sealed record ConnectionOptions
{
    /// <summary>
    /// Parameters are capitalised to match the properties, so the assignments below need "this." to
    /// tell them apart.
    /// </summary>
    public ConnectionOptions(
        string Host,
        int Port,
        string Username,
        string Password,
        TimeSpan ConnectTimeout)
    {
        this.Host = Host;
        this.Port = Port;
        this.Username = Username;
        this.Password = Password;
        this.ConnectTimeout = ConnectTimeout;
        // These defaults are set only by this constructor, so a copy made with a "with" expression
        // keeps whatever the source held.
        Curtain = true;
        HidpiScale = 1;
        RefreshRate = 60;
        Audio = true;
    }

    /// <summary>
    /// Lowest cap the live bitrate control honours, in Mbit/s.
    /// </summary>
    public const double MinBitrateMbps = 1;

    /// <summary>
    /// Highest cap the live bitrate control honours, in Mbit/s.
    /// </summary>
    public const double MaxBitrateMbpsLimit = 100;

    public string Host { get; init; }

    public int Port { get; init; }

    public string Username { get; init; }

    public string Password { get; init; }

    public TimeSpan ConnectTimeout { get; init; }

    /// <summary>
    /// Ask the Mac to obscure its physical display before the stream starts.
    /// Enabled by default.
    /// </summary>
    public bool Curtain { get; init; }

    /// <summary>
    /// Streaming tuning specific to Intel Macs. Off by default.
    /// </summary>
    public bool IntelMac { get; init; }

    /// <summary>
    /// How a failed session-establishment step is presented.
    /// </summary>
    public Func<SessionSelectPrompt, CancellationToken, Task<SessionSelectChoice>>? SessionSelect { get; init; }

    /// <summary>
    /// Requested display width. 0 leaves it to the client.
    /// </summary>
    public int AdvertiseWidth { get; init; }

    /// <summary>
    /// Requested display height, paired with AdvertiseWidth; it is not range-checked by Validate.
    /// </summary>
    public int AdvertiseHeight { get; init; }

    /// <summary>
    /// Logical scale of the advertised mode. Defaults to 1.
    /// </summary>
    public double HidpiScale { get; init; }

    /// <summary>
    /// The display refresh rate in Hz, 30 or 60. Defaults to 60.
    /// </summary>
    public int RefreshRate { get; init; }

    /// <summary>
    /// Requested video bitrate cap in Mbit/s. Null leaves the Mac to its own
    /// congestion decisions.
    /// </summary>
    public double? MaxBitrateMbps { get; init; }

    /// <summary>
    /// Requested video codec.
    /// </summary>
    public AppleVideoCodec VideoCodec { get; init; }

    /// <summary>
    /// Stream system audio alongside video. Enabled by default.
    /// </summary>
    public bool Audio { get; init; }

    /// <summary>
    /// Expected fingerprint of the receiver's certificate, when the
    /// connection is pinned to a known server.
    /// </summary>
    public string? ExpectedServerFingerprint { get; init; }

    /// <summary>
    /// The identity this client uses when it has to pair from scratch.
    /// </summary>
    public AppleClientIdentity? Client { get; init; }

    /// <summary>
    /// Where UDP media is sent and from which port it originates.
    /// </summary>
    public IPEndPoint? MediaEndpoint { get; init; }

    /// <summary>
    /// Declares a local UDP or TCP port to the firewall.
    /// </summary>
    public Func<ProtocolType, int, bool>? DeclareLocalPort { get; init; }

    /// <summary>
    /// Counterpart to <see cref="DeclareLocalPort"/>.
    /// </summary>
    public Action<ProtocolType, int>? ForgetLocalPort { get; init; }

    /// <summary>
    /// Creates a basic auth connection option with the default timeout.
    /// </summary>
    public static ConnectionOptions Create(
        string host,
        int port,
        string username,
        string password)
    {
        // Only the host is trimmed; the username and password keep surrounding whitespace, because
        // it may belong to the credential.
        return new ConnectionOptions(
            host.Trim(),
            port,
            username,
            password,
            TimeSpan.FromSeconds(8));
    }

    /// <summary>
    /// Renders every field except <see cref="Password"/>, which never appears
    /// in any text a consumer might log or paste.
    /// </summary>
    public override string ToString()
    {
        // Written out by hand because the record's generated ToString would include the password;
        // a new property must be added here to show up.
        return
            $"ConnectionOptions {{ Host = {Host}, Port = {Port}, Username = {Username}, Password = <redacted>, " +
            $"ConnectTimeout = {ConnectTimeout}, Curtain = {Curtain}, IntelMac = {IntelMac}, AdvertiseWidth = {AdvertiseWidth}, " +
            $"AdvertiseHeight = {AdvertiseHeight}, HidpiScale = {HidpiScale}, RefreshRate = {RefreshRate}, MaxBitrateMbps = {MaxBitrateMbps}, VideoCodec = {VideoCodec}, Audio = {Audio} }}";
    }

    /// <summary>
    /// Throws on the first invalid field, in declaration order, so only one problem is reported per
    /// call. Codec, scale and advertised size are not checked.
    /// </summary>
    public void Validate()
    {
        // Whitespace-only hosts are rejected here, while the username and password checks below
        // accept whitespace and reject only null or empty.
        if (string.IsNullOrWhiteSpace(Host))
        {
            throw new ArgumentException("Mac address is required.", nameof(Host));
        }

        // Zero is rejected as well as out-of-range values, so a port left at its default fails
        // validation rather than connecting.
        if (Port is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(Port), "Port must be between 1 and 65535.");
        }

        if (string.IsNullOrEmpty(Username))
        {
            throw new ArgumentException("Username is required.", nameof(Username));
        }

        if (string.IsNullOrEmpty(Password))
        {
            throw new ArgumentException("Password is required.", nameof(Password));
        }

        // A zero or negative timeout throws, so every validated options object allows some time to
        // connect.
        if (ConnectTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(ConnectTimeout));
        }

        // Only 30 and 60 pass; any other value, including the unset 0 from an object initializer,
        // throws here.
        if (RefreshRate is not (30 or 60))
        {
            throw new ArgumentOutOfRangeException(nameof(RefreshRate), "The refresh rate must be 30 or 60.");
        }

        // double.TryParse accepts "NaN" and "Infinity", and every comparison
        // with NaN is false, so checking only the bounds would let NaN through.
        if (MaxBitrateMbps is { } cap && (!double.IsFinite(cap) || cap is < MinBitrateMbps or > MaxBitrateMbpsLimit))
        {
            throw new ArgumentOutOfRangeException(
                nameof(MaxBitrateMbps),
                $"The bitrate cap must be {MinBitrateMbps}-{MaxBitrateMbpsLimit} Mbit/s.");
        }
    }

    /// <summary>
    /// Yields only the five constructor values, so positional deconstruction never exposes the
    /// optional settings.
    /// </summary>
    public void Deconstruct(
        out string Host,
        out int Port,
        out string Username,
        out string Password,
        out TimeSpan ConnectTimeout)
    {
        Host = this.Host;
        Port = this.Port;
        Username = this.Username;
        Password = this.Password;
        ConnectTimeout = this.ConnectTimeout;
    }
}
