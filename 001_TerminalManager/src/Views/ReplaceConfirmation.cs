/*
 * Declares the four answers a replace confirmation can return.
 */
namespace TerminalManager.Views;

public enum ReplaceConfirmation
{
    Cancel,
    No,
    Yes,
    YesToAll,
}
