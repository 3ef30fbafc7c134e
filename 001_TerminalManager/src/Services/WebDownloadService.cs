namespace TerminalManager.Services;
