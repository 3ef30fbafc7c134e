namespace TerminalManager.Services.WinRm.Psrp;

/// <summary>
/// MS-PSRP message type — the 32-bit type field of every PSRP message.
/// </summary>
public enum PsrpMessageType : uint
{
    // Runspace pool setup state machine (PSRP §3).
    SessionCapability = 0x00010002u,
    /// <summary>
    /// These values are fixed by the wire protocol; renumbering any of them breaks decoding of
    /// received messages.
    /// </summary>
    InitRunspacePool = 0x00010004u,
    PublicKey = 0x00010005u,
    EncryptedSessionKey = 0x00010006u,
    PublicKeyRequest = 0x00010007u,
    /// <summary>
    /// The underscore is only a digit separator, so this is 0x00021002, one of the consecutive
    /// runspace-pool codes.
    /// </summary>
    SetMaxRunspaces = 0x00021_002u,
    SetMinRunspaces = 0x00021_003u,
    RunspaceAvailability = 0x00021_004u,
    RunspacePoolState = 0x00021_005u,
    CreatePipeline = 0x00021_006u,
    ApplicationPrivateData = 0x00021_009u,

    // Runspace-pool host calls (remote asks us).
    RunspacePoolHostCall = 0x00021100u,
    /// <summary>
    /// A response shares the call's code with the low bit set: 0x00021100 becomes 0x00021101.
    /// </summary>
    RunspacePoolHostResponse = 0x00021101u,

    // Pipeline / data.
    PipelineInput = 0x00041002u,
    EndOfPipelineInput = 0x00041003u,
    PipelineOutput = 0x00041004u,
    ErrorRecord = 0x00041005u,
    PipelineState = 0x00041006u,
    DebugRecord = 0x00041007u,
    VerboseRecord = 0x00041008u,
    WarningRecord = 0x00041009u,
    ProgressRecord = 0x00041010u,
    InformationRecord = 0x00041011u,

    // Pipeline host calls (remote runspace asks us).
    PipelineHostCall = 0x00041100u,
    /// <summary>
    /// Same pairing as the pool host calls: 0x00041100 becomes 0x00041101.
    /// </summary>
    PipelineHostResponse = 0x00041101u,
}
