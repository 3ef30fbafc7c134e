namespace TerminalManager.Services
{
    /// <summary>One named SQL parameter; the name is spelled as in the SQL text, e.g. "$id".</summary>
    internal readonly record struct SqlArg(string Name, object? Value);
}
