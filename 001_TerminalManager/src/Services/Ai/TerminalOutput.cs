using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TerminalManager.Services.Ai;

/// <summary>
/// Минимальная очистка терминального вывода для передачи в модель: вырезать ANSI-escape, схлопнуть
/// \r\n → \n, отрезать середину из-за лимита байт. Полный эмулятор терминала здесь не нужен.
/// </summary>
public static class TerminalOutput
{
    /// <summary>
    /// Default total for Truncate is 12288 head bytes plus 4096 tail bytes, which equals this
    /// value.
    /// </summary>
    public const int MaxBytes = 16384;
    private const int MaxRowColumns = 4096;

    /// <summary>
    /// OSC runs until BEL or ESC backslash; it is removed before CSI so its payload is not parsed
    /// as other sequences.
    /// </summary>
    private static readonly Regex Osc  = new("\x1b\\][^\x07\x1b]*(\x07|\x1b\\\\)", RegexOptions.Compiled);
    private static readonly Regex Csi  = new("\x1b\\[[0-?]*[ -/]*[@-~]", RegexOptions.Compiled);
    /// <summary>
    /// Runs after OSC and CSI so that only two-character escapes such as ESC 7 remain to match
    /// here.
    /// </summary>
    private static readonly Regex Esc2 = new("\x1b[0-~]", RegexOptions.Compiled);

    /// <summary>
    /// Из сырого вывода PTY — только текст: OSC-, CSI- и прочие ESC-последовательности вырезаны,
    /// переводы строк приведены к \n.
    /// </summary>
    public static string StripAnsi(string s)
    {
        if (s.Length == 0) return s;
        s = Osc.Replace(s, "");
        s = Csi.Replace(s, "");
        s = Esc2.Replace(s, "");
        // A lone CR becomes a line break too, so progress-bar redraws show up as separate lines.
        s = s.Replace("\r\n", "\n").Replace('\r', '\n');
        // Остальные управляющие C0 (звонок, бэкспейс, вертикальные табы и формовки)
        // ничего не меняют в тексте; \n и \t нужны — они в строках и колонках вывода.
        return Regex.Replace(s, "[\x00-\x08\x0B\x0C\x0E-\x1F]", "");
    }

