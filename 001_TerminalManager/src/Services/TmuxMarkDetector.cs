using System.Text;

namespace TerminalManager.Services;

/// <summary>
/// Takes the tmux marks (OSC 7770;tmux=&lt;state&gt;;&lt;nonce&gt; BEL, printed by the line of
/// <see cref="TmuxSession.InjectionLine"/>) out of the shell output, reports each as a
/// <see cref="TmuxState"/>, and puts <see cref="Replacement"/>'s text in its place. Only marks
/// carrying this session's <see cref="Nonce"/> count, so a remote program cannot fake one. A
/// mark split across two reads is held back until its end arrives.
/// </summary>
public sealed class TmuxMarkDetector
{
    private const string Prefix = "\u001b]7770;tmux=";
    private const char Bell = '\u0007';
    /// <summary>Longest mark worth waiting for; a longer unfinished one is let through as text.</summary>
    private const int MaxMark = 96;

    private string _held = "";

    /// <summary>The session's secret tag, as SshTerminalService.TmuxNonce.</summary>
    public string Nonce { get; init; } = "";

    /// <summary>Text shown where a mark was, per state; null or missing shows nothing.</summary>
    public Func<TmuxState, string?>? Replacement { get; set; }

    /// <summary>Raised for each mark found, in order.</summary>
    public event Action<TmuxState>? StateChanged;

    /// <summary>The output with this session's marks taken out (or replaced).</summary>
    public string Filter(string data)
    {
        var text = _held + data;
        _held = "";
        if (text.IndexOf('\u001b') < 0)
            return text;
        var output = new StringBuilder(text.Length);
        int at = 0;
        while (at < text.Length)
        {
            int esc = text.IndexOf('\u001b', at);
            if (esc < 0)
            {
                output.Append(text, at, text.Length - at);
                break;
            }
            output.Append(text, at, esc - at);
            var rest = text.Length - esc;
            // The read ends inside what may still become a mark: keep it for the next read.
            if (rest < Prefix.Length && string.CompareOrdinal(text, esc, Prefix, 0, rest) == 0)
            {
                _held = text[esc..];
                break;
            }
            if (rest >= Prefix.Length && string.CompareOrdinal(text, esc, Prefix, 0, Prefix.Length) == 0)
            {
                int bell = text.IndexOf(Bell, esc);
                if (bell < 0 && rest <= MaxMark)
                {
                    _held = text[esc..];
                    break;
                }
                if (bell > 0 && bell - esc <= MaxMark
                    && TryRead(text.AsSpan(esc + Prefix.Length, bell - esc - Prefix.Length), out var state))
                {
                    var replacement = Replacement?.Invoke(state);
                    if (replacement != null)
                        output.Append(replacement);
                    StateChanged?.Invoke(state);
                    at = bell + 1;
                    continue;
                }
            }
            // Any other escape sequence passes through untouched.
            output.Append('\u001b');
            at = esc + 1;
        }
        return output.ToString();
    }

    /// <summary>"&lt;state&gt;;&lt;nonce&gt;" with this session's nonce, read as a state.</summary>
    private bool TryRead(ReadOnlySpan<char> body, out TmuxState state)
    {
        state = TmuxState.Starting;
        int semi = body.IndexOf(';');
        if (semi < 0 || Nonce.Length == 0 || !body[(semi + 1)..].SequenceEqual(Nonce))
            return false;
        switch (body[..semi])
        {
            case "start": state = TmuxState.Active; return true;
            case "end": state = TmuxState.Ended; return true;
            case "missing": state = TmuxState.Missing; return true;
            default: return false;
        }
    }
}
