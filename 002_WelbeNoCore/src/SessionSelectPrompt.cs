namespace WelbeNo.Core;

/// <summary>
/// The Mac's question when someone is signed in at its console: who that is, and a bit per
/// <see cref="SessionSelectChoice"/> it will take (bit n for the choice of value n).
/// </summary>
public sealed record SessionSelectPrompt(string ConsoleUser, uint Flags)
{
    public bool Allows(SessionSelectChoice choice)
        => choice >= 0 && (int)choice < 32 && (Flags & (1u << (int)choice)) != 0;
}

/// <summary>The Mac turned the session-select answer down, or nobody at it answered in time.</summary>
public sealed class SessionSelectRefusedException(string message, bool nobodyAnswered) : Exception(message)
{
    public bool NobodyAnswered { get; } = nobodyAnswered;
}
