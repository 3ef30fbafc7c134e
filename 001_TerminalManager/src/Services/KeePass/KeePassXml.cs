using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace TerminalManager.Services.KeePass;

/// <summary>
/// Reads the XML inside a KDBX database, or a KeePass 2 XML export: the group tree under
/// Root, with each entry's strings. Values marked Protected are handed to the caller's
/// unprotect function in document order, which is the order the inner stream cipher
/// needs; in an export they are plain and the function is the identity.
/// </summary>
internal static class KeePassXml
{
    /// <summary>Upper bound on nested groups.</summary>
    private const int MaxDepth = 256;

    /// <summary>Parses the XML with no DTD and no outside resolution.</summary>
    public static XDocument Load(Stream stream)
    {
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreWhitespace = false,
        };
        try
        {
            using var reader = XmlReader.Create(stream, settings);
            return XDocument.Load(reader, LoadOptions.None);
        }
        catch (XmlException ex)
        {
            throw new KeePassFormatException("The database content is not readable XML: " + ex.Message);
        }
    }

    /// <summary>
    /// Every entry of the Root group tree, history versions and recycle-bin entries included
    /// and flagged as such.
    /// </summary>
    public static List<KeePassEntry> ReadXml2(XDocument doc, Func<byte[], byte[]> unprotect)
    {
        var file = doc.Root;
        if (file == null || file.Name.LocalName != "KeePassFile")
            throw new KeePassFormatException("Not a KeePass XML document: KeePassFile is missing.");

        // The inner stream runs over the protected values of the whole document in order,
        // so each is opened here before any is used.
        var opened = new Dictionary<XElement, string>();
        foreach (var value in file.Descendants("Value"))
        {
            if (!IsTrue(value.Attribute("Protected")?.Value)) continue;
            byte[] cipher;
            try { cipher = Convert.FromBase64String(value.Value.Trim()); }
            catch (FormatException) { throw new KeePassFormatException("A protected value is not Base64."); }
            opened[value] = Encoding.UTF8.GetString(unprotect(cipher));
        }

        var recycleBin = file.Element("Meta")?.Element("RecycleBinUUID")?.Value.Trim();
        bool recycleOn = !string.Equals(file.Element("Meta")?.Element("RecycleBinEnabled")?.Value.Trim(), "False",
            StringComparison.OrdinalIgnoreCase);
        var root = file.Element("Root")?.Element("Group");
        var entries = new List<KeePassEntry>();
        if (root == null) return entries;

        // The root group's own name is the database's name, so paths start below it.
        foreach (var group in root.Elements("Group"))
            ReadGroup(group, "", false, 1);
        foreach (var entry in root.Elements("Entry"))
            ReadEntry(entry, "", false);
        return entries;

        void ReadGroup(XElement group, string parentPath, bool inBin, int depth)
        {
            if (depth > MaxDepth) throw new KeePassFormatException("KeePass group tree is nested too deeply.");
            string name = group.Element("Name")?.Value ?? "";
            string path = parentPath.Length == 0 ? name : name.Length == 0 ? parentPath : parentPath + "\\" + name;
            bool bin = inBin || (recycleOn && !string.IsNullOrEmpty(recycleBin)
                && string.Equals(group.Element("UUID")?.Value.Trim(), recycleBin, StringComparison.Ordinal));
            foreach (var entry in group.Elements("Entry"))
                ReadEntry(entry, path, bin);
            foreach (var child in group.Elements("Group"))
                ReadGroup(child, path, bin, depth + 1);
        }

        void ReadEntry(XElement element, string path, bool inBin)
        {
            entries.Add(ToEntry(element, path, inBin, false));
            var history = element.Element("History");
            if (history == null) return;
            foreach (var old in history.Elements("Entry"))
                entries.Add(ToEntry(old, path, inBin, true));
        }

        KeePassEntry ToEntry(XElement element, string path, bool inBin, bool isHistory)
        {
            var entry = new KeePassEntry { GroupPath = path, InRecycleBin = inBin, IsHistory = isHistory };
            foreach (var field in element.Elements("String"))
            {
                string key = field.Element("Key")?.Value ?? "";
                var valueElement = field.Element("Value");
                bool isProtected = valueElement != null && opened.ContainsKey(valueElement);
                string value = valueElement == null ? "" : isProtected ? opened[valueElement] : valueElement.Value;
                switch (key)
                {
                    case "Title": entry.Title = value; break;
                    case "UserName": entry.UserName = value; break;
                    case "Password": entry.Password = value; break;
                    case "URL": entry.Url = value; break;
                    case "Notes": entry.Notes = value; break;
                    case "otp": entry.Otp = value; break;
                    default:
                        if (key.Length == 0) break;
                        entry.CustomFields.Add(new KeyValuePair<string, string>(key, value));
                        if (isProtected) entry.ProtectedFieldNames.Add(key);
                        break;
                }
            }
            return entry;
        }
    }

    private static bool IsTrue(string? value) => string.Equals(value?.Trim(), "True", StringComparison.OrdinalIgnoreCase);
}
