using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace TerminalManager.Services;

/// <summary>
/// Программный пользователь облачного кошелька: учётная запись без email для программного чтения
/// и редактирования по выданным путям.
/// </summary>
public sealed record BraromexCloudProgramUser(int Id, string Login, string Role, bool CanEdit, bool CanReveal, bool CanManageSnippets, bool? AiEnabled, List<BraromexCloudGrant> Grants, List<int> Groups = null)
{
    /// <summary>Идентификатор программного пользователя.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public int Id { get; init; } = Id;

    /// <summary>Логин программного пользователя.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("login")]
    public string Login { get; init; } = Login;

    /// <summary>Роль программного пользователя: <c>proadmin</c> или <c>admin</c>.</summary>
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

    /// <summary>Выданные пути этого программного пользователя.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("grants")]
    public List<BraromexCloudGrant> Grants { get; init; } = Grants;

    /// <summary>Группы этого программного пользователя — id групп кошелька.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("groups")]
    public List<int> Groups { get; init; } = Groups;
}
