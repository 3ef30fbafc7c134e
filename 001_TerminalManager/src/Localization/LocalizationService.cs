using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using TerminalManager.Services;

namespace TerminalManager.Localization;

/// <summary>
/// Runtime translation engine. English source strings are the keys, mapped to the active
/// language through JSON resources under Localization/. English is the fallback for
/// missing keys and languages.
/// </summary>
public sealed class LocalizationService : INotifyPropertyChanged
{
    public static LocalizationService Instance { get; } = new();

    public string CurrentLanguage { get; private set; } = "en";

    private LocalizationService()
    {
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? LanguageChanged;

    /// <summary>The UI languages the manager offers, ordered as the picker lists them.</summary>
    public IReadOnlyList<LanguageOption> Languages => UiLanguages.All;

    private readonly ConditionalWeakTable<object, OriginalValues> _originals = new();

    // English-source text -> English, the fallback for keys the active language lacks.
    private Dictionary<string, string> _fallback = new(StringComparer.Ordinal);

    // English-source text -> translation of the active language.
    private Dictionary<string, string> _current = new(StringComparer.Ordinal);

    // Translation -> English-source key, for the PREVIOUS language. Built just before each
    // switch to break the "is this text English or a translation" ambiguity when a key in
    // one language is spelled identically to another language's translation: without it
    // such text stays put on a later switch and renders in the wrong language.
    private Dictionary<string, string> _previousReverse = new(StringComparer.Ordinal);

    /// <summary>Indexer binding for XAML: {Binding [Some key], Source={x:Static loc:LocalizationService.Instance}}.</summary>
    public string this[string key] => Translate(key);

    /// <summary>Translate an English-source key, formatting placeholders {0}, {1}, ... with the arguments.</summary>
    public static string T(string key, params object[] args) => Instance.Translate(key, args);

    /// <summary>Translate a pipe-separated plural expression (default form first), picking the
    /// form for n in the active language and formatting placeholders with n and the arguments.</summary>
    public static string N(string key, long n, params object[] args) => Instance.TranslatePlural(key, n, args);

    public string TranslatePlural(string key, long n, params object[] args) =>
        TranslatePluralAll(key, n, [n, .. args]);

    /// <summary>Plural form where {0} is the count and {1}, {2}, ... are the args.</summary>
    public static string P(string key, long n, params object[] args) => Instance.TranslatePluralAll(key, n, args);

    public string TranslatePluralAll(string key, long n, params object[] args)
    {
        if (string.IsNullOrEmpty(key)) return key;
        // Missing key and missing translation both fall through to the key itself, so an unknown
        // key renders as its English source text.
        string template = _current.TryGetValue(key, out var t) ? t
                        : _fallback.TryGetValue(key, out var f) ? f
                        : key;
        // Pick by the language the template was translated INTO, with English forms as
        // the fallback when this key or language has none.
        return PluralForms.PickIn(_current.ContainsKey(key) ? CurrentLanguage : "en", template, n, args);
    }

    /// <summary>A message box with its text and caption translated to the active language.</summary>
    public static MessageBoxResult Show(string text, string caption, MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None, params object[] args) =>
        MessageBox.Show(T(text, args), T(caption), buttons, icon);

    public void SetLanguage(string languageCode, bool applyOpenWindows = true)
    {
        string code = NormalizeLanguage(languageCode);
        // Snapshot the outgoing language's inverse before _current is replaced; built after the
        // swap it would invert the new language and text still showing the old one would not map
        // back to its English key.
        _previousReverse = BuildReverseIndex(_current);
        // English is reloaded on every switch so the fallback map always exists, even when the
        // first call picks another language.
        _fallback = LoadLanguage("en");
        // For English _current and _fallback are the same instance, so the plural lookup sees the
        // key in _current and picks with English rules.
        _current = code == "en" ? _fallback : LoadLanguage(code);
        CurrentLanguage = code;

        // "Item[]" tells bindings on the indexer that every key may have changed, so {Binding
        // [key]} re-reads all of them.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        LanguageChanged?.Invoke(this, EventArgs.Empty);

        // applyOpenWindows=false only swaps the maps and raises the events; already-built windows
        // keep their text until ApplyTo runs on them.
        if (applyOpenWindows && Application.Current is not null)
        {
            foreach (Window window in Application.Current.Windows)
                ApplyTo(window);
        }
    }

    public bool IsCurrent(string languageCode) =>
        string.Equals(CurrentLanguage, NormalizeLanguage(languageCode), StringComparison.Ordinal);

    public string Translate(string key, params object[] args)
    {
        if (string.IsNullOrEmpty(key))
            return key;
        string translated = _current.TryGetValue(key, out var t) ? t
                            : _fallback.TryGetValue(key, out var f) ? f
                            : key;
        // With no arguments the text is returned unformatted, so a literal "{" in a translation
        // needs no escaping.
        if (args.Length == 0)
            return translated;
        try
        {
            return string.Format(translated, args);
        }
        catch
        {
            // A template whose placeholders do not match the arguments is shown raw instead of
            // throwing into the UI.
            return translated;
        }
    }

    // ------------------------------------------------------------------ markup

    public static readonly DependencyProperty SkipProperty = DependencyProperty.RegisterAttached(
        "Skip", typeof(bool), typeof(LocalizationService), new PropertyMetadata(false));

    public static void SetSkip(DependencyObject element, bool value) => element.SetValue(SkipProperty, value);
    public static bool GetSkip(DependencyObject element) => (bool)element.GetValue(SkipProperty);

    public static readonly DependencyProperty TranslateOnLoadProperty = DependencyProperty.RegisterAttached(
        "TranslateOnLoad", typeof(bool), typeof(LocalizationService), new PropertyMetadata(false,
            (d, e) =>
            {
                if (d is FrameworkElement fe)
                {
                    if (e.NewValue is true)
                        fe.Loaded += TranslateLoaded;
                    else
                        fe.Loaded -= TranslateLoaded;
                }
            }));

    private static void TranslateLoaded(object sender, RoutedEventArgs e) => Instance.ApplyTo(sender);

    public static void SetTranslateOnLoad(DependencyObject element, bool value) => element.SetValue(TranslateOnLoadProperty, value);
    public static bool GetTranslateOnLoad(DependencyObject element) => (bool)element.GetValue(TranslateOnLoadProperty);

    /// <summary>Retranslate every ContextMenu as it opens.</summary>
    public static void TranslateContextMenusOnOpen() =>
        EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent,
            new RoutedEventHandler(TranslateOpenedMenu));

