using TerminalManager.Services.Ai;

namespace TerminalManager.Models;

/// <summary>
/// Ключ AI-провайдера пользователя: провайдер, модель, адрес endpoint (BaseUrl) и сам секрет.
/// </summary>
public sealed class AiKey
{
    public override string ToString() => Label;
    public int Id { get; set; }
    /// <summary>Внешний идентификатор ключа.</summary>
    public string Uid { get; set; } = "";
    public int UserId { get; set; }
    public string Provider { get; set; } = "anthropic";
    public string Label { get; set; } = "";
    public string Model { get; set; } = "";
    public string? BaseUrl { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Null when the secret is not loaded.
    /// </summary>
    public string? Key { get; set; }
    /// <summary>Ключ недоступен; в списке показывается как «locked».</summary>
    public bool KeyUnavailable { get; set; }
    /// <summary>Адрес BaseUrl ещё не подтверждён пользователем.</summary>
    public bool DestinationUnconfirmed { get; set; }
    /// <summary>Прежнее значение BaseUrl до неподтверждённой смены.</summary>
    public string? DestinationPrevious { get; set; }
    /// <summary>Подпись в списках: Label, а если он пуст — имя провайдера.</summary>
    public string DisplayLabel => !string.IsNullOrWhiteSpace(Label) ? Label
        : AiProviders.DisplayName(Provider);
    /// <summary>Имя провайдера для показа.</summary>
    public string ProviderDisplay => AiProviders.DisplayName(Provider);
    /// <summary>Модель в нормализованном для провайдера виде.</summary>
    public string ModelDisplay => AiProviders.NormalizeModel(Provider, Model);
    /// <summary>«locked», если ключ недоступен, иначе пусто.</summary>
    public string StatusDisplay => KeyUnavailable ? "locked" : "";
}
