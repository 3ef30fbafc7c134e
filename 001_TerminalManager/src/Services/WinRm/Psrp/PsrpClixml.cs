namespace TerminalManager.Services.WinRm.Psrp;

using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// The wire format inside the SOAP: CLIXML. Every PSRP message body is one <Objs> document whose <S> children are the strings, and the
/// strings escape the characters XML 1.0 cannot carry with _xHHHH_. Elements are looked up by their property name (the N attribute)
/// among the descendants rather than by tag path. The constants are the state values the server serialises.
/// </summary>
public static class PsrpClixml
{
    /// <summary>0 NotStarted, 1 Opening, PoolOpened - the state the pool document carries.</summary>
    public const int PoolOpened = 2;
    /// <summary>PoolClosed.</summary>
    public const int PoolClosed = 3;
    /// <summary>PoolClosing.</summary>
    public const int PoolClosing = 4;
    /// <summary>PoolBroken.</summary>
    public const int PoolBroken = 5;

    public enum State { NotStarted, Running, Stopping, Stopped, Completed, Failed }
    public enum Stream { Output, Error, Warning, Verbose, Debug, Information }

    /// <summary>An output or a record message, as display text; null for the source's other messages.</summary>
    public static (Stream Stream, string Text)? Display(PsrpMessageType type, string clixml) => type switch
    {
        PsrpMessageType.PipelineOutput => OutputText(clixml) is { } output ? (Stream.Output, output) : null,
        PsrpMessageType.ErrorRecord => ErrorText(clixml) is { } error ? (Stream.Error, error) : null,
        PsrpMessageType.DebugRecord or PsrpMessageType.VerboseRecord or PsrpMessageType.WarningRecord or PsrpMessageType.InformationRecord =>
            RecordText(type, clixml) is { } text ? (type switch
            {
                PsrpMessageType.WarningRecord => Stream.Warning,
                PsrpMessageType.VerboseRecord => Stream.Verbose,
                PsrpMessageType.DebugRecord => Stream.Debug,
                _ => Stream.Information,
            }, text) : null,
        _ => null,
    };

    /// <summary>The string an output object carries - its first string element, else its ToString.</summary>
    public static string? OutputText(string clixml)
    {
        if (TryParse(clixml) is not { } doc) return null;
        // The root may itself be the string, which happens when the output is a bare string and
        // not a wrapped object.
        var shell = doc.Name.LocalName == "S" ? doc : doc.Descendants().FirstOrDefault(x => x.Name.LocalName == "S");
        // An object with no string child falls back to its ToString, searched across the whole
        // tree.
        shell ??= doc.Descendants().FirstOrDefault(x => x.Name.LocalName == "ToString");
        return shell is null ? null : Unescape(shell.Value);
    }

    /// <summary>A thrown error rendered the way a console shows it: the message, then where it was thrown.</summary>
    public static string? ErrorText(string clixml)
    {
        if (TryParse(clixml) is not { } doc) return null;
        // The exception's Message comes first. The record's own ToString is next, and after that
        // any ToString element at all.
        var message = Named(doc, "Exception") is { } exception ? Named(exception, "Message") : null;
        message ??= Named(doc, "ToString");
        message ??= doc.Descendants().FirstOrDefault(x => x.Name.LocalName == "ToString");
        if (message is null) return null;
        var text = Normalize(message.Value);
        // The position text is appended only when it is not empty after trimming, so a blank
        // second line never shows.
        var position = Named(doc, "InvocationInfo") is { } info ? Named(info, "PositionMessage") : null;
        if (position is not null)
        {
            var at = Normalize(position.Value);
            if (at.Length > 0) text += "\n" + at;
        }
        return text;
    }

    /// <summary>The text a record object carries - the MessageData's Message, else the InformationalRecord_Message, prefixed by the stream's label.</summary>
    public static string? RecordText(PsrpMessageType type, string clixml)
    {
        if (TryParse(clixml) is not { } doc) return null;
        // The Message under MessageData comes first; the informational message or the document's
        // ToString is used only when MessageData has neither.
        var message = Named(doc, "MessageData") is { } data
            ? Named(data, "Message") ?? ToStringOf(data)
            : null;
        message ??= Named(doc, "InformationalRecord_Message") ?? ToStringOf(doc);
        var text = message is null ? null : Normalize(message.Value);
        // A record whose text is empty after trimming counts as nothing to display, and no bare
        // label is shown.
        if (string.IsNullOrEmpty(text)) return null;
        return type switch
        {
            PsrpMessageType.WarningRecord => "WARNING: " + text,
            PsrpMessageType.VerboseRecord => "VERBOSE: " + text,
            PsrpMessageType.DebugRecord => "DEBUG: " + text,
            _ => text,
        };
    }

    /// <summary>True when the record was written with PSHOST among its tags - the host's own writing.</summary>
    public static bool IsWrittenByHost(string clixml)
    {
        if (TryParse(clixml) is not { } doc) return false;
        var tags = Named(doc, "Tags");
        // The tag must equal PSHOST exactly, ordinal and case-sensitive.
        return tags is not null && tags.Descendants().Any(x => x.Name.LocalName == "S" && x.Value == "PSHOST");
    }

    /// <summary>
    /// Direct children are tried first, so the object's own ToString is found ahead of a ToString
    /// nested deeper.
    /// </summary>
    private static XElement? ToStringOf(XElement parent)
        => parent.Elements().FirstOrDefault(x => x.Name.LocalName == "ToString")
           ?? parent.Descendants().FirstOrDefault(x => x.Name.LocalName == "ToString");