    public static void TranslateOpenedMenu(object sender, RoutedEventArgs e) => Instance.ApplyTo(sender);

    /// <summary>Retranslate visual and logical trees against the active language, writing
    /// through live Runs/lists/column headers. Recursion covers visual children of visual
    /// objects and header/item trees (tooltips, DataGrid columns) regardless of their visuals.</summary>
    public void ApplyTo(object root)
    {
        if (root is null)
            return;
        // Reference equality, so two items that compare equal by value are still each visited
        // once, and cycles between logical and visual trees end.
        var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
        ApplyObject(root, seen);
    }

    private static List<Run> CollectRuns(InlineCollection inlines)
    {
        var runs = new List<Run>();
        void Walk(InlineCollection collection)
        {
            foreach (var inline in collection)
            {
                if (inline is Run run)
                    runs.Add(run);
                else if (inline is Span span)
                    Walk(span.Inlines);
            }
        }

        Walk(inlines);
        return runs;
    }

    /// <summary>One translation slot's bookkeeping: the English source key for a localized
    /// string and the exact text this walk wrote for it. LastApplied lets a change of any
    /// length be recognized as one we wrote, so translations carrying literal {n} / %n
    /// placeholders stay correct across repeated walks.</summary>
    private sealed class Slot
    {
        public string Original = "";
        public string LastApplied = "";
    }

    private sealed class OriginalValues : Dictionary<string, Slot>;

    private void ApplyObject(object obj, HashSet<object> seen)
    {
        if (!seen.Add(obj))
            return; // Already visited.
        if (obj is DependencyObject dependencyObject && GetSkip(dependencyObject))
            return;

        switch (obj)
        {
            case Window window:
                LocalizeString(window, "Window.Title", () => window.Title, v => window.Title = v);
                break;

            // A data-bound TextBlock is left alone because its text comes from data, not from a
            // translatable literal.
            case TextBlock text when !BindingOperations.IsDataBound(text, TextBlock.TextProperty):
                {
                    var runs = CollectRuns(text.Inlines);
                    // Text is written through only when there are no Runs; setting Text would
                    // replace the inlines and lose their formatting.
                    if (runs.Count == 0 && BindingOperations.GetBindingExpression(text, TextBlock.TextProperty) is null)
                        LocalizeString(text, "TextBlock.Text", () => text.Text, v => text.Text = v);
                    foreach (var run in runs)
                    {
                        if (BindingOperations.GetBindingExpression(run, Run.TextProperty) is not null || GetSkip(run))
                            continue;
                        LocalizeString(run, "Run.Text", () => run.Text, v => run.Text = v);
                    }
                    break;
                }

            // HeaderedContentControl derives from ContentControl, so it must come first or its
            // header would never be translated.
            case HeaderedContentControl headered:
                LocalizeHeader(headered);
                LocalizeContent(headered);
                break;

            case HeaderedItemsControl headeredItems:
                LocalizeHeader(headeredItems);
                break;

            case ContentControl content:
                LocalizeContent(content);
                break;

            case ListView { View: GridView gridView }:
                foreach (var column in gridView.Columns)
                    LocalizeString(column, "GridViewColumn.Header",
                        () => column.Header as string, v => column.Header = v);
                break;

            case DataGrid dataGrid:
                foreach (var column in dataGrid.Columns)
                    LocalizeString(column, "DataGridColumn.Header",
                        () => column.Header as string, v => column.Header = v);
                break;
        }

        if (obj is FrameworkElement element)
        {
            // A bound tooltip is skipped; only a literal string tooltip is translated, and ToolTip
            // objects are reached through the tree walk.
            if (BindingOperations.GetBindingExpression(element, FrameworkElement.ToolTipProperty) is null)
                LocalizeString(element, "FrameworkElement.ToolTip", () => element.ToolTip as string, v => element.ToolTip = v);

            foreach (var child in LogicalChildren(element))
                ApplyObject(child, seen);
        }

        if (obj is Visual or Visual3D)
        {
            foreach (var child in VisualChildren((DependencyObject)obj))
                ApplyObject(child, seen);
        }

        if (obj is ItemsControl items)
        {
            // The item list is copied first because translating an item can change the collection
            // during enumeration.
            foreach (var item in items.Items.OfType<object>().ToList())
                ApplyObject(item, seen);
        }
    }

