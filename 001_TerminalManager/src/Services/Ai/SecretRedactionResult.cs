namespace TerminalManager.Services.Ai;
/// <summary>Result of redacting secrets from a text: the redacted text, the number of
/// redactions and the categories found.</summary>
public sealed record SecretRedactionResult(
    string Text, int Count, IReadOnlyList<string> Categories);
