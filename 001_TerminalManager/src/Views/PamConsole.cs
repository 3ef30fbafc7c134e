/*
 * Opens the gateway console URL in the system's default handler, accepting only absolute HTTPS
 * URIs and logging launch failures by exception type name instead of throwing.
 */
using System.Diagnostics;
using TerminalManager.Services;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Views;

internal static class PamConsole
{
    public static void Open(PamGatewayAddress address) => Open(address.BaseUri);

    public static void Open(Uri console)
    {
        if (!console.IsAbsoluteUri || console.Scheme != Uri.UriSchemeHttps)
        {
            return;
        }

        try
        {
            Launch(console.AbsoluteUri);
        }
        catch (Exception ex)
        {
            AppLog.Write("pam", $"open console: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Settable launcher; by default the OS shell opens the URL, which needs UseShellExecute.
    /// </summary>
    internal static Action<string> Launch { get; set; } = url => Process.Start(
        new ProcessStartInfo(url) { UseShellExecute = true });
}
