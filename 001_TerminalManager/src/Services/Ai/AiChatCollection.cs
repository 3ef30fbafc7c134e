using System.Text.Json.Serialization;

namespace TerminalManager.Services.Ai;

/// <summary>
/// Every chat of one connection as it is stored: the chats, which one is active, and the ids of
/// deleted chats with the time they were deleted, so a save can merge with other instances.
/// </summary>
public sealed class AiChatCollection
{
    /// <summary>Archive format; 0 for a new collection, 2 and later for a stored collection.</summary>
    public int Version { get; set; }
    public string? ActiveChatId { get; set; }
    public List<AiSavedChat> Chats { get; set; } = [];
    public Dictionary<string, DateTime> DeletedChats { get; set; } = new(StringComparer.Ordinal);
    /// <summary>When this copy was read or last written; changes stored after it are another instance's.</summary>
    [JsonIgnore]
    public DateTime LoadedUtc { get; set; }
}
