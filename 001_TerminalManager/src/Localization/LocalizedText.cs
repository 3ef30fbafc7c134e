namespace TerminalManager.Localization;

/// <summary>The short form <c>"OK".T()</c> of <see cref="LocalizationService.T"/>.</summary>
public static class LocalizedText
{
    /// <summary>The text in the current language, with <paramref name="args"/> put in its {0}, {1}, ...</summary>
    public static string T(this string key, params object[] args) => LocalizationService.T(key, args);
}
