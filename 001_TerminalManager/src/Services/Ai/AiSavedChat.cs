using System.Text.Json.Serialization;
using TerminalManager.Localization;

namespace TerminalManager.Services.Ai;

/// <summary>One saved conversation of a connection: its title, whether it is archived and its transcript.</summary>
public sealed class AiSavedChat
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    /// <summary>A title the user gave; it is never replaced by one derived from the transcript.</summary>
    public bool TitleIsCustom { get; set; }
    public bool IsArchived { get; set; }
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
    public List<ChatTranscriptEntry> Entries { get; set; } = [];

    /// <summary>The title, or "New chat" while the chat has none.</summary>
    [JsonIgnore]
    public string DisplayTitle => string.IsNullOrWhiteSpace(Title) ? LocalizationService.T("New chat") : Title;
}
