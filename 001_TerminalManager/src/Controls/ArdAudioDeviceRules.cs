namespace TerminalManager.Controls;

using NAudio.CoreAudioApi;

/// <summary>
/// Pure policy for Bursuand's output-device lifecycle, kept outside WPF and
/// WASAPI.
/// </summary>
internal static class ArdAudioDeviceRules
{
    /// <summary>
    /// Only the console render endpoint is followed, so default-device changes for capture or for
    /// other roles are ignored.
    /// </summary>
    public static bool FollowsDefaultChange(DataFlow flow, Role role) =>
        flow == DataFlow.Render && role == Role.Console;
}