    /// <summary>
    /// Текст строки, на которой стоит курсор, слева от курсора. Вывод PTY проигрывается упрощённо:
    /// CSI двигают курсор и стирают ячейки, OSC/DCS/APC/SOS пропускаются, CR возвращает курсор
    /// в начало строки, LF начинает новую строку. Ширина строки ограничена MaxRowColumns.
    /// </summary>
    public static string CursorRowLeftOfCursor(string raw)
    {
        // Only the first parameter counts; a missing, zero or unparsable value gives the default,
        // and large values are capped at MaxRowColumns.
        int Number(string s, int dflt)
        {
            var arg = s.Split(';')[0];
            return int.TryParse(arg, out var n) && n > 0 ? Math.Min(n, MaxRowColumns) : dflt;
        }
        var cells = new List<char>();
        var col = 0;
        void Put(char c)
        {
            // Characters past the width cap are dropped, so the cell list never grows beyond
            // MaxRowColumns.
            if (col >= MaxRowColumns) return;
            while (cells.Count < col) cells.Add(' ');
            if (col < cells.Count) cells[col] = c; else cells.Add(c);
            col++;
        }
        for (var i = 0; i < raw.Length; i++)
        {
            var c = raw[i];
            if (c == 27)
            {
                // A trailing ESC with nothing after it ends parsing; the partial sequence is
                // ignored.
                if (i + 1 >= raw.Length) break;
                var next = raw[i + 1];
                if (next == '[')
                {
                    // CSI: байты параметров, промежуточные байты, затем финальный байт.
                    var j = i + 2;
                    while (j < raw.Length && raw[j] is >= '0' and <= '?') j++;
                    var param = raw.Substring(i + 2, j - (i + 2));
                    while (j < raw.Length && raw[j] is >= ' ' and <= '/') j++;
                    // A CSI without a final byte in the buffer is incomplete, so parsing stops
                    // here rather than misreading later text.
                    if (j >= raw.Length) break;
                    // Private-marker sequences (for example ESC [ ? 25 h) are skipped as no-ops by
                    // mapping them to a final byte that no case matches.
                    var final = param.Length > 0 && param[0] is '<' or '=' or '>' or '?' ? '\0' : raw[j];
                    switch (final)
                    {
                        case 'C': col += Number(param, 1); break;
                        case 'D': col = Math.Max(0, col - Number(param, 1)); break;
                        // CHA is 1-based; ESC [ 5 G puts the cursor at index 4.
                        case 'G': col = Number(param, 1) - 1; break;
                        case 'H' or 'f':
                        {
                            var parts = param.Split(';');
                            // Only the column of a position command is kept; with no column part,
                            // ESC [ 3 H moves to column 0.
                            col = parts.Length > 1 && int.TryParse(parts[1], out var c2) && c2 > 0 ? c2 - 1 : 0;
                            break;
                        }
                        case 'J' or 'K':
                        {
                            // Erase mode 0 cuts the row at the cursor, mode 1 blanks the cells
                            // before the cursor, and any other mode clears the row.
                            var mode = int.TryParse(param.Split(';')[0], out var m) ? m : 0;
                            if (mode == 0)
                            {
                                if (col < cells.Count) cells.RemoveRange(col, cells.Count - col);
                            }
                            else if (mode == 1) for (var k = 0; k < Math.Min(col, cells.Count); k++) cells[k] = ' ';
                            else cells.Clear();
                            break;
                        }
                        case 'X':
                            // ECH blanks cells in place without shifting them, and never extends
                            // the row.
                            for (var k = col; k < col + Number(param, 1) && k < cells.Count; k++) cells[k] = ' ';
                            break;
                        // DCH shifts the remaining cells left; when the cursor is past the end of
                        // the row it does nothing.
                        case 'P' when col < cells.Count:
                            cells.RemoveRange(col, Math.Min(Number(param, 1), cells.Count - col));
                            break;
                        case '@':
                            while (cells.Count < col) cells.Add(' ');
                            // Insertion is capped at the room left before the width limit, and the
                            // row is trimmed back to MaxRowColumns after it.
                            cells.InsertRange(col, Enumerable.Repeat(' ', Math.Min(Number(param, 1), MaxRowColumns - col)));
                            if (cells.Count > MaxRowColumns) cells.RemoveRange(MaxRowColumns, cells.Count - MaxRowColumns);
                            break;
                        // Vertical moves, scrolls and line insert or delete leave the tracked row
                        // unknown, so it starts over empty.
                        case 'A' or 'B' or 'E' or 'F' or 'L' or 'M' or 'S' or 'T' or 'd':
                            cells.Clear();
                            break;
                    }
                    // C and G can push the cursor past the cap; it is clamped here.
                    col = Math.Min(col, MaxRowColumns);
                    i = j;
                }
                else if (next is 'P' or ']' or '^' or '_' or 'X')
                {
                    // DCS/OSC/APC/SOS: пропустить до ST (ESC \) или BEL; без терминатора разбор окончен.
                    var j = i + 2;
                    while (j < raw.Length && raw[j] != 7 && !(raw[j] == 27 && j + 1 < raw.Length && raw[j + 1] == '\\')) j++;
                    // An unterminated string command swallows the rest of the input.
                    if (j >= raw.Length) break;
                    // After BEL, the loop step moves past it; after ESC backslash, it moves past
                    // the backslash.
                    i = raw[j] == 7 ? j : j + 1;
                }
                else
                {
                    i++; // другая ESC-пара: ESC 7, ESC ( B.
                    // The extra step consumes the designator byte, as in ESC ( B, so it is not
                    // printed.
                    if (next is >= ' ' and <= '/' && i + 1 < raw.Length) i++; // промежуточный байт, как в ESC ( B
                }
                continue;
            }
            switch (c)
            {
                case '\r': col = 0; continue;
                case '\n': cells.Clear(); col = 0; continue;
                case '\b': col = Math.Max(0, col - 1); continue;
                // Tab stops sit every 8 columns: column 3 moves to 8, and column 8 moves to 16.
                case '\t': col = Math.Min((col / 8 + 1) * 8, MaxRowColumns); continue;
            }
            // Прочие C0 и DEL строку не трогают; печатный символ ставится в ячейку.
            if (c >= ' ' && c != (char)127) Put(c);
        }
        while (cells.Count < col) cells.Add(' ');
        // Only the cells left of the cursor are returned; cells to the right are dropped.
        return new string(cells.GetRange(0, Math.Min(col, cells.Count)).ToArray());
    }

