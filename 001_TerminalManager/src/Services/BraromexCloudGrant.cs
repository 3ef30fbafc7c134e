using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace TerminalManager.Services;

/// <summary>
/// Выданный путь: пространство, префикс пути и права на нём.
/// </summary>
public sealed record BraromexCloudGrant(string Scope, string Path, bool View, bool Edit, bool Reveal, bool? Wildcard = default)
{
    /// <summary>Пространство ключей выдачи.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("scope")]
    public string Scope { get; init; } = Scope;

    /// <summary>Префикс пути в выбранном пространстве.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("path")]
    public string Path { get; init; } = Path;

    /// <summary>Разрешён ли просмотр записей по этому пути.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("view")]
    public bool View { get; init; } = View;

    /// <summary>Разрешено ли создавать и менять записи по этому пути.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("edit")]
    public bool Edit { get; init; } = Edit;

    /// <summary>Разрешено ли раскрытие значений по этому пути.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("reveal")]
    public bool Reveal { get; init; } = Reveal;

    /// <summary>Признак выдачи на все пути; <c>null</c> — не задан.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("wildcard")]
    public bool? Wildcard { get; init; } = Wildcard;
}
