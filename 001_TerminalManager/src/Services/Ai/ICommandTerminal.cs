namespace TerminalManager.Services.Ai;

/// <summary>
/// A shell the AI may read and type into; the default members let an implementation skip automation
/// tracking, always granting the claim and reporting no draft.
/// </summary>
public interface ICommandTerminal
{
    bool IsConnected { get; }
    void SendInput(string text);
    event Action<string>? OutputReceived;
    event Action<int?>? CommandFinished;
    bool MarksSupported { get; }
    DateTime LastOutputUtc { get; }

    /// <summary>
    /// Atomically checks that the shell is idle and reserves it for automation,
    /// so nothing the user types in between can reach the automation's command.
    /// A caller that succeeds must end <see cref="EndAutomation"/> with true only
    /// once its command has really stopped running, or report false when cancel
    /// could not stop it.
    /// </summary>
    bool TryBeginAutomation() => true;
    /// <summary>
    /// Passing false means the automation's command may still be running, and a tracking
    /// implementation then refuses further claims until that is cleared.
    /// </summary>
    void EndAutomation(bool remoteStopped = true) { }
    /// <summary>
    /// Whether the user has typed anything at the shell that has not been pressed
    /// through to it yet. A stop must not erase that draft.
    /// </summary>
    bool UserHasUnsentInput => false;
    /// <summary>
    /// Whether the command typed after login is still running and has not settled yet.
    /// </summary>
    bool CommandAfterLoginRunning => false;
    /// <summary>
    /// The user is taking over the shell: from now on this terminal is running something the
    /// user started, which stays the user's until it settles. Automation that reaches the
    /// shell afterwards must wait, not type.
    /// </summary>
    void HandOverToUser() { }
    /// <summary>
    /// Sends text the user typed, so an implementation that tracks what the user has done
    /// at the shell can account for it.
    /// </summary>
    void SendUserInput(string text) => SendInput(text);
}
