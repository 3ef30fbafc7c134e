using System.Windows.Markup;

namespace TerminalManager.Localization;

/// <summary>
/// <c>{loc:L 'English text'}</c> in XAML: the text in the current language, as
/// <see cref="LocalizationService.T"/> gives it when the element is loaded.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class LExtension : MarkupExtension
{
    public LExtension(string key) => Key = key;

    /// <summary>The English text, which is also the translation key.</summary>
    [ConstructorArgument("key")]
    public string Key { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider) => LocalizationService.T(Key);
}
