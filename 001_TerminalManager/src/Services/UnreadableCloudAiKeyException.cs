namespace TerminalManager.Services;

/// <summary>
/// Raised when a cloud AI key exists in the database but cannot be decrypted. The key is reported
/// by <see cref="KeyId"/>, <see cref="Name"/> and database <see cref="Stamp"/> so the message can be
/// matched to a known database.
/// </summary>
public sealed class UnreadableCloudAiKeyException : InvalidOperationException
{
    /// <summary>
    /// The three identifying values are kept apart from the message, so a caller can match the key
    /// to its database without parsing text.
    /// </summary>
    public UnreadableCloudAiKeyException(int keyId, string name, string stamp, string message)
        : base(message)
    {
        KeyId = keyId;
        Name = name;
        Stamp = stamp;
    }

    public int KeyId { get; }
    public string Name { get; }
    public string Stamp { get; }
}
