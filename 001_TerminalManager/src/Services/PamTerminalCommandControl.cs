using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Services;

/// <summary>
/// The gateway's command control on a terminal, the decisions
/// around it out of the form and the factory so they are testable: what a
/// connection to an account that demands it gives up, and what words carry the
/// fact on the tab where the operator reads it.
/// </summary>
public static class PamTerminalCommandControl
{
    /// <summary>
    /// The chip's text on a terminal under command control.
    /// </summary>
    public const string ChipKey = "Command control is on";

    /// <summary>The sentence on mouseover.</summary>
    public const string TooltipKey = "Command control is on: the gateway checks the commands typed on this server, and tmux is off for this connection. This app types nothing into the shell here, so Files does not follow the shell's folder and the AI assistant has no command marks.";

    /// <summary>
    /// An ssh connection's options with command control applied:
    /// on a command-controlled account tmux stays out of the shell
    /// and command control is marked on; otherwise it is marked off.
    /// </summary>
    /// <param name="options">What the endpoint and its group would choose on their own.</param>
    /// <param name="account">The login under which the connection runs.</param>
    public static SshConnectOptions Apply(SshConnectOptions options, PamCatalogAccount account)
    {
        // When command control does not apply, the flag is set to false outright, so a value
        // carried in from the options cannot leave it on.
        if (!PamCatalogMapper.CommandControlApplies(account))
        {
            return options with { CommandControl = false };
        }
        // tmux and its session are both dropped because this app types nothing into a controlled
        // shell; the endpoint's or group's choice is overridden.
        return options with { Tmux = false, TmuxSession = null, CommandControl = true };
    }

    /// <summary>
    /// The indication's three texts for an account whose command control the
    /// gateway stated; <c>false</c> and empty texts otherwise.
    /// </summary>
    public static (bool On, string Chip, string Tooltip) Indication(PamCatalogAccount account) =>
        PamCatalogMapper.CommandControlStated(account)
            ? (true, LocalizationService.T(ChipKey), LocalizationService.T(TooltipKey))
            : (false, "", "");
}
