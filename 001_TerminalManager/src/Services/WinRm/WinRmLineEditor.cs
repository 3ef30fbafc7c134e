using System;
using System.Collections.Generic;
using System.Text;

namespace TerminalManager.Services.WinRm;

/// <summary>
/// Local line editing for a WinRM shell that has none of its own (cmd over WinRS): typed
/// characters are echoed here and sent as a whole line on Enter, Backspace edits the line, Ctrl+C
/// interrupts. Where the server echoes a sent line back, that echo is taken out of the output so
/// the line does not show twice. With local editing off, keystrokes pass straight through.
/// </summary>
public sealed class WinRmLineEditor
{
  private readonly object _gate = new();
  private readonly StringBuilder _line = new();
  private readonly bool _localEditing;
  private readonly Queue<string> _echoes = new();
  private string _pending = "";
  private bool _secret;
  private bool _answer;
  private string _lastLine = "";

  /// <summary>What one keystroke (or pasted run) does: what to show, whether it interrupts,
  /// whether typed input was thrown away by it, and the lines to send.</summary>
  public sealed record KeyResult(string Echo, bool Interrupt, bool Discarded, IReadOnlyList<string> Sends);

  public WinRmLineEditor(string shell, bool localEditing)
  {
    Shell = shell;
    _localEditing = localEditing;
  }

  public string Shell { get; }

  /// <summary>The text of the last line the server printed without ending it, such as its prompt.</summary>
  public string LastLine { get { lock (_gate) return _lastLine; } }

  public KeyResult OnInput(string data)
  {
    lock (_gate)
    {
      bool editing = _localEditing || _answer || _secret;
      if (!editing)
        return new KeyResult("", data.Contains('\u0003'), false, data.Length > 0 ? new[] { data } : Array.Empty<string>());

      var echo = new StringBuilder();
      var sends = new List<string>();
      bool interrupt = false, discarded = false;
      for (int i = 0; i < data.Length; i++)
      {
        char ch = data[i];
        if (ch == '\u0003')
        {
          interrupt = true;
          discarded |= _line.Length > 0;
          _line.Clear();
          echo.Append("^C\r\n");
        }
        else if (ch is '\r' or '\n')
        {
          // CR LF from a paste is one Enter.
          if (ch == '\n' && i > 0 && data[i - 1] == '\r') continue;
          string line = _line.ToString();
          _line.Clear();
          echo.Append("\r\n");
          sends.Add(line + "\r");
          if (!_secret && line.Length > 0) _echoes.Enqueue(line);
        }
        else if (ch is '\b' or '\u007f')
        {
          if (_line.Length == 0) continue;
          _line.Length--;
          if (!_secret) echo.Append("\b \b");
        }
        else if (ch == '\u001b')
        {
          // Cursor and function keys have nothing to move in a one-line buffer: the sequence is dropped.
          i = SkipEscape(data, i);
        }
        else if (!char.IsControl(ch))
        {
          _line.Append(ch);
          if (!_secret) echo.Append(ch);
        }
      }
      return new KeyResult(echo.ToString(), interrupt, discarded, sends);
    }
  }

  private static int SkipEscape(string data, int at)
  {
    int i = at + 1;
    if (i < data.Length && data[i] is '[' or 'O')
    {
      i++;
      while (i < data.Length && !(data[i] >= '@' && data[i] <= '~')) i++;
    }
    return i;
  }

  /// <summary>The output with the server's echo of a line sent from here taken out.</summary>
  public string FilterEcho(string text)
  {
    lock (_gate)
    {
      if (_echoes.Count == 0 && _pending.Length == 0) return text;
      string seen = _pending + text;
      _pending = "";
      while (_echoes.Count > 0)
      {
        string expected = _echoes.Peek();
        int at = seen.IndexOf(expected, StringComparison.Ordinal);
        if (at < 0)
        {
          // The echo may still be on its way: a tail that is a prefix of it waits for the next output.
          for (int keep = Math.Min(expected.Length - 1, seen.Length); keep > 0; keep--)
            if (expected.StartsWith(seen[^keep..], StringComparison.Ordinal))
            {
              _pending = seen[^keep..];
              return seen[..^keep];
            }
          return seen;
        }
        _echoes.Dequeue();
        int end = at + expected.Length;
        if (end < seen.Length && seen[end] == '\r') end++;
        if (end < seen.Length && seen[end] == '\n') end++;
        seen = seen[..at] + seen[end..];
      }
      return seen;
    }
  }

  /// <summary>Notes what the terminal shows, so the last unfinished line (the prompt) is known.</summary>
  public void NoteOutput(string text)
  {
    if (string.IsNullOrEmpty(text)) return;
    lock (_gate)
    {
      int cut = text.LastIndexOfAny(new[] { '\r', '\n' });
      _lastLine = cut < 0 ? _lastLine + text : text[(cut + 1)..];
      if (_lastLine.Length > 512) _lastLine = _lastLine[^512..];
    }
  }

  /// <summary><see cref="FilterEcho"/> then <see cref="NoteOutput"/>: the text to show.</summary>
  public string Transform(string text)
  {
    string shown = FilterEcho(text);
    NoteOutput(shown);
    return shown;
  }

  /// <summary>The host asks for a secret: typed characters are not shown.</summary>
  public void ExpectSecret(bool secret)
  {
    lock (_gate) _secret = secret;
  }

  /// <summary>The host waits for an answer line: it is edited here even where the shell edits its own lines.</summary>
  public void ExpectAnswer(bool waiting)
  {
    lock (_gate) _answer = waiting;
  }

  /// <summary>A line sent from elsewhere (automation): its server echo is taken out like a typed one.</summary>
  public void NoteSent(string line)
  {
    lock (_gate)
      if (line.Length > 0) _echoes.Enqueue(line);
  }
}
