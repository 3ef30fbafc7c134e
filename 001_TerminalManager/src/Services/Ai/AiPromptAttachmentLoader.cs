using System.IO.Compression;
using System.Text;
using System.Xml;
using TerminalManager.Localization;

namespace TerminalManager.Services.Ai;

/// <summary>
/// Reads a file the operator attaches to a message: images and PDF files as bytes for the
/// provider, a Word document as its text, and text files as text. Anything else, an empty file or
/// one over the size limit is refused with a message for the user.
/// </summary>
public static class AiPromptAttachmentLoader
{
    /// <summary>
    /// 20 × 1024 × 1024 = 20,971,520 bytes for images, PDF files and Word documents. Text files get
    /// 2 MB, since their whole content goes into the message as text.
    /// </summary>
    private const long MaxBinaryBytes = 20L * 1024 * 1024;
    private const long MaxTextBytes = 2L * 1024 * 1024;

    private static readonly Dictionary<string, string> Binary = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".gif"] = "image/gif",
        [".webp"] = "image/webp", [".pdf"] = "application/pdf",
    };

    // The text types the attachment picker offers.
    private static readonly HashSet<string> TextTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".log", ".conf", ".config", ".cfg", ".ini", ".json", ".xml", ".yaml", ".yml", ".toml", ".env",
        ".properties", ".csv", ".md", ".sh", ".bash", ".zsh", ".ps1", ".psm1", ".bat", ".cmd", ".sql", ".service",
        ".socket", ".timer", ".htaccess", ".cs", ".csproj", ".ts", ".tsx", ".js", ".jsx", ".py", ".php", ".go",
        ".rs", ".java", ".kt", ".swift", ".html", ".css", ".rtf",
    };

    public static AiPromptAttachment Load(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException(LocalizationService.T("The file was not found: {0}", info.Name));
        // The empty check comes before the type check, so an empty file of any type gets the
        // "empty" message.
        if (info.Length == 0) throw new InvalidOperationException(LocalizationService.T("The file is empty: {0}", info.Name));
        // A name without an extension is looked up whole; no set lists such a name, so the file is
        // refused as an unknown type.
        string extension = info.Extension.Length > 0 ? info.Extension : info.Name;
        if (Binary.TryGetValue(extension, out var mediaType))
        {
            if (info.Length > MaxBinaryBytes)
                throw new InvalidOperationException(LocalizationService.T("{0} is larger than {1} MB.", info.Name, MaxBinaryBytes / 1024 / 1024));
            return new AiPromptAttachment(info.Name, mediaType, File.ReadAllBytes(path));
        }
        if (extension.Equals(".docx", StringComparison.OrdinalIgnoreCase))
        {
            if (info.Length > MaxBinaryBytes)
                throw new InvalidOperationException(LocalizationService.T("{0} is larger than {1} MB.", info.Name, MaxBinaryBytes / 1024 / 1024));
            // The Word document keeps its bytes as well as the text drawn from them.
            var bytes = File.ReadAllBytes(path);
            string text;
            // A damaged archive, broken XML or a read error becomes one user message; any other
            // exception passes through.
            try { text = DocxText(bytes); }
            catch (Exception ex) when (ex is InvalidDataException or XmlException or IOException)
            {
                throw new InvalidOperationException(LocalizationService.T("{0} is not a readable Word document.", info.Name));
            }
            return new AiPromptAttachment(info.Name,
                "application/vnd.openxmlformats-officedocument.wordprocessingml.document", bytes, text);
        }
        if (TextTypes.Contains(extension))
        {
            if (info.Length > MaxTextBytes)
                throw new InvalidOperationException(LocalizationService.T("{0} is larger than {1} MB.", info.Name, MaxTextBytes / 1024 / 1024));
            var bytes = File.ReadAllBytes(path);
            // A zero byte marks a binary file, unless a UTF-16 byte order mark is present, because
            // UTF-16 text is full of zero bytes.
            if (Array.IndexOf(bytes, (byte)0) >= 0 && !HasUnicodeBom(bytes))
                throw new InvalidOperationException(LocalizationService.T("{0} is not a text file.", info.Name));
            // UTF-8 is used when there is no byte order mark, and a mark overrides it. Invalid
            // UTF-8 bytes become replacement characters instead of failing the read.
            using var reader = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
            return new AiPromptAttachment(info.Name, "text/plain", bytes, reader.ReadToEnd());
        }
        throw new InvalidOperationException(LocalizationService.T("This file type cannot be attached: {0}", info.Name));
    }

    /// <summary>
    /// Both UTF-16 byte orders count. UTF-32 little-endian also begins with FF FE, so it passes
    /// this check too.
    /// </summary>
    private static bool HasUnicodeBom(byte[] b) =>
        b.Length >= 2 && ((b[0] == 0xFF && b[1] == 0xFE) || (b[0] == 0xFE && b[1] == 0xFF));

    /// <summary>The body text of a .docx: one line per paragraph, tabs and breaks kept.</summary>
    internal static string DocxText(byte[] docx)
    {
        using var zip = new ZipArchive(new MemoryStream(docx), ZipArchiveMode.Read);
        var entry = zip.GetEntry("word/document.xml") ?? throw new InvalidDataException("word/document.xml is missing.");
        using var stream = entry.Open();
        // DTDs are refused and there is no resolver, so the document cannot pull in external
        // entities.
        using var xml = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        var sb = new StringBuilder();
        // Moves to the first node; every pass of the loop then advances by exactly one read.
        xml.Read();
        while (!xml.EOF)
        {
            if (xml.NamespaceURI == W && xml.NodeType == XmlNodeType.Element && xml.LocalName == "t")
            {
                // Reading the content moves past the element, so the loop must not read again.
                sb.Append(xml.ReadElementContentAsString());
                continue;
            }
            if (xml.NamespaceURI == W && xml.NodeType == XmlNodeType.Element)
            {
                if (xml.LocalName == "tab") sb.Append('\t');
                else if (xml.LocalName is "br" or "cr") sb.Append('\n');
            }
            else if (xml.NamespaceURI == W && xml.NodeType == XmlNodeType.EndElement && xml.LocalName == "p")
                sb.Append('\n');
            xml.Read();
        }
        // Removes the newline added after the last paragraph, along with any trailing tabs and
        // breaks.
        return sb.ToString().TrimEnd();
    }
}
