using Renci.SshNet;
using TerminalManager.Localization;
using TerminalManager.Models;

namespace TerminalManager.Services;

/// <summary>Starts a session's port forwards and says in the terminal what came of them.</summary>
public static class SshForwardStarter
{
    /// <summary>
    /// Starts each complete forward on <paramref name="client"/>. Returns the notice for the
    /// terminal ("" when there are no forwards); a forward that fails later is reported through
    /// <paramref name="lateLine"/> unless the session is already <paramref name="disposed"/>.
    /// <paramref name="plainText"/> cleans text that came from the user or the server.
    /// </summary>
    public static string Start(SshClient client, IReadOnlyList<PortForward> forwards,
        Func<string?, string> plainText, Func<bool> disposed, Action<string> lateLine)
    {
        if (forwards is null || forwards.Count == 0) return "";
        var notice = new System.Text.StringBuilder();
        var started = new List<string>();
        foreach (var forward in forwards)
        {
            if (forward is null || !forward.IsComplete) continue;
            string name = plainText(forward.ToString());
            try
            {
                ForwardedPort port = forward.IsDynamic
                    ? new ForwardedPortDynamic("127.0.0.1", (uint)forward.ListenPort)
                    : forward.IsRemote
                        ? new ForwardedPortRemote("127.0.0.1", (uint)forward.ListenPort, forward.DeliveryHost, (uint)forward.TargetPort)
                        : new ForwardedPortLocal("127.0.0.1", (uint)forward.ListenPort, forward.DeliveryHost, (uint)forward.TargetPort);
                port.Exception += (_, e) =>
                {
                    if (disposed()) return;
                    lateLine(Line(LocalizationService.T("Port forward {0} failed: {1}", name, plainText(e.Exception.Message)), "31"));
                };
                client.AddForwardedPort(port);
                port.Start();
                started.Add(name);
            }
            catch (Exception ex)
            {
                notice.Append(Line(LocalizationService.T("Port forward {0} could not start: {1}", name, plainText(ex.Message)), "31"));
            }
        }
        if (started.Count > 0)
            notice.Insert(0, Line(LocalizationService.T("Port forwards: {0}", string.Join(", ", started)), "2"));
        return notice.ToString();
    }

    private static string Line(string text, string color) => $"\x1b[{color}m[{text}]\x1b[0m\r\n";
}
