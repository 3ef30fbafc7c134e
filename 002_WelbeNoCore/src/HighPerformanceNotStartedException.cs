namespace WelbeNo.Core;

/// <summary>
/// Raised when the Mac never answered High Performance's opening exchange.
/// </summary>
public sealed class HighPerformanceNotStartedException(string message) : TimeoutException(message);

/// <summary>
/// The Mac stopped streaming without closing the link, for example when someone
/// signs in, signs out or switches user on it, or it sleeps.
/// </summary>
public sealed class MacStoppedStreamingException()
    : IOException("The Mac stopped sending the picture — someone may have signed in, signed out or switched user on it, or it went to sleep or lost the network.");

/// <summary>
/// The Mac reported that its High Performance endpoint is already occupied.
/// </summary>
public sealed class HighPerformanceInUseException : IOException
{
    public HighPerformanceInUseException()
        : base("The Mac is already sending High Performance to another viewer.") { }
}

/// <summary>
/// An Intel Mac serves a separate session only on the standard route.
/// </summary>
public sealed class SeparateSessionNeedsStandardRouteException : InvalidOperationException
{
    public SeparateSessionNeedsStandardRouteException()
        : base("An Intel Mac serves a separate session on the standard route, not High Performance.") { }
}

/// <summary>A USERNAME/PASSWORD failure after its standard security verdict.</summary>
public sealed class AppleAuthenticationException(string stage, string message, Exception inner)
    : Exception(message, inner)
{
    public string Stage { get; } = stage;
}
