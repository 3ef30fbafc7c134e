using System.Text;

namespace WelbeNo.Core;

/// <summary>
/// The platform and OS-version strings of the client, each 1..127 UTF-8 bytes.
/// </summary>
public sealed record AppleClientIdentity
{
    public string Platform { get; }
    public string OsVersion { get; }

    public AppleClientIdentity(string platform, string osVersion)
    {
        // Both values are checked when the object is built, so every instance holds valid lengths.
        Platform = Check(platform, nameof(platform));
        OsVersion = Check(osVersion, nameof(osVersion));
    }

    private static string Check(string value, string name)
    {
        // The limit is counted in UTF-8 bytes, not characters: 127 ASCII letters pass, but 64
        // two-byte characters (128 bytes) fail.
        if (string.IsNullOrEmpty(value) || Encoding.UTF8.GetByteCount(value) > 127)
            throw new ArgumentException("Expected 1..127 UTF-8 bytes.", name);
        return value;
    }
}
