namespace TerminalManager.Services.Ai;

/// <summary>Whether a proposed command is a proven inspection or must wait for the operator.</summary>
public enum CommandVerdict { ReadOnly, NeedsApproval }

/// <summary>How much a command can change or expose, from none to critical.</summary>
public enum CommandRiskLevel { ReadOnly, Low, Elevated, Critical }

/// <summary>The kinds of action the RDP assistant can send to a remote desktop.</summary>
public enum RdpAiActionKind { Click, TypeText, Hotkey, PowerShell }

/// <summary>How a command run in a terminal ended, as far as the terminal could tell.</summary>
public enum CommandOutcome { Completed, Idle, WaitingForInput, UserInputPending, TimedOut, HandedOver, Disconnected }

/// <summary>Which client implementation a provider is reached through.</summary>
public enum AiProviderKind { Anthropic, OpenAIResponses, Gemini, DeepSeek, OpenRouter, Together, XaiResponses, OpenAICompatible }

/// <summary>The steps of a checked change: snapshot, change, diff, verification and rollback.</summary>
public enum AiChangeStage
{
    Snapshotting, SnapshotFailed, SnapshotSaved, DiffReady, Verifying, VerificationPassed, VerificationFailed,
    RollingBack, RolledBack, RollbackFailed
}
