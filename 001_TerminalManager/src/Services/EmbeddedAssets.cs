using System.IO;
using System.Text;

namespace TerminalManager.Services;

internal static class EmbeddedAssets
{
    private static readonly System.Reflection.Assembly Owner = typeof(EmbeddedAssets).Assembly;

    /// <summary>The bundled stream, or null when the asset is absent.</summary>
    public static Stream? Open(string logicalName) => Owner.GetManifestResourceStream(logicalName);

    public static string? ReadText(string logicalName)
    {
        using Stream? s = Open(logicalName);
        if (s is null) return null;
        // With detection enabled, a byte order mark selects the encoding and is not returned in
        // the text.
        using var r = new StreamReader(s, Encoding.UTF8, true);
        return r.ReadToEnd();
    }

    /// <summary>
    /// The extension is compared in lower case, so ".JS" matches as well; anything unknown is
    /// served as octet-stream.
    /// </summary>
    public static string ContentType(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".js" => "application/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        _ => "application/octet-stream",
    };
}
