/*
 * Holds an immutable pair of integer X and Y values, compared by value.
 */
namespace TerminalManager.Services;

public readonly record struct ScreenPoint(int X, int Y);
