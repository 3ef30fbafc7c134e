using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace TerminalManager.Services;

/// <summary>
/// Участник кошелька с его ролью, правами и выданными путями.
/// </summary>
public sealed record BraromexCloudMember(string Email, string Role, bool CanEdit, bool CanReveal, bool CanManageSnippets, bool? AiEnabled, List<BraromexCloudGrant> Grants, List<int> Groups = null)
{
    /// <summary>Email участника.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("email")]
    public string Email { get; init; } = Email;

    /// <summary>Роль участника: <c>proadmin</c>, <c>admin</c> или <c>owner</c>.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("role")]
    public string Role { get; init; } = Role;

    /// <summary>Разрешено ли создавать и менять записи по выданным путям.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("can_edit")]
    public bool CanEdit { get; init; } = CanEdit;

    /// <summary>Разрешено ли раскрытие значений по выданным путям.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("can_reveal")]
    public bool CanReveal { get; init; } = CanReveal;

    /// <summary>Разрешено ли откреплять и удалять сниппеты по выданным путям.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("can_manage_snippets")]
    public bool CanManageSnippets { get; init; } = CanManageSnippets;

    /// <summary>AI-доступ: <c>true</c> — включён явно, <c>false</c> — выключен явно, <c>null</c> — по
    /// умолчанию для роли.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("ai_enabled")]
    public bool? AiEnabled { get; init; } = AiEnabled;

    /// <summary>Выданные пути этого участника.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("grants")]
    public List<BraromexCloudGrant> Grants { get; init; } = Grants;

    /// <summary>Группы этого участника — id групп кошелька.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("groups")]
    public List<int> Groups { get; init; } = Groups;
}
