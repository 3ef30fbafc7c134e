using System.Text.Json;
using System.Text.RegularExpressions;
using TerminalManager.Localization;
using TerminalManager.Services;

namespace TerminalManager.Tests.Controls;

public class LocalizationRulesTests
{
    [Fact]
    public void PluralFormsFollowTheLanguagesCountingRules()
    {
        const string ru = "{0} файл|{0} файла|{0} файлов";
        // In Russian, 21 takes the "one" form and 22 the "few" form. 12 and 111 take "many"
        // because their last two digits are teens.
        Assert.Equal("21 файл", PluralForms.PickIn("ru", ru, 21, 21));
        Assert.Equal("22 файла", PluralForms.PickIn("ru", ru, 22, 22));
        Assert.Equal("12 файлов", PluralForms.PickIn("ru", ru, 12, 12));
        Assert.Equal("111 файлов", PluralForms.PickIn("ru", ru, 111, 111));
        // A negative count takes the form of its magnitude.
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
        // Whitespace is trimmed, "_" becomes "-" and the case is lowered.
        Assert.Equal("pt-br", UiLanguages.Normalize(" pt_BR "));
        // An unoffered region falls back to its language, and an unoffered language falls back to
        // "en".
        Assert.Equal("pt", UiLanguages.Normalize("pt-PT"));
        Assert.Equal("en", UiLanguages.Normalize("fr"));
        Assert.Equal("pt-br", UiLanguages.FromCulture(new System.Globalization.CultureInfo("pt-BR")));
        Assert.Equal("uk", UiLanguages.FromCulture(new System.Globalization.CultureInfo("uk-UA")));
    }

    [Fact]
    public void EveryOfferedLanguageHasItsTranslationsWithTheKeysPlaceholdersAndPluralForms()
    {
        // Matches .NET format items with an optional alignment and format, such as {0}, {1,-5} and
        // {2:N0}.
        var placeholder = new Regex(@"\{\d+(,-?\d+)?(:[^{}]*)?\}");
        HashSet<string>? firstKeys = null;
        // English is skipped because the keys are the English text.
        foreach (var language in UiLanguages.All.Where(l => l.Code != "en"))
        {
            // Read and parsed as LocalizationService.SetLanguage loads it.
            string? json = EmbeddedAssets.ReadText($"Localization/{language.Code}.json");
            Assert.True(json is not null, $"Localization/{language.Code}.json is not embedded");
            var map = JsonSerializer.Deserialize<Dictionary<string, string>>(json,
                new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })!;
            Assert.NotEmpty(map);
            // Every language translates the same keys.
            firstKeys ??= map.Keys.ToHashSet();
            Assert.True(firstKeys.SetEquals(map.Keys), $"{language.Code}: its keys differ from the other languages'");
            // A two-form English key is a plural; Russian and Ukrainian need PluralForms' three forms.
            int pluralForms = language.Code is "ru" or "uk" ? 3 : 2;
            foreach (var (key, value) in map)
            {
                Assert.False(string.IsNullOrWhiteSpace(value), $"{language.Code}: empty translation of \"{key}\"");
                // A key with exactly two forms is a plural. Any other key needs the same number of
                // parts in its translation.
                int keyForms = key.Split('|').Length;
                string[] forms = value.Split('|');
                Assert.True(forms.Length == (keyForms == 2 ? pluralForms : keyForms),
                    $"{language.Code}: \"{value}\" has {forms.Length} forms for \"{key}\"");
                // Each plural form keeps the placeholders its English forms share.
                bool plural = keyForms == 2;
                // Placeholders are compared as sets, so order and repetition within a form do not
                // matter.
                var wanted = placeholder.Matches(plural ? key.Split('|')[0] : key).Select(m => m.Value).ToHashSet();
                foreach (string part in plural ? forms : [value])
                    Assert.True(wanted.SetEquals(placeholder.Matches(part).Select(m => m.Value)),
                        $"{language.Code}: \"{value}\" does not keep the placeholders of \"{key}\"");
                // The form PluralForms picks for each count is filled.
                foreach (long n in new long[] { 0, 1, 2, 5, 21 })
                    Assert.False(string.IsNullOrWhiteSpace(PluralForms.PickIn(language.Code, value, n)),
                        $"{language.Code}: empty form for {n} in \"{value}\"");
            }
        }
    }
}
