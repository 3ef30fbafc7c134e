using System;
using System.IO;

namespace TerminalManager.Services.LocalServers;

/// <summary>
/// The constants the servers share, plus the calls that derive values from them. </summary>
public static class LocalServerDefaults
    {
    /// <summary>The fixed user name for the servers that ask for a login; only the password is
    /// chosen by the operator. </summary>
    public const string User = "braromex";

    /// <summary>The most clients a server takes at once. </summary>
    public const int MaxClients = 16;

    /// <summary>The shortest password the servers accept. </summary>
    public const int MinPasswordLength = 8;

    /// <summary>The standard port for every protocol. </summary>
    public static int Port(LocalServerKind k) => k switch
    {
        LocalServerKind.Tftp => 69,
        LocalServerKind.Ftp => 21,
        LocalServerKind.Sftp => 22,
        _ => 80,
    };

    /// <summary>
    /// The port FenneNex moves to when the standard one is taken — by a Windows service or another
    /// program. The number is the standard port written twice. </summary>
    public static int AlternativePort(LocalServerKind k) => k switch
    {
        LocalServerKind.Tftp => 6969,
        LocalServerKind.Ftp => 2121,
        LocalServerKind.Sftp => 2222,
        _ => 8080,
    };

    /// <summary>Only TFTP allows writing. </summary>
    public static bool AllowWrite(LocalServerKind k) => k == LocalServerKind.Tftp;

    /// <summary>FTP and SFTP ask for the user and password. </summary>
    public static bool HasLogin(LocalServerKind k) => k is LocalServerKind.Ftp or LocalServerKind.Sftp;

    /// <summary>Everything but SFTP travels unencrypted. </summary>
    public static bool IsClearText(LocalServerKind k) => k != LocalServerKind.Sftp;

    /// <summary>
    /// The folder the server presents as its root and the folder the window browses. Each
    /// protocol has its own folder under Documents\FenneNex Servers. </summary>
    public static string Folder(LocalServerKind k) => Folder(k, Environment.GetFolderPath);

    /// <summary>
    /// The seam behind <see cref="Folder(LocalServerKind)"/>, so a test can supply its own folder
    /// lookup. When <paramref name="getFolderPath"/> gives no full path for Documents, the
    /// Documents folder under the user profile is used; when that fails too, the path stays
    /// relative. </summary>
    public static string Folder(LocalServerKind k, Func<Environment.SpecialFolder, Environment.SpecialFolderOption, string> getFolderPath)
    {
        /* DoNotVerify: the folder is only a place to put files and need not exist yet. */
        var documents = getFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify);
        // Path.IsPathFullyQualified is false for null, empty and relative results such as
        // "Documents" or "C:Docs", so a lookup that returns nothing still reaches the fallback. A
        // drive-rooted path like "\Docs" is also rejected, which keeps the root from depending on
        // the current drive.
        if (!Path.IsPathFullyQualified(documents))
            {
            /* Fall back to the profile when Documents gave no full path. */
            var profile = getFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify);
            // A profile that is not fully qualified falls back to an empty string, so the combined
            // path stays relative, e.g. "FenneNex Servers\FTP", resolved against the current
            // directory.
            documents = Path.IsPathFullyQualified(profile) ? Path.Combine(profile, "Documents") : "";
            }
        // The folder name is the enum member name in upper case, so Sftp gives "SFTP"; renaming a
        // member moves that protocol's folder and leaves files in the old one behind.
        return Path.Combine(documents, "FenneNex Servers", k.ToString().ToUpperInvariant());
    }

    /// <summary>How long a silent client is kept before it is dropped. </summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(5);
    }
