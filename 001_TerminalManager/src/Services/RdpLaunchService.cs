using System.Diagnostics;
using System.IO;
using TerminalManager.Models;

namespace TerminalManager.Services;

/// <summary>Opens a connection in the Windows Remote Desktop client (mstsc) instead of a tab.</summary>
public static class RdpLaunchService
{
    private const int DefaultRdpPort = 3389;

    /// <summary>
    /// Writes a connection file for <paramref name="client"/> and starts mstsc with it. Only the
    /// user name is handed on (<paramref name="credentialHint"/>); mstsc asks for the password
    /// itself. The file is removed once mstsc exits. Throws when mstsc cannot be started.
    /// </summary>
    public static void ConnectWithMstsc(Client client, string? credentialHint = null)
    {
        string address = client.Port > 0 && client.Port != DefaultRdpPort
            ? $"{client.Host}:{client.Port}"
            : client.Host;
        var lines = new List<string>
        {
            "full address:s:" + address,
            "prompt for credentials:i:1",
        };
        if (!string.IsNullOrWhiteSpace(credentialHint))
            lines.Add("username:s:" + credentialHint.Trim());

        string path = Path.Combine(Path.GetTempPath(), "tm-" + Guid.NewGuid().ToString("N") + ".rdp");
        File.WriteAllLines(path, lines);
        try
        {
            var process = Process.Start(new ProcessStartInfo("mstsc.exe", "\"" + path + "\"") { UseShellExecute = false })
                          ?? throw new InvalidOperationException("mstsc did not start.");
            process.EnableRaisingEvents = true;
            process.Exited += (_, _) => TryDelete(path);
        }
        catch
        {
            TryDelete(path);
            throw;
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
