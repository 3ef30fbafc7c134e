using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace TerminalManager.Services.WinRm.Psrp;

/// <summary>
/// One host call from the server's script, decoded from the CLIXML that arrived where command output
/// should be.
/// </summary>
public readonly record struct PsrpHostCall(long CallId, int Method, XElement? Parameters)
{
    /// <summary>-100: the ci value of a remote call that does not want an answer.</summary>
    public const long VoidCallId = -100;

    /// <summary>The RemoteHostMethodId values of the calls handled here.</summary>
    public const int ReadLineMethod = 11;
    public const int ReadLineAsSecureStringMethod = 12;
    public const int PromptMethod = 23;
    public const int PromptForCredentialMethod = 24;
    public const int PromptForCredential2Method = 25;
    public const int PromptForChoiceMethod = 26;
    public const int Write1Method = 13;
    public const int Write2Method = 14;
    public const int WriteLine1Method = 15;
    public const int WriteLine2Method = 16;
    public const int WriteLine3Method = 17;
    public const int WriteErrorLineMethod = 18;
    public const int WriteDebugLineMethod = 19;
    public const int WriteVerboseLineMethod = 21;
    public const int WriteWarningLineMethod = 22;

    /// <summary>The T chain of a PSCredential as the server serializes one, for answering with it.</summary>
    private const string CredentialType =
        """<TN RefId="1"><T>System.Management.Automation.PSCredential</T><T>System.Object</T></TN>""";

    /// <summary>Whether the server waits for an answer to this call.</summary>
    public bool NeedsAnswer => CallId != VoidCallId;

    /// <summary>
    /// The call in the CLIXML, or null when it holds no call or does not hold together as XML.
    /// </summary>
    public static PsrpHostCall? Parse(string clixml)
    {
        XElement? root;
        try
        {
            // A payload that is not well-formed XML counts as no call, so the caller can treat it
            // as ordinary output.
            root = WinRmProtocol.ParseXml(WinRmProtocol.Sanitize(clixml)).Root;
        }
        catch (System.Xml.XmlException) { return null; }
        if (root == null) return null;

        // The members sit in an MS element, or directly under the root.
        var ms = (root.Elements().FirstOrDefault(x => x.Name.LocalName == "MS") ?? root).Elements().ToList();
        var ci = ms.FirstOrDefault(x => (string?)x.Attribute("N") == "ci");
        var mi = ms.FirstOrDefault(x => (string?)x.Attribute("N") == "mi");
        // Both the call id and the method id are required; without them no answer could be
        // addressed.
        if (ci is null || mi is null) return null;
        if (!long.TryParse(ci.Value, out long callId)) return null;
        // The method id is the I32 inside mi, not mi's own text, which would also hold the type
        // names and ToString.
        if (!int.TryParse(mi.Elements().FirstOrDefault(x => x.Name.LocalName == "I32")?.Value, out int method))
            return null;

        // mp may be absent; Parameters is then null and the readers below yield nothing.
        return new PsrpHostCall(callId, method,
            ms.FirstOrDefault(x => (string?)x.Attribute("N") == "mp"));
    }

    /// <summary>
    /// The question as text for the console: the first two string arguments, then the user name or
    /// password line of a credential request, or the names of the fields asked for and the choices.
    /// </summary>
    public string QuestionText()
    {
        if (Parameters == null) return "";
        var lines = new List<string>();
        // Only the first two strings, the caption and the message, form the question; later
        // strings such as a supplied user name are not shown.
        foreach (var que in Arguments().Where(x => x.Name.LocalName == "S").Take(2))
            if (que.Value.Trim().Length > 0) lines.Add(PsrpClixml.Unescape(que.Value.Trim()));

        // A credential is asked for its user name, unless the call brought one along.
        if (AsksForCredential())
        {
            // When the call already names the user, only the password is left to ask for.
            lines.Add(SuppliedUserName().Length > 0 ? "Password: " : "User name: ");
            return string.Join("\n", lines);
        }

        // Each field a prompt asks for, by its name. Only the element that NAMES a parameter
        // carries N="name"; the parameterType one holds the type.
        foreach (var name in Parameters.Descendants().Where(x => (string?)x.Attribute("N") == "name"))
            if (name.Value.Trim().Length > 0) lines.Add(PsrpClixml.Unescape(name.Value.Trim()) + ": ");

        // The choices follow the question, without their hotkey markers.
        if (Method == PromptForChoiceMethod)
        {
            var labels = Labels().Where(l => l.Trim().Length > 0).ToList();
            // The ampersand is dropped from each label, so "&Yes" shows as [Yes].
            if (labels.Count > 0) lines.Add("[" + string.Join("] [", labels.Select(c => c.Replace("&", ""))) + "] ");
        }

        return string.Join("\n", lines);
    }

    /// <summary>Whether the answer is a secret: a SecureString or a credential.</summary>
    public bool AsksForSecret()
        => Method is ReadLineAsSecureStringMethod
                  or PromptForCredentialMethod
                  or PromptForCredential2Method
           || (Parameters?.Descendants().Any(x =>
                   (string?)x.Attribute("N") is "parameterTypeName" or "parameterTypeFullName"
                   && (x.Value.Contains("SecureString", StringComparison.Ordinal)
                       || x.Value.Contains("PSCredential", StringComparison.Ordinal))) ?? false);

    /// <summary>The name of the parameter a prompt is for, if the call gave one.</summary>
    public string FieldName()
        => PsrpClixml.Unescape(Parameters?.Descendants()
            .FirstOrDefault(x => (string?)x.Attribute("N") == "name")?.Value ?? "");

    /// <summary>The choice labels of a PromptForChoice; an ampersand marks the hotkey.</summary>
    public IReadOnlyList<string> Labels()
        => Parameters?.Descendants().Where(x => (string?)x.Attribute("N") == "label")
               .Select(x => PsrpClixml.Unescape(x.Value)).ToList() ?? (IReadOnlyList<string>)Array.Empty<string>();

    /// <summary>The 0-based default choice; 0 when the server did not say one or named no choices.</summary>
    public int DefaultChoice()
    {
        // The default index is the last I32 argument; an index outside the labels falls back to 0,
        // so a refusal always names an existing choice.
        var last = Arguments().LastOrDefault(x => x.Name.LocalName == "I32");
        return int.TryParse(last?.Value, out int value) && value >= 0 && value < Labels().Count ? value : 0;
    }

    private IEnumerable<XElement> Arguments()
        => Parameters?.Elements().FirstOrDefault(x => x.Name.LocalName == "LST")?.Elements()
           ?? Enumerable.Empty<XElement>();

    /// <summary>A call that writes to the host's console and wants no answer.</summary>
    public bool IsHostWrite
        => Method is >= Write1Method and <= WriteLine3Method
           or WriteErrorLineMethod or WriteDebugLineMethod or WriteVerboseLineMethod or WriteWarningLineMethod;

    /// <summary>The stream and the printed form of Write-Debug, Write-Verbose and Write-Warning.</summary>
    public (PsrpClixml.Stream Stream, string Text)? StreamLine
    {
        get
        {
            // Only warning, verbose and debug lines map to a stream; every other method yields
            // null, so the caller can tell them apart from plain writes.
            var line = Method switch
            {
                WriteWarningLineMethod => (PsrpClixml.Stream.Warning, "WARNING: "),
                WriteVerboseLineMethod => (PsrpClixml.Stream.Verbose, "VERBOSE: "),
                WriteDebugLineMethod => (PsrpClixml.Stream.Debug, "DEBUG: "),
                _ => ((PsrpClixml.Stream Stream, string Tag)?)null,
            };
            if (line is null) return null;
            // The text here is normalized rather than unescaped, so it can be compared with the
            // same line when it comes back as a record.
            string text = Arguments().LastOrDefault(x => x.Name.LocalName == "S")?.Value ?? "";
            return (line.Value.Stream, line.Value.Tag + PsrpClixml.Normalize(text));
        }
    }

    /// <summary>
    /// What a host write puts on the console, in the colours the caller asked for.
    /// </summary>
    public string RenderWrite()
    {
        var arguments = Arguments().ToList();
        var last = arguments.LastOrDefault(x => x.Name.LocalName == "S");
        string text = last != null ? PsrpClixml.Unescape(last.Value) : "";
        // The error, debug, verbose and warning lines get fixed colours and prefixes.
        string? rendered = Method switch
        {
            WriteErrorLineMethod => "\u001b[91m" + text + "\u001b[0m\r\n",
            WriteDebugLineMethod => "\u001b[95mDEBUG: " + text + "\u001b[0m\r\n",
            WriteVerboseLineMethod => "\u001b[96mVERBOSE: " + text + "\u001b[0m\r\n",
            WriteWarningLineMethod => "\u001b[93mWARNING: " + text + "\u001b[0m\r\n",
            _ => null,
        };
        // Fixed-colour lines end in a reset and CRLF, and the colour arguments are not read for
        // them.
        if (rendered != null) return rendered;
        var builder = new System.Text.StringBuilder();
        // Only Write2 and WriteLine3 carry colours, foreground first and background second.
        if (Method is Write2Method or WriteLine3Method)
        {
            // A colour arrives as a bare I32 or wrapped in an object holding one; anything
            // unreadable becomes -1, which Ansi renders as nothing.
            var colours = arguments.Where(x => x.Name.LocalName != "S")
                .Select(x => x.Name.LocalName == "I32" ? x : x.Elements().FirstOrDefault(e => e.Name.LocalName == "I32"))
                .Select(x => x is not null && int.TryParse(x.Value, out int v) ? v : -1).ToList();
            if (colours.Count > 0) builder.Append(Ansi(colours[0], false));
            if (colours.Count > 1) builder.Append(Ansi(colours[1], true));
        }
        // The reset follows the text only when a colour was emitted, so plain writes stay free of
        // escape codes.
        bool coloured = builder.Length > 0;
        builder.Append(text);
        if (coloured) builder.Append("\u001b[0m");
        // Write1 and Write2 leave the cursor on the line; only the WriteLine variants end it.
        if (Method is WriteLine1Method or WriteLine2Method or WriteLine3Method) builder.Append("\r\n");
        return builder.ToString();
    }

    /// <summary>The ConsoleColor order the host hands over, as the ANSI SGR codes for the same colours.</summary>
    private static string Ansi(int consoleColor, bool background)
    {
        // ConsoleColor order: the dark colours first, then their bright halves.
        int[] sgr = { 30, 34, 32, 36, 31, 35, 33, 37, 90, 94, 92, 96, 91, 95, 93, 97 };
        if (consoleColor < 0 || consoleColor >= sgr.Length) return "";
        // Background codes are the foreground codes plus 10, so index 12 gives 91 as text and 101
        // as background.
        return "\u001b[" + (sgr[consoleColor] + (background ? 10 : 0)) + "m";
    }

    /// <summary>
    /// The answer echoes the call id and method id with no mr member, for calls whose result is
    /// void.
    /// </summary>
    public string VoidAnswer() => Header() + "</MS></Obj>";

    private string Header()
        => $"<Obj RefId=\"0\"><MS><I64 N=\"ci\">{CallId}</I64>"
            + $"<Obj RefId=\"1\" N=\"mi\"><I32>{Method}</I32>"
            + "<TN RefId=\"0\"><T>System.Management.Automation.Remoting.RemoteHostMethodId</T>"
            + "<T>System.Enum</T><T>System.ValueType</T><T>System.Object</T></TN>"
            + $"<ToString>{Method}</ToString></Obj>";

    /// <summary>
    /// The text is escaped, so characters that are special in XML reach the server as content.
    /// </summary>
    public string LineAnswer(string text)
        => Header() + $"<S N=\"mr\">{PsrpClixml.EscapeText(text)}</S></MS></Obj>";

    /// <summary>Whether the call asks for a credential, itself or as a prompt's field.</summary>
    public bool AsksForCredential()
        => Method is PromptForCredentialMethod or PromptForCredential2Method
           || (Parameters?.Descendants().Any(x =>
                   (string?)x.Attribute("N") is "parameterTypeName" or "parameterTypeFullName"
                   && x.Value.Contains("PSCredential", StringComparison.Ordinal)) ?? false);

    /// <summary>The user name the call brought with it, for where it asks only for the password.</summary>
    public string SuppliedUserName()
        => Method is PromptForCredentialMethod or PromptForCredential2Method
            ? PsrpClixml.Unescape(Arguments().Where(x => x.Name.LocalName == "S").Skip(2).FirstOrDefault()?.Value ?? "")
            : "";

    /// <summary>A credential as the answer: itself for PromptForCredential, in a prompt's dictionary otherwise.</summary>
    public string CredentialAnswer(string userName, string protectedBase64)
    {
        // The password is placed as given, without escaping; it is expected to be protected base64
        // already.
        string credential = $"{CredentialType}<Props><S N=\"UserName\">{PsrpClixml.EscapeText(userName)}</S>"
            + $"<SS N=\"Password\">{protectedBase64}</SS></Props>";

        // A prompt reads the credential from a dictionary, under the name of its field.
        if (Method is not PromptForCredentialMethod and not PromptForCredential2Method)
            return Header()
                + $"<Obj RefId=\"2\" N=\"mr\"><TN RefId=\"1\"><T>System.Collections.Hashtable</T><T>System.Object</T></TN>"
                + $"<DCT><En><S N=\"Key\">{PsrpClixml.EscapeText(FieldName())}</S><Obj RefId=\"3\" N=\"Value\">"
                + $"{CredentialType.Replace("RefId=\"1\"", "RefId=\"2\"")}<Props><S N=\"UserName\">{PsrpClixml.EscapeText(userName)}</S>"
                + $"<SS N=\"Password\">{protectedBase64}</SS></Props></Obj></En></DCT></Obj></MS></Obj>";
        // PromptForCredential returns the credential object itself as mr, not wrapped in a
        // dictionary.
        return Header() + $"<Obj RefId=\"2\" N=\"mr\">{credential}</Obj></MS></Obj>";
    }

    /// <summary>A secret, as the dictionary a prompt reads its field from, under the field's name.</summary>
    public string SecretAnswer(string field, string protectedBase64)
        => Header()
            + $"<Obj RefId=\"2\" N=\"mr\"><TN RefId=\"1\"><T>System.Collections.Hashtable</T><T>System.Object</T></TN>"
            + $"<DCT><En><S N=\"Key\">{PsrpClixml.EscapeText(field)}</S>"
            + $"<SS N=\"Value\">{protectedBase64}</SS></En></DCT></Obj></MS></Obj>";

    /// <summary>A line of text, as the dictionary a prompt reads its field from.</summary>
    public string PromptAnswer(string field, string text)
        => Header()
            + $"<Obj RefId=\"2\" N=\"mr\"><TN RefId=\"1\"><T>System.Collections.Hashtable</T><T>System.Object</T></TN>"
            + $"<DCT><En><S N=\"Key\">{PsrpClixml.EscapeText(field)}</S>"
            + $"<S N=\"Value\">{PsrpClixml.EscapeText(text)}</S></En></DCT></Obj></MS></Obj>";

    /// <summary>The index of the chosen hotkey, an Int32 as PromptForChoice returns it.</summary>
    public string ChoiceAnswer(int index)
        => Header() + $"<I32 N=\"mr\">{index}</I32></MS></Obj>";

    /// <summary>
    /// What answering was refused gives back, shaped the way each method's reader expects: an empty
    /// dictionary for the prompts, the default for a choice, and nothing at all for the rest.
    /// </summary>
    public string Refusal()
        => Method switch
        {
            PromptMethod => Header()
                + "<Obj RefId=\"2\" N=\"mr\"><TN RefId=\"1\"><T>System.Collections.Hashtable</T><T>System.Object</T></TN>"
                + "<DCT /></Obj></MS></Obj>",
            PromptForChoiceMethod => ChoiceAnswer(DefaultChoice()),
            _ => Header() + "<Nil N=\"mr\" /></MS></Obj>",
        };
}
