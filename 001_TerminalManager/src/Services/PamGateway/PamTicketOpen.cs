
namespace TerminalManager.Services.PamGateway;

/// <summary>
/// The connection parameters a gateway ticket has been turned into. <see cref="PamTicketOpen"/> only
/// carries this data; opening the session is left to the caller.
/// </summary>
/// <param name="Options">How to open the session.</param>
/// <param name="Policy">The file-transfer policy that applies to the session.</param>
/// <param name="Notice">A one-off warning to show the user at connect, or null when there is none.</param>
public sealed record PamTicketOpen(SshConnectOptions Options, PamFilePolicy Policy, string Notice);
