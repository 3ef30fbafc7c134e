using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TerminalManager.Services.KeePass;

/// <summary>CSV imports from KeePass 1.x and KeePassXC. Only read here.</summary>
internal static class KeePassCsv
{
    /// <summary>Which CSV flavour the text is, judged by its header row — the two
    /// share a column separator and nothing else. Null when neither applies, so a
    /// file dropped on the wrong box is not misread.</summary>
    public static KeePassFormat? Detect(string text)
    {
        // Only the first record is read, so a header longer than 4096 characters is judged on the
        // part that fits.
        var first = FirstRecord(text);
        if (first == null) {
            return null;
        }
        // Header names compare case-insensitively, so a header written in any case still matches.
        var header = new HashSet<string>(first, System.StringComparer.OrdinalIgnoreCase);
        // The 1.x header is tested first, so a header holding both sets of names counts as 1.x.
        return header.Contains("Account") && header.Contains("Login Name") && header.Contains("Password")
            ? KeePassFormat.Csv1
            : header.Contains("Title") && header.Contains("Username") && header.Contains("Password")
                ? KeePassFormat.CsvXc
                : null;
    }

    /// <summary>
    /// The order here is the order the entry fields are filled in below; the indexes into this
    /// array depend on it.
    /// </summary>
    private static readonly string[] KeePass1Header = { "Account", "Login Name", "Password", "Web Site", "Comments" };

    /// <summary>A KeePass 1.x export: <c>"Account","Login Name","Password","Web Site","Comments"</c>.
    /// It escapes with backslash, not by doubling — <c>\"</c> and <c>\\</c>.</summary>
    public static List<KeePassEntry> ReadKeePass1(string text)
    {
        var rows = ParseBackslashEscaped(text);
        var entries = new List<KeePassEntry>();
        if (rows.Count == 0) {
            return entries;
        }

        var header = rows[0];
        // If a header name repeats, the last column with that name wins, because later indexes
        // overwrite earlier ones.
        var columns = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        // A row shorter than the header gives "" for the missing columns instead of throwing.
        string Field(List<string> record, string name) => columns.TryGetValue(name, out var i) && i < record.Count ? record[i] : "";
        for (var i = 0; i < header.Count; i++) {
            columns[header[i].Trim()] = i;
        }
        // The two checks here are looser than Detect, so a file without "Login Name" still imports
        // with empty user names.
        if (!columns.ContainsKey("Account") || !columns.ContainsKey("Password")) {
            throw new KeePassFormatException("Not a KeePass CSV 1.x file: header row missing.");
        }
        for (var row = 1; row < rows.Count; row++) {
            var record = rows[row];
            // A row with one empty field is a blank line and is skipped rather than becoming an
            // empty entry.
            if (record.Count == 1 && record[0].Length == 0) {
                continue;
            }
            entries.Add(new KeePassEntry {
                Title = Field(record, KeePass1Header[0]),
                UserName = Field(record, KeePass1Header[1]),
                Password = Field(record, KeePass1Header[2]),
                Url = Field(record, KeePass1Header[3]),
                Notes = Field(record, KeePass1Header[4])
            });
        }
        return entries;
    }

