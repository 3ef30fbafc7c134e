using System;
using TerminalManager.Services.Ai;

namespace TerminalManager.Services.WinRm;

/// <summary>
/// The assistant's view of a WinRM terminal tab: it reads the session's output and types through
/// the session. A line the assistant types is shown in the terminal through
/// <see cref="EchoRequested"/>, since neither cmd over WinRS nor PowerShell remoting echoes it.
/// </summary>
public sealed class WinRmCommandTerminal : ICommandTerminal
{
  private readonly IWinRmTerminalSession _session;

  public WinRmCommandTerminal(IWinRmTerminalSession session, string shell)
  {
    _session = session;
    Shell = shell;
    _session.DataReceived += text =>
    {
      LastOutputUtc = DateTime.UtcNow;
      OutputReceived?.Invoke(text);
    };
    _session.CommandFinished += code => CommandFinished?.Invoke(code);
  }

  public string Shell { get; }

  /// <summary>The tab's line editor, told about lines typed from here so their echo is not shown twice.</summary>
  public WinRmLineEditor? Editor { get; init; }

  /// <summary>A line typed by the assistant, to be shown in the terminal (see <see cref="ClaimEcho"/>).</summary>
  public event Action<string>? EchoRequested;

  public event Action<string>? OutputReceived;

  public event Action<int?>? CommandFinished;

  public bool IsConnected => _session.IsConnected;

  /// <summary>The shells here mark no command boundaries in their output.</summary>
  public bool MarksSupported => false;

  public DateTime LastOutputUtc { get; private set; } = DateTime.UtcNow;

  /// <summary>Types <paramref name="text"/> for the assistant and asks for it to be shown.</summary>
  public void SendInput(string text)
  {
    if (string.IsNullOrEmpty(text) || !_session.IsConnected) return;
    // Noted before it is sent, so an echo of it that comes back at once is already expected.
    Editor?.NoteSent(text.TrimEnd('\r', '\n'));
    EchoRequested?.Invoke(text);
    _session.SendInput(text);
  }

  /// <summary>Text the user typed, sent as it is.</summary>
  public void SendUserInput(string text) => _session.SendInput(text);

  /// <summary>
  /// What the terminal shows for a line typed from here: the line with each Enter as a line
  /// break. The session's own echo of it, if any, is taken out of the output by the editor.
  /// </summary>
  public string ClaimEcho(string line)
  {
    return line.Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\r", "\n", StringComparison.Ordinal)
      .Replace("\n", "\r\n", StringComparison.Ordinal);
  }

  /// <summary>Output on its way to the terminal: stamped as the latest output and returned to show.</summary>
  public string Feed(string text)
  {
    LastOutputUtc = DateTime.UtcNow;
    return text;
  }
}
