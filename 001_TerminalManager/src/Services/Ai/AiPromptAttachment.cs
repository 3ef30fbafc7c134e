namespace TerminalManager.Services.Ai;

/// <summary>
/// A file the operator has put in front of the model, now or earlier. Either
/// raw bytes for a provider to consume, or text already pulled out of a
/// binary format: no provider reads .docx, so a document has to become text
/// before anything can send it.
/// </summary>
public sealed record AiPromptAttachment(string Name, string MediaType, byte[] Data, string? Text = null)
{
    /// <summary>
    /// The prefix test ignores case, so "IMAGE/PNG" also counts as an image.
    /// </summary>
    public bool IsImage => MediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);

    public bool IsText => Text is not null;

    /// <summary>
    /// Size is the byte length even when Text holds extracted content.
    /// </summary>
    public long Size => Data.Length;
}
