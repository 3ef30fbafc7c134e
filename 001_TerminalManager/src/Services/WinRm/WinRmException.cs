using System;

namespace TerminalManager.Services.WinRm;

/// <summary>A WinRM exchange failed; the message is meant for the user.</summary>
public class WinRmException : Exception
{
  public WinRmException(string message) : base(message) { }
}

/// <summary>The server refused the credentials.</summary>
public sealed class WinRmAuthenticationException : WinRmException
{
  public WinRmAuthenticationException(string message) : base(message) { }
}

/// <summary>The server held a request for its whole operation timeout and answered with the
/// TimedOut fault: nothing happened, which is not an error for a Receive.</summary>
public sealed class WinRmTimedOutException : WinRmException
{
  public WinRmTimedOutException(string? reason) : base(reason ?? "The operation timed out.") { }
}
