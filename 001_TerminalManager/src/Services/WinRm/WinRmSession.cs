using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TerminalManager.Services.WinRm;

/// <summary>
/// A classic WinRS shell (cmd.exe) over WinRM: one shell, one long-running command, its output
/// read by a Receive loop and the operator's lines sent to its stdin.
/// </summary>
public sealed class WinRmSession : IWinRmTerminalSession
{
  private readonly CancellationTokenSource _life = new();
  private WinRmProtocol? _protocol;
  private string? _commandId;
  private volatile bool _connected;
  private int _ended;

  public event Action<string>? DataReceived;
  public event Action<bool>? Disconnected;
  public event Action<int>? CommandFinished;

  public bool IsConnected => _connected;

  /// <summary>cmd reads whole lines; nothing waits mid-command on its own.</summary>
  public bool AwaitingContinuation => false;

  public async Task ConnectAsync(WinRmConnectOptions options, CancellationToken token = default)
  {
    var protocol = new WinRmProtocol(options.Host, options.Port, options.UseTls, options.Username, options.Password,
      options.OperationTimeoutSeconds, options.MaxEnvelopeSizeKb * 1024, options.CertificateValidation, options.Codepage);
    _protocol = protocol;
    try
    {
      await protocol.AuthenticateAsync(token).ConfigureAwait(false);
      await protocol.CreateShellAsync(options.NoProfile, options.Codepage, options.WorkingDirectory, null, token).ConfigureAwait(false);
      _commandId = await protocol.RunCommandAsync("cmd", Array.Empty<string>(), consoleModeStdin: true, skipCmdShell: true, token).ConfigureAwait(false);
    }
    catch
    {
      protocol.Dispose();
      _protocol = null;
      throw;
    }
    _connected = true;
    _ = Task.Run(ReceiveLoopAsync);
  }

  private async Task ReceiveLoopAsync()
  {
    bool lost = false;
    try
    {
      while (!_life.IsCancellationRequested)
      {
        var result = await _protocol!.ReceiveAsync(_commandId!, _life.Token).ConfigureAwait(false);
        foreach (var (isError, text) in result.Chunks ?? Array.Empty<(bool, string)>())
          DataReceived?.Invoke(isError ? "\u001b[91m" + Display(text) + "\u001b[0m" : Display(text));
        if (result.Done)
        {
          CommandFinished?.Invoke(result.ExitCode);
          break;
        }
      }
    }
    catch (Exception) when (!_life.IsCancellationRequested)
    {
      lost = true;
    }
    catch (Exception)
    {
      return;
    }
    End(lost);
  }

  /// <summary>Output in the terminal's convention: every line break a CR LF.</summary>
  private static string Display(string text)
    => text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\n", "\r\n", StringComparison.Ordinal);

  private void End(bool lost)
  {
    if (Interlocked.Exchange(ref _ended, 1) != 0) return;
    _connected = false;
    Disconnected?.Invoke(lost);
  }

  public void SendInput(string text)
  {
    if (!_connected || string.IsNullOrEmpty(text)) return;
    if (text.Contains('\u0003'))
    {
      SendCtrlC();
      text = text.Replace("\u0003", "", StringComparison.Ordinal);
      if (text.Length == 0) return;
    }
    // cmd reads CR LF-terminated lines from its stdin.
    string line = text.Replace("\r\n", "\r", StringComparison.Ordinal).Replace("\r", "\r\n", StringComparison.Ordinal);
    Fire(() => _protocol!.SendInputAsync(_commandId!, _protocol.StreamEncoding.GetBytes(line), token: _life.Token));
  }

  /// <summary>Abandoning typed-ahead input of cmd is an interrupt.</summary>
  public void CancelInput(bool discardedLocalInput = false) => SendCtrlC();

  public void SendCtrlC()
  {
    if (!_connected) return;
    Fire(() => _protocol!.SignalAsync(_commandId!, token: _life.Token));
  }

  /// <summary>WinRS has no window size; the call is dropped.</summary>
  public void Resize(uint columns, uint rows)
  {
  }

  // Input travels without holding up the caller; a failure shows up in the Receive loop.
  private void Fire(Func<Task> send)
    => _ = Task.Run(async () =>
    {
      try { await send().ConfigureAwait(false); }
      catch (Exception) { }
    });

  public void Dispose()
  {
    bool wasConnected = _connected;
    _connected = false;
    Interlocked.Exchange(ref _ended, 1);
    _life.Cancel();
    var protocol = _protocol;
    if (protocol == null) return;
    _ = Task.Run(async () =>
    {
      try
      {
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        if (wasConnected && _commandId != null) await protocol.SignalAsync(_commandId, terminate: true, limit.Token).ConfigureAwait(false);
        await protocol.DeleteShellAsync(limit.Token).ConfigureAwait(false);
      }
      catch (Exception) { }
      protocol.Dispose();
    });
  }
}