    private static IEnumerable<object> LogicalChildren(FrameworkElement element)
    {
        IEnumerable children;
        // Some elements throw while their children are queried; such a subtree is skipped so one
        // element does not abort the whole walk.
        try { children = LogicalTreeHelper.GetChildren(element); }
        catch { yield break; }
        foreach (var child in children.OfType<object>().ToList())
            yield return child;
    }

    private static IEnumerable<DependencyObject> VisualChildren(DependencyObject element)
    {
        int count;
        try { count = VisualTreeHelper.GetChildrenCount(element); }
        catch { yield break; }
        for (int i = 0; i < count; i++)
        {
            DependencyObject? child;
            try { child = VisualTreeHelper.GetChild(element, i); }
            catch { continue; }
            yield return child;
        }
    }

    private void LocalizeHeader(HeaderedContentControl control) =>
        LocalizeString(control, "HeaderedContentControl.Header",
            () => control.Header as string, v => control.Header = v);

    private void LocalizeHeader(HeaderedItemsControl control) =>
        LocalizeString(control, "HeaderedItemsControl.Header",
            () => control.Header as string, v => control.Header = v);

    private void LocalizeContent(ContentControl control) =>
        LocalizeString(control, "ContentControl.Content",
            () => control.Content as string, v => control.Content = v);

    private void LocalizeString(object owner, string slot, Func<string?> getValue, Action<string> setValue)
    {
        string? current = getValue();
        if (current is null)
            return;

        // This walk's slot value from the previous pass, or null on first sight (or when
        // the new owner of the slot is a different object).
        var slots = _originals.GetOrCreateValue(owner);
        // Slots are kept per owner in a ConditionalWeakTable, so closed windows are not held alive
        // by their bookkeeping.
        if (!slots.TryGetValue(slot, out var state))
        {
            // First sight: an English string is its own key; anything else is already a
            // translation resolved through the previous language's reverse index.
            state = new Slot { Original = ToEnglishKey(current), LastApplied = current };
            slots[slot] = state;
        }
        else if (!string.Equals(current, state.LastApplied, StringComparison.Ordinal))
        {
            // The owner now holds something we did not write: derive its English key, by the
            // same rule, from the reverse index of the language it was localized into.
            state.Original = ToEnglishKey(current);
        }

        string localized = Translate(state.Original);
        // Only a changed value is written, avoiding property-change churn on every walk.
        if (!string.Equals(current, localized, StringComparison.Ordinal))
            setValue(localized);
        // Recorded even when nothing was written, so the next walk recognises the value as ours.
        state.LastApplied = localized;
    }

    /// <summary>Map text we did not write to its English source key (identity when the
    /// previous index has no entry or this is the first switch).</summary>
    private string ToEnglishKey(string value) =>
        _previousReverse.Count > 0 && _previousReverse.TryGetValue(value, out string? english)
            ? english
            : value;

    /// <summary>Invert a language map, keeping the first English for any translation that
    /// repeats; mappings to the same text are dropped (they need no undo).</summary>
    private static Dictionary<string, string> BuildReverseIndex(Dictionary<string, string> map)
    {
        var reverse = new Dictionary<string, string>(map.Count, StringComparer.Ordinal);
        foreach (var (english, translation) in map)
        {
            // Identical pairs are skipped because text equal to its key already maps to itself
            // through ToEnglishKey.
            if (!string.IsNullOrEmpty(translation) && !string.Equals(translation, english, StringComparison.Ordinal))
                reverse.TryAdd(translation, english);
        }
        return reverse;
    }

