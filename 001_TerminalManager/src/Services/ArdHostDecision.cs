using WelbeNo.Core;

namespace TerminalManager.Services;

/// <summary>Whether the password may go to a Mac whose RSA key was just shown.</summary>
public enum ArdHostDecision
{
    Proceed,
    Refuse,
}

/// <summary>Decides whether the Mac at <paramref name="host"/>:<paramref name="port"/> with this RSA key is trusted.</summary>
public delegate ArdHostDecision ArdHostVerification(string host, int port, string fingerprint, int keySizeBits);

/// <summary>Asks the user what to do when someone is already using the Mac.</summary>
public delegate Task<SessionSelectChoice> ArdSessionSelectQuestion(SessionSelectPrompt prompt, CancellationToken cancellationToken);
