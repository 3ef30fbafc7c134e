using System.Text;

namespace TerminalManager.Services;

/// <summary>
/// Two arrangements of the same name must count as the one name. Decomposed
/// 'é', ligatures and similar forms are brought to one normalized form; characters
/// normalization cannot take are left exactly as they are.
/// </summary>
internal static class UnicodeNameFold
{
    public static string Normalize(string text, NormalizationForm form = NormalizationForm.FormC)
    {
        // The common case with nothing to skip normalizes the whole string at once.
        var start = NextUnnormalizable(text, 0);
        if (start < 0)
            return text.Normalize(form);

        var result = new StringBuilder(text.Length);
        var done = 0;
        while (start >= 0)
        {
            // Each stretch between rejected characters is normalized on its own; the rejected
            // character is copied as it is, so Normalize cannot throw on it.
            if (start > done)
                result.Append(text.AsSpan(done, start - done).ToString().Normalize(form));
            result.Append(text[start]);
            done = start + 1;
            start = NextUnnormalizable(text, done);
        }
        if (done < text.Length)
            result.Append(text[done..].Normalize(form));
        return result.ToString();
    }

    /// <summary>
    /// Folding applies composition before the invariant upper-casing, so composed and decomposed
    /// forms of the same name fold to the same key.
    /// </summary>
    public static string Fold(string name) => Normalize(name, NormalizationForm.FormC).ToUpperInvariant();

    /// <summary>
    /// The first character, from <paramref name="from"/> on, that normalization
    /// would reject: the noncharacter U+FFFE or an unpaired surrogate.
    /// </summary>
    private static int NextUnnormalizable(string text, int from)
    {
        for (var i = from; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '\uFFFE')
                return i;
            if (char.IsHighSurrogate(c))
            {
                // A valid surrogate pair is stepped over whole; only a lone half is reported.
                if (i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                    i++;
                else
                    return i;
            }
            else if (char.IsLowSurrogate(c))
                return i;
        }
        return -1;
    }
}