    /// <summary>A pipeline state message's carried state and, when it failed, the serialised record's rendering.</summary>
    public static (State State, string? Error) PipelineState(string clixml)
    {
        if (TryParse(clixml) is not { } doc) return (State.Running, null);
        // Matches on the N attribute, like Named.
        var state = doc.Descendants().FirstOrDefault(x => (string?)x.Attribute("N") == "PipelineState");
        // A missing or non-numeric state reads as Running, so a pipeline never looks finished
        // because of a bad message.
        var value = state is not null && int.TryParse(state.Value, out var s) ? s : (int)State.Running;
        // The error is rendered only for Failed; a Stopped pipeline carries no text.
        return ((State)value, value == (int)State.Failed ? ErrorText(clixml) : null);
    }

    /// <summary>A pool state message's carried state (0..5: NotStarted, Opening, Opened, Closed, Closing, Broken), with the rendered exception when the message carries one.</summary>
    public static (int? State, string? Error) PoolState(string clixml)
    {
        if (TryParse(clixml) is not { } doc) return (null, null);
        var state = Named(doc, "RunspaceState");
        // A message with no readable RunspaceState gives no state and no error, even when it
        // carries an exception.
        return state is not null && int.TryParse(state.Value, out var s)
            ? (s, Named(doc, "ExceptionAsErrorRecord") is null ? null : ErrorText(clixml))
            : (null, null);
    }

    /// <summary>Stopped, Completed, and Failed - the terminal pipeline states.</summary>
    public static bool IsFinished(State state) => state is State.Completed or State.Failed or State.Stopped;

    /// <summary>Unescapes, collapses the line endings to newlines, and trims the end.</summary>
    internal static string Normalize(string value)
        => Unescape(value).Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd();

    /// <summary>The descendant carrying this property name - an element's N attribute in CLIXML, not its tag.</summary>
    private static XElement? Named(XElement parent, string name)
        => parent.Descendants().FirstOrDefault(x => (string?)x.Attribute("N") == name);

    /// <summary>Parses a message body through the protocol layer's parser; a document it rejects parses to null.</summary>
    private static XElement? TryParse(string clixml)
    {
        // Only XmlException is caught; any other exception from the protocol parser reaches the
        // caller.
        try { return WinRmProtocol.ParseXml(WinRmProtocol.Sanitize(clixml)).Root; }
        catch (XmlException) { return null; }
    }

    /// <summary>A reserved character as CLIXML writes it: _x followed by four upper-case hex digits, then an underscore. Tab, newline, and carriage return are passed through as themselves.</summary>
    public static string EscapeText(string value)
    {
        var escaped = new StringBuilder(value.Length + 16);
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
            {
                escaped.Append(c).Append(value[++i]); // a supplementary code point is not one reserved character
                continue;
            }
            // Lone surrogates, U+FFFE, U+FFFF and control characters other than tab, newline and
            // carriage return cannot appear in XML 1.0, so they are escaped; U+0001 becomes
            // "_x0001_".
            var reserved = char.IsSurrogate(c) || c == '\uFFFE' || c == '\uFFFF'
                || (c < 0x20 && c != '\t' && c != '\n' && c != '\r');
            if (reserved) escaped.Append("_x").Append(((int)c).ToString("X4")).Append('_');
            else if (c == '_' && StartsAnEscape(value, i))
                // An ordinary underscore that would open an escape sequence is itself escaped.
                escaped.Append("_x005F_");
            else escaped.Append(c);
        }
        // XText turns &, < and > into entities, so the result goes into element content as it is.
        // The _x escapes are applied before this step, so the entities are never escaped again.
        return new XText(escaped.ToString()).ToString(); // the reserved XML characters become entities
    }

    /// <summary>True when the underscore opens an escape - "_x" (or "_X") followed by four or eight hex digits of either case and a closing underscore.</summary>
    private static bool StartsAnEscape(string text, int at)
    {
        // An underscore at the last position, or one not followed by x or X, can never open an
        // escape and is written unchanged.
        if (at + 1 >= text.Length || text[at + 1] is not ('X' or 'x')) return false;
        var digits = 0;
        var end = at + 2;
        // Stops at eight digits so a longer hex run cannot count as an escape; five, six or seven
        // digits before the underscore do not match either.
        while (end < text.Length && digits < 8 && char.IsAsciiHexDigit(text[end])) { digits++; end++; }
        return digits is 4 or 8 && end < text.Length && text[end] == '_';
    }

    /// <summary>The inverse: _xHHHH_ back to the character. A sequence that does not name a character is left as it is.</summary>
    public static string Unescape(string text)
    {
        var at = text.IndexOf("_x", StringComparison.Ordinal);
        if (at < 0) return text;
        var result = new StringBuilder(text.Length);
        var written = 0;
        while (at >= 0)
        {
            result.Append(text, written, at - written);
            // Needs seven characters from at: "_x", four hex digits and the closing underscore;
            // "_x0041_" at index 0 gives 'A' and resumes at 7. An eight-digit sequence fails this
            // check and is kept as text.
            if (at + 7 <= text.Length && text[at + 6] == '_'
                && ushort.TryParse(text.AsSpan(at + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code))
            { result.Append((char)code); written = at + 7; }
            else
            { result.Append("_x"); written = at + 2; } // not an escape: the two characters stand for themselves, and the scan carries on after them
            at = text.IndexOf("_x", written, StringComparison.Ordinal);
        }
        result.Append(text, written, text.Length - written);
        return result.ToString();
    }
}
