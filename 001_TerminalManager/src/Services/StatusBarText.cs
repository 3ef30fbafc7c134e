using System.Text.RegularExpressions;

namespace TerminalManager.Services
{
    /// <summary>
    /// The status bar reads like a sentence — "SSH  user@host · 22 · Input Echo",
    /// "Telnet  Connected · 00:01:23" — and a label-by-label comparison has to take a
    /// sentence apart into the same pieces without caring how they are joined.
    /// Anything not built by <see cref="MainWindow.BuildStatusSentence"/> is not ours
    /// to interpret: a "· host unreachable" or "Connecting to host:port…" sentence
    /// belongs to a connect attempt, not to an open session.
    /// </summary>
    public static class StatusBarText
    {
        /// <summary>The separator between bar cells, written as a run of spaces because
        /// that run is what no value shown in a cell contains. A single space is not:
        /// PuTTY's username@host owner reading tells "user @ host" apart from two
        /// "user@host" readings by exactly that space.</summary>
        public static string[] Cells(string sentence)
            => string.IsNullOrWhiteSpace(sentence)
                ? Array.Empty<string>()
                : Regex.Split(sentence.Trim(), @"\s{2,}")
                       .Where(cell => cell.Length > 0).ToArray();

        /// <summary>For how long a session has been connected, in the same form the
        /// status bar shows it in (<c>Connected · 00:01:23</c>).</summary>
        public static string Elapsed(TimeSpan connectedFor)
        {
            // A negative span shows as 00:00:00.
            if (connectedFor < TimeSpan.Zero) connectedFor = TimeSpan.Zero;
            // Hours are not wrapped at 24: 26h 5m 9s shows as "26:05:09".
            return $"{(int)connectedFor.TotalHours:00}:{connectedFor.Minutes:00}:{connectedFor.Seconds:00}";
        }

        /// <summary>
        /// How a forwarding row reads in the status bar: where to connect locally, the
        /// arrow showing which side dials, then the far end. The arrow points the way
        /// the connection goes — local forwards reach out to the target, remote ones
        /// come in on it — and a SOCKS dynamic forward (<paramref name="kind"/>
        /// <c>dynamic</c>, the <c>-D</c> one) has a target decided per connection,
        /// named by the <c>socks5</c> it answers on.
        /// </summary>
        public static string Forward(string kind, int listenPort, string targetHost, int targetPort)
        {
            // A dynamic forward ignores the target arguments: port 1080 reads "socks5 :1080".
            if (string.Equals(kind, "dynamic", StringComparison.OrdinalIgnoreCase))
                return $"socks5 :{listenPort}";
            // Any kind other than "remote" is shown as local: 8080, db, 5432 reads "8080 →
            // db:5432".
            return $"{listenPort} {(string.Equals(kind, "remote", StringComparison.OrdinalIgnoreCase) ? "←" : "→")} {targetHost}:{targetPort}";
        }

        /// <summary>
        /// The negotiated terminal grid, in the form the bar shows it — columns times
        /// rows, for the cell the tooltip explains as the window's grid of characters.
        /// Empty while either side is unknown, so no bar shows a grid that was never
        /// negotiated.
        /// </summary>
        public static string Size(int columns, int rows)
            => columns > 0 && rows > 0 ? $"{columns} × {rows}" : "";
    }
}