    private static string NormalizeLanguage(string? languageCode) => UiLanguages.Normalize(languageCode);

    private static Dictionary<string, string> LoadLanguage(string code)
    {
        string? json = EmbeddedAssets.ReadText($"Localization/{code}.json");
        // A missing resource gives an empty map, so every lookup falls back to English.
        if (json is null)
            return new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json,
                new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
                ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }
        catch
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }
}

/// <summary>One entry of the UI language picker: the culture code (matching a
/// Localization/&lt;code&gt;.json resource) and its name written in that language.</summary>
public sealed record LanguageOption(string Code, string DisplayName);

/// <summary>Plural-form selection for translation templates. A template is a pipe-separated
/// list ordered the way its English text reads, so a key with no plural form simply has one
/// part.</summary>
public static class PluralForms
{
    /// <summary>Select under Brazilian Portuguese rules when the target language is pt-br.</summary>
    private static bool IsBrazilian(string? language) =>
        string.Equals(language, "pt-br", StringComparison.OrdinalIgnoreCase);

    /// <summary>Form index of n for a template with formCount forms: two forms select
    /// singular/plural (Brazilian Portuguese counts zero as singular), three or more follow
    /// the Russian/Ukrainian one/few/many rule.</summary>
    public static int Index(long n, int formCount, string? language = null)
    {
        if (formCount <= 1)
            return 0;
        // Negative counts pick the same form as their absolute value, e.g. -21 like 21;
        // long.MinValue stays negative after negation and lands in the last form.
        long value = n < 0 ? -n : n;
        if (formCount == 2)
            return value == 1 || (value == 0 && IsBrazilian(language)) ? 0 : 1;
        long mod10 = value % 10, mod100 = value % 100;
        if (mod10 == 1 && mod100 != 11) return 0;
        // The 12–14 exception: 22 gives form 1, 12 gives form 2, 21 gives form 0 but 11 gives form
        // 2.
        if (mod10 is >= 2 and <= 4 && mod100 is < 12 or > 14) return 1;
        return 2;
    }

    /// <summary>The selected form, formatted with the arguments when any are given.</summary>
    public static string Pick(string text, long n, params object[] args) => PickIn(null, text, n, args);

    public static string PickIn(string? language, string text, long n, params object[] args)
    {
        string[] forms = text.Split('|');
        // Index never exceeds 2, so forms after the third are never selected.
        string template = forms[Index(n, forms.Length, language)];
        if (args.Length == 0)
            return template;
        try
        {
            return string.Format(template, args);
        }
        catch (FormatException)
        {
            return template;
        }
    }
}

/// <summary>The UI-language registry. Code is the culture name of the Localization/&lt;code&gt;.json
/// resource; DisplayName is the language's own name in the picker.</summary>
public static class UiLanguages
{
    /// <summary>Canonical code: lowercase culture name, underscores normalized (browsers send
    /// pt-BR, Windows locales pt_BR); pt-PT falls back to pt; anything unknown is English.</summary>
    public static string Normalize(string? code)
    {
        string value = string.IsNullOrWhiteSpace(code) ? "" : code.Trim().ToLowerInvariant().Replace('_', '-');
        // pt-pt is folded to pt before lookup because the registry lists European Portuguese as
        // plain pt.
        if (value == "pt-pt")
            return "pt";
        foreach (var option in All)
        {
            if (option.Code == value)
                return value;
        }
        return "en";
    }

    /// <summary>English name of a language code (menus and translation tooling read English names).</summary>
    public static string EnglishName(string? code) => Normalize(code) switch
    {
        "de" => "German",
        "es" => "Spanish",
        "pt-br" => "Brazilian Portuguese",
        "pt" => "European Portuguese",
        "ru" => "Russian",
        "uk" => "Ukrainian",
        "ka" => "Georgian",
        _ => "English",
    };

    /// <summary>Map a system culture to a supported UI language, defaulting to English.
    /// Portuguese cultures map to pt-br for Brazil and pt otherwise.</summary>
    public static string FromCulture(System.Globalization.CultureInfo culture)
    {
        string two = culture.TwoLetterISOLanguageName.ToLowerInvariant();
        if (two == "pt")
            return culture.Name.EndsWith("-BR", StringComparison.OrdinalIgnoreCase) ? "pt-br" : "pt";
        return Normalize(two);
    }

    public static IReadOnlyList<LanguageOption> All { get; } =
    [
        new("en", "English"),
        new("de", "Deutsch"),
        new("es", "Español"),
        new("pt-br", "Português (Brasil)"),
        new("pt", "Português (Portugal)"),
        new("ru", "Русский"),
        new("uk", "Українська"),
        new("ka", "ქართული"),
    ];
}
