/*
 * Holds an availability flag plus a list of per-currency amounts, each kept as strings.
 */
namespace TerminalManager.Services.Ai;

internal sealed record DeepSeekBalance(bool IsAvailable, IReadOnlyList<DeepSeekBalanceItem> Items);

internal sealed record DeepSeekBalanceItem(string Currency, string Total, string ToppedUp, string Granted);
