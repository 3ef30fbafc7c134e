using TerminalManager.Models;

namespace TerminalManager.Services;

/// <summary>
/// The switch that keeps the PAM Gateway out of normal mode until the feature is finished and enabled for everyone.
/// <list type="bullet">
/// <item><description>
/// <see cref="Enabled" /> is whether the <i>user</i> can reach the feature in this build.
/// </description></item>
/// <item><description>
/// <see cref="MustLeave" /> is the <i>engine</i>: if a settings file already carries the PAM profile while the feature
/// is disabled, the application reverts to the normal portable behaviour.
/// </description></item>
/// </list>
/// </summary>
static class PamFeature
{
    /// <summary>Whether the gateway is reachable from the interface of this build.</summary>
    public static bool Enabled => true;

    /// <summary>
    /// Whether a profile that is already on gateway must leave it because the feature is disabled.
    ///
    /// This is decided by the stored mode, not by the stored address.
    /// </summary>
    public static bool MustLeave(AppSettings settings) => !Enabled && settings.IsPamGatewayMode;
}
