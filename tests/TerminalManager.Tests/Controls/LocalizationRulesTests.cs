using TerminalManager.Localization;

namespace TerminalManager.Tests.Controls;

public class LocalizationRulesTests
{
    [Fact]
    public void PluralFormsFollowTheLanguagesCountingRules()
    {
        const string ru = "{0} файл|{0} файла|{0} файлов";
        Assert.Equal("21 файл", PluralForms.PickIn("ru", ru, 21, 21));
        Assert.Equal("22 файла", PluralForms.PickIn("ru", ru, 22, 22));
        Assert.Equal("12 файлов", PluralForms.PickIn("ru", ru, 12, 12));
        Assert.Equal("111 файлов", PluralForms.PickIn("ru", ru, 111, 111));
        Assert.Equal("-21 файл", PluralForms.PickIn("ru", ru, -21, -21));
        // Brazilian Portuguese counts zero as singular; English does not.
        Assert.Equal("0 arquivo", PluralForms.PickIn("pt-br", "{0} arquivo|{0} arquivos", 0, 0));
        Assert.Equal("0 files", PluralForms.PickIn("en", "{0} file|{0} files", 0, 0));
        // A template that does not fit its arguments is shown as it is.
        Assert.Equal("{1} file", PluralForms.Pick("{1} file|{1} files", 1, "x"));
    }

    [Fact]
    public void LanguageCodesFoldToTheOnesOffered()
    {
        Assert.Equal("pt-br", UiLanguages.Normalize(" pt_BR "));
        Assert.Equal("pt", UiLanguages.Normalize("pt-PT"));
        Assert.Equal("en", UiLanguages.Normalize("fr"));
        Assert.Equal("pt-br", UiLanguages.FromCulture(new System.Globalization.CultureInfo("pt-BR")));
        Assert.Equal("uk", UiLanguages.FromCulture(new System.Globalization.CultureInfo("uk-UA")));
    }
}