    /// <summary>
    /// Строка слева от курсора похожа на свободное приглашение оболочки? Запросы пароля и
    /// подтверждения, а также приглашения продолжения не считаются.
    /// </summary>
    public static bool LooksLikeIdlePromptLine(string leftOfCursor, bool lineEditorActive)
    {
        // Lines longer than 200 characters are treated as output, not as a prompt.
        if (string.IsNullOrEmpty(leftOfCursor) || leftOfCursor.Length > 200) return false;
        if (LooksLikePrompt(leftOfCursor)) return false; // ожидание пароля или подтверждения — не приглашение.
        var stripped = leftOfCursor.TrimEnd();
        if (stripped.Length == 0) return false;
        // приглашения продолжения («> », «dquote>») — команда ещё не закончена.
        if (stripped == ">" || ContinuationPrompt.IsMatch(stripped)) return false;
        // Trailing whitespace matters: %, glyph and start-glyph prompts only count when followed
        // by a space.
        var hasTrailingSpace = leftOfCursor.Length > stripped.Length;
        var last = stripped[^1];
        // #, $ and > count even without a trailing space.
        if (last == '#' || last == '$' || last == '>') return true;
        if (!hasTrailingSpace) return false;
        if (last == '%') return true;
        if (PromptEndGlyphs.Contains(last) || last >= '\uE000' && last <= '\uF8FF') return true;
        if (PromptStartGlyphs.Contains(stripped.TrimStart()[0])) return true;
        // While a line editor is active, any trailing-space line counts unless it ends like
        // sentence punctuation.
        return lineEditorActive && last is not ('!' or ',' or '.' or ':' or ';' or '?');
    }

