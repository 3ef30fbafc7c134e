using System;
using System.Threading.Tasks;

namespace TerminalManager.Views;

/// <summary>
/// Runs an editor in rounds: each round shows what the previous one returned, so a save that is
/// refused reopens the editor on what was typed instead of losing it.
/// </summary>
public static class EditorRounds
{
    /// <summary>
    /// Runs <paramref name="round"/> on <paramref name="first"/>, then on whatever each round
    /// returns, until a round returns null (saved or closed).
    /// </summary>
    public static async Task RunAsync<T>(T first, Func<T, Task<T?>> round) where T : class
    {
        T? shown = first;
        while (shown != null)
            shown = await round(shown);
    }
}