    /// <summary>Records are split on a newline that sits outside quotes, the
    /// inside of a quoted field is text raw, and <c>\x</c> inside it is the two
    /// characters <c>\</c> and <c>x</c> — the backslash escapes only a quote or
    /// a backslash, nothing else.</summary>
    internal static List<List<string>> ParseBackslashEscaped(string text)
    {
        var records = new List<List<string>>();
        var fields = new List<string>();
        var current = new StringBuilder();
        void EndField()
        {
            fields.Add(current.ToString());
            current.Clear();
        }
        void EndRecord()
        {
            EndField();
            // A row of commas only, such as ",,", has more than one field and is kept as a record.
            if (fields.Count > 1 || fields[0].Length > 0) { // a completely empty row is skipped
                records.Add(fields);
            }
            fields = new List<string>();
        }
        var i = 0;
        while (i < text.Length) {
            if (text[i] == '"') { // a quoted field: raw until the quote that is not escaped
                i++;
                var closed = false;
                while (i < text.Length) {
                    var c = text[i];
                    // A backslash before anything other than a quote or a backslash falls through
                    // and is kept literally. For example, \n stays as the two characters \ and n.
                    if (c == '\\' && i + 1 < text.Length && (text[i + 1] == '"' || text[i + 1] == '\\')) {
                        current.Append(text[i + 1]);
                        i += 2;
                        continue;
                    }
                    if (c == '"') {
                        i++;
                        closed = true;
                        break;
                    }
                    current.Append(c);
                    i++;
                }
                if (!closed) {
                    throw new KeePassFormatException("The CSV is damaged: a quoted value is not closed.");
                }
                // anything after a quoted field up to the next comma or line end is dropped
                while (i < text.Length && text[i] != ',' && text[i] != '\n' && text[i] != '\r') {
                    i++;
                }
            } else {
                while (i < text.Length && text[i] != ',' && text[i] != '\n' && text[i] != '\r') {
                    current.Append(text[i]);
                    i++;
                }
            }
            // At the end of the text the loop stops without closing the field; the check after the
            // loop closes it.
            if (i >= text.Length) {
                break;
            }
            if (text[i] == ',') {
                EndField();
                i++;
            } else {
                // CRLF, a lone CR and a lone LF each end one record, so CRLF never yields an extra
                // empty row.
                if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') {
                    i++;
                }
                i++;
                EndRecord();
            }
        }
        // A trailing newline has already closed the last record, so nothing is added twice here.
        if (current.Length > 0 || fields.Count > 0) {
            EndRecord();
        }
        return records;
    }

    /// <summary>A KeePassXC export: plain RFC 4180 CSV with a header row and one row
    /// per entry.</summary>
    public static List<KeePassEntry> ReadKeePassXc(string text)
    {
        var rows = ParseRfc4180(text);
        var entries = new List<KeePassEntry>();
        if (rows.Count == 0) {
            return entries;
        }

        var header = rows[0];
        var columns = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        // A missing column, such as TOTP in older exports, reads as "".
        string Field(List<string> record, string name) => columns.TryGetValue(name, out var i) && i < record.Count ? record[i] : "";
        for (var i = 0; i < header.Count; i++) {
            columns[header[i].Trim()] = i;
        }
        if (!columns.ContainsKey("Title") || !columns.ContainsKey("Password")) {
            throw new KeePassFormatException("Not a KeePassXC CSV file: header row missing.");
        }
        for (var row = 1; row < rows.Count; row++) {
            var record = rows[row];
            // This has the same blank-row rule as the 1.x reader.
            if (record.Count == 1 && record[0].Length == 0) {
                continue;
            }
            entries.Add(new KeePassEntry {
                GroupPath = GroupPathOf(Field(record, "Group")),
                Title = Field(record, "Title"),
                UserName = Field(record, "Username"),
                Password = Field(record, "Password"),
                Url = Field(record, "URL"),
                Notes = Field(record, "Notes"),
                Otp = Field(record, "TOTP")
            });
        }
        return entries;
    }

    /// <summary>KeePassXC exports <c>Root/Group/Sub</c> and the root group rarely has
    /// a name, so it is dropped; the rest is joined with backslashes.</summary>
    internal static string GroupPathOf(string group)
    {
        // Empty segments are dropped and each segment is trimmed. For example, "Root//Mail / Work"
        // gives parts Root, Mail and Work, which join to "Mail\\Work".
        var parts = group.Split('/', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        // A lone "Root", or an empty group, gives "", which is a top-level entry.
        return parts.Length > 1 ? string.Join("\\", parts, 1, parts.Length - 1) : "";
    }

    /// <summary>RFC 4180: a quoted field may hold the separator, a line break and
    /// <c>""</c> as an escaped quote; anything else is the field raw. Throws <see cref="KeePassFormatException"/>
    /// on a quote left open at the end of the text or on text after a closing quote,
    /// unless <paramref name="partial"/> is set.</summary>
    internal static List<List<string>> ParseRfc4180(string text, bool partial = false, System.Func<System.Exception>? damaged = null)
    {
        var records = new List<List<string>>();
        var fields = new List<string>();
        var current = new StringBuilder();
        var inQuote = false;
        var wasQuoted = false;
        var blank = true; // nothing but spaces and tabs since the last separator
        // A caller can supply its own exception to throw for a damaged file; otherwise the format
        // error is used.
        System.Exception Damaged() => damaged?.Invoke()
            ?? new KeePassFormatException("The CSV is damaged: a quoted value is not closed.");
        void EndField()
        {
            fields.Add(current.ToString());
            current.Clear();
            blank = true;
        }
        void EndRecord()
        {
            EndField();
            if (fields.Count > 1 || fields[0].Length > 0) { // a completely empty row is skipped
                records.Add(fields);
            }
            fields = new List<string>();
        }
        for (var i = 0; i < text.Length; i++) {
            var c = text[i];
            // Inside quotes, commas and line breaks are literal text. A quote closes the field
            // unless it is doubled.
            if (inQuote) {
                if (c == '"') {
                    if (i + 1 < text.Length && text[i + 1] == '"') {
                        current.Append('"');
                        i++;
                    } else {
                        inQuote = false;
                        wasQuoted = true;
                    }
                } else {
                    current.Append(c);
                }
            } else if (c == '"' && !wasQuoted && blank) {
                // a quote after leading spaces or tabs opens the field; those spaces are dropped
                current.Clear();
                inQuote = true;
            } else if (c == ',') {
                EndField();
                wasQuoted = false;
            } else if (c == '\n') {
                EndRecord();
                wasQuoted = false;
            } else if (c == '\r') {
                if (i + 1 < text.Length && text[i + 1] == '\n') {
                    i++;
                }
                EndRecord();
                wasQuoted = false;
            } else if (wasQuoted && c is not '\t' and not ' ' && !partial) {
                throw Damaged();
            } else if (!wasQuoted) {
                current.Append(c);
                if (c is not '\t' and not ' ') {
                    blank = false;
                }
            }
        }
        // In partial mode the text may have been cut off inside a quote, so an open quote at the
        // end is not an error.
        if (inQuote && !partial) {
            throw Damaged();
        }
        if (current.Length > 0 || fields.Count > 0) {
            EndRecord();
        }
        return records;
    }

    /// <summary><see cref="Detect"/> reads the first record only, so only the first
    /// 4096 characters are parsed, leniently.</summary>
    private static List<string>? FirstRecord(string text)
    {
        // The text is cut at 4096 characters, which may fall inside a field, so partial mode is
        // needed.
        var records = ParseRfc4180(text.Length > 4096 ? text[..4096] : text, partial: true);
        return records.Count > 0 ? records[0] : null;
    }
}