    private const string PromptEndGlyphs = "❯➜➤➔❱❭▶►▷→⟶⇒⟩⟫»›❮λ⮞∴±✗✘✓✔⚡";
    private static readonly Regex ContinuationPrompt = new(
        "^(?:dquote|quote|bquote|heredoc|heredocd|cmdsubst|pipe|braceparam|cursh|math|array|if|for|while|function|then|do|else|select|foreach|case)>$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private const string PromptStartGlyphs = "➜❯λ→➤▶»›⮞⚡";

    /// <summary>
    /// Курсор снова стоит на том же приглашении, что и перед командой? Допускается отличие только
    /// в части, похожей на путь (сменился текущий каталог); конец приглашения и хвостовые пробелы
    /// должны совпадать.
    /// </summary>
    public static bool IsSamePromptAgain(string promptRow, string leftOfCursor)
    {
        static bool FolderChar(char t) =>
            char.IsLetterOrDigit(t) || t is '/' or '~' or '+' or '_' or '-' or '.';
        static bool Rooted(string word) =>
            word.Length == 0 || word[0] == '/' || word[0] == '~';
        // Only an exact match or a difference confined to path-like words counts as the same
        // prompt.
        if (string.IsNullOrWhiteSpace(promptRow) || string.IsNullOrEmpty(leftOfCursor)) return false;
        if (promptRow.Length > 200 || leftOfCursor.Length > 200) return false;
        if (string.Equals(promptRow, leftOfCursor, StringComparison.Ordinal)) return true;

        var promptBase = promptRow.TrimEnd();
        var cursorBase = leftOfCursor.TrimEnd();
        // The remembered prompt has to end in whitespace, and the trailing whitespace must be
        // identical in both.
        if (cursorBase.Length == 0 || promptBase.Length == promptRow.Length) return false;
        if (!string.Equals(promptRow[promptBase.Length..], leftOfCursor[cursorBase.Length..], StringComparison.Ordinal)) return false;

        var last = promptBase[^1];
        if (cursorBase[^1] != last) return false;
        // The shared last character must be a prompt terminator, a glyph from PromptEndGlyphs, or
        // a private-use icon.
        if (last is not ('#' or '$' or '%' or '>')
            && !PromptEndGlyphs.Contains(last)
            && last is not (>= '\uE000' and <= '\uF8FF')) return false;

        // общие начало и конец двух строк.
        var prefixLength = 0;
        while (prefixLength < promptBase.Length && prefixLength < cursorBase.Length
               && promptBase[prefixLength] == cursorBase[prefixLength])
            prefixLength++;
        var suffixLength = 0;
        // The suffix is limited so that it never overlaps the common prefix in either string.
        while (suffixLength < promptBase.Length - prefixLength
               && suffixLength < cursorBase.Length - prefixLength
               && promptBase[^(suffixLength + 1)] == cursorBase[^(suffixLength + 1)])
            suffixLength++;

        // отличие расширяется до целых слов-путей.
        while (prefixLength > 0 && FolderChar(promptBase[prefixLength - 1])) prefixLength--;
        while (suffixLength > 0 && FolderChar(promptBase[^suffixLength])) suffixLength--;
        // A suffix of zero means the prompt terminator itself was part of a path word, so the two
        // lines cannot be matched.
        if (suffixLength == 0) return false;
        var promptMiddle = promptBase[prefixLength..^suffixLength];
        var cursorMiddle = cursorBase[prefixLength..^suffixLength];
        if (!promptMiddle.All(FolderChar) || !cursorMiddle.All(FolderChar)) return false;
        // A bare path difference with no fixed text before it is accepted only when both sides
        // look like rooted paths.
        return promptBase[..prefixLength].Trim().Length > 0 || (Rooted(promptMiddle) && Rooted(cursorMiddle));
    }

    // Убирает первую строку вывода, если это эхо самой команды.
    public static string StripEcho(string output, string command)
    {
        var eol = output.IndexOf('\n');
        var firstLine = eol < 0 ? output : output[..eol];
        // The comparison ignores surrounding whitespace, so a CR left on the echoed line still
        // matches.
        if (firstLine.Trim() != command.Trim()) return output;
        return eol < 0 ? "" : output[(eol + 1)..];
    }

    /// <summary>
    /// Оставляет начало (headBytes) и конец (tailBytes) строки в байтах UTF-8, середину заменяет
    /// отметкой о числе выкинутых байт. Границы не режут суррогатные пары и блоки закрытых ключей;
    /// начало хвоста по возможности подтягивается к началу строки.
    /// </summary>
    public static string Truncate(string s, int headBytes = 12288, int tailBytes = 4096)
    {
        headBytes = Math.Max(0, headBytes);
        tailBytes = Math.Max(0, tailBytes);
        var total = Encoding.UTF8.GetByteCount(s);
        // For example, 16384 bytes with the default budgets are returned unchanged, while 16385
        // bytes get cut.
        if (total <= headBytes + tailBytes) return s;
        var headEnd = Utf8PrefixEnd(s, headBytes);
        // The tail may never start before headEnd, so the two parts never overlap.
        var tailStart = Utf8SuffixStart(s, tailBytes, headEnd);
        void ExpandAcrossPem(int start, int end)
        {
            // Блок закрытого ключа не разрезается: граница уходит за его пределы.
            if (start < headEnd && headEnd < end) headEnd = start;
            if (start < tailStart && tailStart < end) tailStart = end;
        }
        // Pulling headEnd back and pushing tailStart forward can only shrink the kept text, never
        // split a key block.
        foreach (var (pemStart, pemEnd) in AiSecretRedactor.PrivateKeyBlocks(s)) ExpandAcrossPem(pemStart, pemEnd);
        // Хвост начинается с новой строки, если перевод строки есть в пределах 256 символов.
        var line = tailStart > headEnd && tailStart < s.Length
            ? s.IndexOf('\n', tailStart, Math.Min(256, s.Length - tailStart))
            : -1;
        // The tail is not moved when it already starts right after a newline.
        if (line >= 0 && s[tailStart - 1] != '\n') tailStart = line + 1;
        // The count is recomputed after adjustment, so it is the true number of bytes removed from
        // the middle.
        var omitted = total - Encoding.UTF8.GetByteCount(s.AsSpan(0, headEnd))
                            - Encoding.UTF8.GetByteCount(s.AsSpan(tailStart));
        return s[..headEnd] + $"\n… [{omitted} bytes omitted] …\n" + s[tailStart..];
    }
    // Наибольшее начало строки в пределах бюджета байт, по границе кодовой точки.
    private static int Utf8PrefixEnd(string value, int budget)
    {
        int i = 0, bytes = 0;
        while (i < value.Length)
        {
            // A lone surrogate is counted as one char; its UTF-8 size is whatever the encoder's
            // replacement gives.
            var next = char.IsHighSurrogate(value[i]) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]) ? 2 : 1;
            var size = Encoding.UTF8.GetByteCount(value.AsSpan(i, next));
            if (bytes + size > budget) break;
            bytes += size;
            i += next;
        }
        return i;
    }
    // Наибольший конец строки в пределах бюджета байт, не левее minimum, по границе кодовой точки.
    private static int Utf8SuffixStart(string value, int budget, int minimum)
    {
        int end = value.Length, bytes = 0;
        while (end > minimum)
        {
            var start = end - 1;
            // A surrogate pair is not split across minimum: the high half at minimum stays in the
            // head.
            if (char.IsLowSurrogate(value[start]) && start > minimum && char.IsHighSurrogate(value[start - 1])) start--;
            var size = Encoding.UTF8.GetByteCount(value.AsSpan(start, end - start));
            if (bytes + size > budget) break;
            bytes += size;
            end = start;
        }
        return end;
    }

    // Запросы ввода: «password… :», «passphrase… :», [y/n] и подобные.
    private static readonly Regex Prompt = new(
        @"(password[^\n]*:\s*$|passphrase[^\n]*:\s*$|\[y/n\]\s*:?\s*$|\[Y/n\]\s*:?\s*$|\[y/N\]\s*:?\s*$|\[yes/no\]\s*:?\s*$|\(yes/no(/\[fingerprint\])?\)\??\s*$|\(y/n\)\??\s*$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Хвост вывода ждёт ввода (пароль, подтверждение)? Проверяются последние 200 символов.
    /// </summary>
    public static bool LooksLikePrompt(string tail)
    {
        if (string.IsNullOrEmpty(tail)) return false;
        // Only the end of the text matters, since each pattern is anchored at the end.
        var recent = tail.Length > 200 ? tail[^200..] : tail;
        return Prompt.IsMatch(recent);
    }

    /// <summary>
    /// Хвост вывода заканчивается приглашением оболочки? Смотрится последняя строка из последних
    /// 400 символов: не длиннее 200 символов, не запрос ввода и не приглашение продолжения,
    /// оканчивается на #, $ или &gt; либо на % с пробелом после.
    /// </summary>
    public static bool LooksLikeShellPrompt(string tail)
    {
        if (string.IsNullOrEmpty(tail)) return false;
        var recent = tail.Length > 400 ? tail[^400..] : tail;
        // The last line is taken even when it is empty; a trailing newline means no prompt is
        // showing.
        var breakIndex = recent.LastIndexOfAny(['\n', '\r']);
        var current = breakIndex >= 0 ? recent[(breakIndex + 1)..] : recent;
        if (current.Length == 0 || current.Length > 200) return false;
        if (LooksLikePrompt(current)) return false;
        var stripped = current.TrimEnd();
        if (stripped.Length == 0) return false;
        if (stripped == ">" || ContinuationPrompt.IsMatch(stripped)) return false;
        var last = stripped[^1];
        if (last is '#' or '$' or '>') return true;
        // A % counts only with trailing whitespace, so text like "100%" is not taken for a prompt.
        return last == '%' && current.Length > stripped.Length;
    }
}
