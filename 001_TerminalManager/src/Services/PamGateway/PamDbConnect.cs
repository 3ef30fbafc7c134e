using System.IO;
using System.Buffers;
using System.Globalization;
using System.Net;
using System.Numerics;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography.X509Certificates;
using TerminalManager.Localization;

namespace TerminalManager.Services.PamGateway;

/// <summary>
/// The client strings a database password reveal offers to paste: libpq, psql, the URI, JDBC, and the
/// SQL Server ones - from what the Gateway sent, never from our own choices. The gateway
/// certificate is written to a file that every string points at, so that the "verify-full" the
/// strings state holds on the first try.
/// </summary>
public static class PamDbConnect
{
    /// <summary>The default certificate file name the client strings point at when the caller names
    /// no other.</summary>
    public const string CertificateFileName = "braromex-pam-gateway.pem";

    public const string KindCommand = "command";
    public const string KindString = "string";
    public const string KindUrl = "url";
    public const string KindFields = "fields";

    /// <summary>PowerShell on Windows, POSIX everywhere else - what to paste for this machine.</summary>
    public static PamShellKind DefaultShell =>
        OperatingSystem.IsWindows() ? PamShellKind.PowerShell : PamShellKind.Posix;

    /// <summary>The four things a connection needs, for one protocol, host, and pass. <paramref name="onWindows"/>
    /// null is "this machine runs Windows"; <paramref name="useSystemRoots"/> means the OS trust store
    /// already holds the gateway CA, so a non-Windows postgres client may trust it without our file.</summary>
    public static PamDbConnectInfo InfoFor(string protocol, PamDbPass pass,
        string caFile = CertificateFileName, bool? onWindows = null, bool useSystemRoots = false)
    {
        ArgumentNullException.ThrowIfNull(pass);
        return new PamDbConnectInfo(protocol, pass.DbHost, pass.DbPort, pass.DbUser, pass.Database,
            caFile, useSystemRoots, onWindows ?? OperatingSystem.IsWindows(), pass.TdsEncryption);
    }

    /// <summary>The client strings, per protocol, each in the shell this machine runs. A protocol we
    /// do not know is <see cref="ArgumentException"/>: the caller drew the button from the protocol,
    /// so a stranger here is a bug, not news.</summary>
    public static IReadOnlyList<PamDbClientTab> Tabs(PamDbConnectInfo info, PamShellKind shell)
    {
        ArgumentNullException.ThrowIfNull(info);
        if (info.Protocol is not ("postgresql" or "mysql" or "mssql"))
            throw new ArgumentException($"Not a database protocol: {info.Protocol}.", nameof(info));
        if (info.Port is < 1 or > 65535)
            throw new ArgumentException("A port is 1 to 65535.", nameof(info));
        if (string.IsNullOrEmpty(info.Host) || string.IsNullOrEmpty(info.User))
            throw new ArgumentException("A host and a user name are required.", nameof(info));

        string? db = string.IsNullOrEmpty(info.Database) ? null : info.Database;
        // Any TdsEncryption word other than the exact "mandatory" selects strict, so an unknown or
        // null value gets the stricter encryption setting.
        bool strict = !string.Equals(info.TdsEncryption, "mandatory", StringComparison.Ordinal);
        // A control character in any of these values must not reach a command line the operator
        // pastes; when one is present the command tab falls back to plain fields.
        bool anyControl = HasControl(info.Host) || HasControl(info.User) || HasControl(db) || HasControl(info.CaFile);
        // The host is computed once for the URI and JDBC forms; libpq, the shell commands and the
        // fields use the raw host instead.
        string host = HostPart(info.Host);
        return info.Protocol switch
        {
            "postgresql" => PostgresTabs(info, shell, db, host, anyControl),
            "mysql" => MysqlTabs(info, shell, db, host, anyControl),
            _ => MssqlTabs(info, shell, db, host, strict, anyControl),
        };
    }

    private static PamDbClientTab[] PostgresTabs(PamDbConnectInfo info, PamShellKind shell,
        string? database, string host, bool anyControl)
    {
        // "system" tells libpq to use the OS trust store; on Windows the file is always named,
        // because a useSystemRoots flag there does not change the string.
        string root = info.UseSystemRoots && !info.OnWindows ? "system" : info.CaFile;
        StringBuilder libpq = new StringBuilder("host=").Append(Libpq(info.Host)).Append(" port=")
            .Append(info.Port);
        if (database != null) libpq.Append(" dbname=").Append(Libpq(database));
        libpq.Append(" user=").Append(Libpq(info.User))
            .Append(" sslmode=verify-full sslrootcert=").Append(Libpq(root))
            .Append(" channel_binding=require");
        // Arg returns null when the shell cannot carry the libpq string; then, as with a control
        // character, the psql tab becomes plain fields rather than a command.
        string? command = anyControl ? null : Arg(shell, libpq.ToString()) is { } a ? "psql " + a : null;
        StringBuilder uri = new StringBuilder("postgresql://").Append(Encode(info.User)).Append('@')
            .Append(host).Append(':').Append(info.Port).Append('/')
            .Append(database == null ? "" : Encode(database))
            .Append("?sslmode=verify-full&sslrootcert=").Append(Encode(root)).Append("&channel_binding=require");
        StringBuilder jdbc = new StringBuilder("jdbc:postgresql://").Append(host).Append(':')
            .Append(info.Port).Append('/').Append(database == null ? "" : Encode(database))
            .Append("?sslmode=verify-full&sslrootcert=").Append(Encode(info.CaFile))
            .Append("&channelBinding=require");
        // The order is the order of the tabs: libpq first, then psql, the URI and JDBC.
        return
        [
            new PamDbClientTab("libpq", KindString, libpq.ToString()),
            command == null ? Fields("psql", info, database, root) : new PamDbClientTab("psql", KindCommand, command),
            new PamDbClientTab("uri", KindUrl, uri.ToString()),
            new PamDbClientTab("jdbc", KindUrl, jdbc.ToString()),
        ];
    }

    // A value libpq reads inside single quotes has its backslashes and quotes escaped with a backslash.
    private static string Libpq(string value) => Bare(value)
        ? value
        : "'" + value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("'", "\\'", StringComparison.Ordinal)
        + "'";

    private static PamDbClientTab[] MysqlTabs(PamDbConnectInfo info, PamShellKind shell,
        string? database, string host, bool anyControl)
    {
        string? command = null;
        // Every value must be carried by the shell, or there is no command at all; a partly quoted
        // command line is never produced.
        if (!anyControl && Arg(shell, info.Host) is { } h
                        && Arg(shell, info.User) is { } u
                        && Arg(shell, info.CaFile) is { } ca
                        && (database == null || Arg(shell, database) is not null))
        {
            // Only the database is quoted again here; the condition above has already proved it is
            // not null, so the appended text is never empty.
            command = $"mysql -h {h} -P {info.Port} -u {u} -p --ssl-mode=VERIFY_IDENTITY --ssl-ca={ca}"
                      + (database == null ? "" : " --database=" + Arg(shell, database));
        }
        StringBuilder url = new StringBuilder("jdbc:mysql://").Append(host).Append(':').Append(info.Port)
            .Append('/').Append(database == null ? "" : Encode(database))
            .Append("?sslMode=VERIFY_IDENTITY");
        return
        [
            command == null ? Fields("mysql", info, database, info.CaFile) : new PamDbClientTab("mysql", KindCommand, command),
            new PamDbClientTab("jdbc", KindUrl, url.ToString()),
        ];
    }

    private static PamDbClientTab[] MssqlTabs(PamDbConnectInfo info, PamShellKind shell,
        string? database, string host, bool strict, bool anyControl)
    {
        string? command = null;
        // Host and port are quoted together as one -S argument, so a host that needs quoting keeps
        // its "tcp:" prefix and port inside the quotes.
        if (!anyControl && Arg(shell, "tcp:" + info.Host + "," + info.Port) is { } server
                        && Arg(shell, info.User) is { } u
                        && (database == null || Arg(shell, database) is not null))
        {
            // "-N s" asks sqlcmd for strict encryption and "-N m" for mandatory, matching the JDBC
            // and ADO.NET strings below.
            command = "sqlcmd -S " + server + " -U " + u + (database == null ? "" : " -d " + Arg(shell, database))
                      + (strict ? " -N s" : " -N m");
        }
        StringBuilder url = new StringBuilder("jdbc:sqlserver://").Append(host).Append(':').Append(info.Port);
        if (database != null) url.Append(";databaseName=").Append(Brace(database));
        url.Append(strict ? ";encrypt=strict" : ";encrypt=true").Append(";trustServerCertificate=false");
        // The server value is quoted as a whole, so a host with ";" or "=" cannot start a new key
        // in the connection string.
        StringBuilder connection = new StringBuilder("Server=").Append(Ado("tcp:" + info.Host + "," + info.Port))
            .Append(";User ID=").Append(Ado(info.User));
        if (database != null) connection.Append(";Database=").Append(Ado(database));
        connection.Append(strict ? ";Encrypt=Strict" : ";Encrypt=True")
            .Append(";TrustServerCertificate=False");
        return
        [
            command == null ? Fields("sqlcmd", info, database, null) : new PamDbClientTab("sqlcmd", KindCommand, command),
            new PamDbClientTab("jdbc", KindUrl, url.ToString()),
            new PamDbClientTab("adonet", KindString, connection.ToString()),
        ];
    }

    // JDBC braces "{...}" are escaped by doubling a "}".
    private static string Brace(string value) => value.Length > 0
                                                 && value.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')
        ? value
        : "{" + value.Replace("}", "}}", StringComparison.Ordinal) + "}";

    // ADO.NET: the value may be passed as-is when it has no quote, space, ";", "=" or control
    // character and no leading or trailing whitespace; otherwise it goes between double quotes,
    // where a "" is one ".
    private static string Ado(string value) => value.Length == 0
                                              || value.Any(static c => c is ' ' or '"' or '\'' or ';' or '='
                                                                       || char.IsControl(c))
                                              || char.IsWhiteSpace(value[^1])
                                              || char.IsWhiteSpace(value[0])
        ? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
        : value;

    /// <summary>
    /// This is the fallback when no command can be built: one "Label: value" per line, joined with
    /// "\n", and with no quoting, because nothing here goes to a shell.
    /// </summary>
    private static PamDbClientTab Fields(string id, PamDbConnectInfo info, string? database, string? root)
    {
        List<string> lines = [$"Host: {info.Host}", $"Port: {info.Port}", $"User name: {info.User}"];
        if (database != null) lines.Add($"Database: {database}");
        switch (info.Protocol)
        {
            case "postgresql":
                // For postgres the root is the same value the libpq string names, "system" or the
                // file.
                lines.AddRange(["SSL mode: verify-full", $"Root certificate: {root}", "Channel binding: require"]);
                break;
            case "mysql":
                lines.AddRange(["SSL mode: VERIFY_IDENTITY", $"CA certificate: {root}"]);
                break;
            default:
                // Only the exact word "mandatory" shows Mandatory; anything else shows Strict, as
                // in the strings.
                lines.AddRange([
                    "Encryption: " + (string.Equals(info.TdsEncryption, "mandatory", StringComparison.Ordinal)
                        ? "Mandatory"
                        : "Strict"),
                    "Trust server certificate: no",
                ]);
                break;
        }
        return new PamDbClientTab(id, KindFields, string.Join('\n', lines));
    }

    // A newline or another control character (including U+2028 and U+2029) does not belong in any
    // of these strings: each goes into a line the operator pastes, where it would end the line early
    // or carry something else.
    private static bool HasControl(string? value) =>
        value is not null && value.Any(static c =>
            char.IsControl(c) || c is '\u2028' or '\u2029');

    /// <summary>A value that needs no quoting: not empty, not starting with "-", and made only of
    /// ASCII letters, digits and "+", "-", ".", "/", ":" or "_".</summary>
    private static bool Bare(string value) => value.Length > 0 && value[0] != '-'
                                                               && value.All(static c => char.IsAsciiLetterOrDigit(c)
                                                                   || c is '-' or '.' or ':' or '_' or '/' or '+'
                                                               );

    /// <summary>PowerShell's single-quoted string also has Unicode quote lookalikes as literal
    /// terminators. Escaping only ASCII ' would leave a curly quote, which the pasting shell may
    /// read as the string's end.</summary>
    private static bool IsPowerShellQuote(char c) => c is '\'' or '‘' or '’' or '‚' or '‛';

    /// <summary>A value, or null when the shell cannot carry it safely: POSIX single-quotes it,
    /// escaping a ' in it; PowerShell single-quotes it, doubling a ' and its Unicode lookalikes, and
    /// refuses a double quote or a trailing backslash; cmd double-quotes it and refuses a quote, "&amp;"
    /// or any other special character.</summary>
    private static string? Arg(PamShellKind shell, string value)
    {
        // "Cannot carry it" covers a control character: a newline does not belong in a single
        // line the user is handed, whatever the shell's own quoting would make of it.
        if (HasControl(value)) return null;
        // A bare value is returned unquoted in every shell: ASCII letters, digits and "+-./:_",
        // not starting with "-", so it cannot be read as an option.
        if (Bare(value)) return value;
        switch (shell)
        {
            case PamShellKind.Posix:
                // The POSIX form closes the quote, writes an escaped quote and reopens it: it's ->
                // 'it'\''s'.
                return "'" + value.Replace("'", "'\\''", StringComparison.Ordinal) + "'";
            case PamShellKind.PowerShell:
                // A double quote or a trailing backslash makes the value impossible to carry here,
                // so null sends the caller to the plain fields.
                if (value.Contains('"', StringComparison.Ordinal) || value.EndsWith('\\')) return null;
                return "'" + string.Concat(value.Select(static c => IsPowerShellQuote(c) ? new string(c, 2) : c.ToString()))
                       + "'";
            default:
                // cmd: any character it treats specially (quote, separators, redirections, carets,
                // percent, exclamation) is refused; the harmless rest is enclosed.
                if (value.IndexOfAny(['%', '^', '&', '|', '<', '>', '"', '!']) >= 0
                    || value.EndsWith('\\')) return null;
                // Only what passed the checks above reaches here, so plain double quotes are
                // enough.
                return "\"" + value + "\"";
        }
    }

    private static string Encode(string value)
    {
        StringBuilder sb = new StringBuilder();
        // Encoding is done on the UTF-8 bytes, so one non-ASCII character becomes several escapes:
        // "ü" is C3 BC and is written as "%C3%BC".
        foreach (byte b in Encoding.UTF8.GetBytes(value))
        {
            // 45 and 46 are "-" and ".", 95 is "_" and 126 is "~": with letters and digits these
            // are the unreserved URI characters, and every other byte is escaped.
            bool safe = b < 128 && (char.IsAsciiLetterOrDigit((char)b) || (uint)(b - 45) <= 1 || b == 95 || b == 126);
            if (safe) sb.Append((char)b);
            else sb.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>A host is bracketed only as an IPv6 literal. Brackets on an ordinary name are data,
    /// not DNS syntax, and are percent-encoded with the rest of the name.</summary>
    private static string HostPart(string host)
    {
        // A bracketed form is unwrapped only to test it; a name that is not an IPv6 address is
        // encoded whole, brackets included.
        string literal = host.Length > 2 && host[0] == '[' && host[^1] == ']' ? host[1..^1] : host;
        if (!IPAddress.TryParse(literal, out IPAddress? address)
            || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
            return Encode(host);
        // A "%" in an IPv6 literal starts a zone id and must be written as "%25" inside the
        // brackets: "fe80::1%eth0" becomes "[fe80::1%25eth0]".
        return "[" + literal.Replace("%", "%25", StringComparison.Ordinal) + "]";
    }

    /// <summary>The PEM file one gateway CA writes to, named after the start of its public key's
    /// SHA-256. Two hosts behind one certificate share a file; two behind different ones do not
    /// overwrite each other.</summary>
    public static string CertificateFileNameFor(string gatewayCertSpkiSha256)
    {
        // The pin must be exactly 64 hex digits, the length of a SHA-256 in hex; null or any other
        // length throws here, before any file name is built.
        if (gatewayCertSpkiSha256 == null
            || gatewayCertSpkiSha256.Length != 64
            || !gatewayCertSpkiSha256.All(char.IsAsciiHexDigit))
        {
            throw new ArgumentException("A certificate pin is 64 hexadecimal digits.",
                nameof(gatewayCertSpkiSha256));
        }
        // The name uses the first 12 hex digits, lower-cased, so one pin always gives the same
        // name whatever its letter case.
        return "braromex-pam-gateway-" + gatewayCertSpkiSha256[..12].ToLowerInvariant() + ".pem";
    }

    /// <summary>Write a gateway's certificate the way every client string names it: as PEM, and
    /// beside it as the same DER in a .cer file. The certificate's public key pin is checked against
    /// the expected one before anything is written; a previous PEM remains in place if the second
    /// move fails.</summary>
    public static PamGatewayCertificateFiles WriteGatewayCertificate(
        string folder, byte[] certificateDer, string expectedSpkiSha256)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentNullException.ThrowIfNull(certificateDer);

        string pin;
        try
        {
            using X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(certificateDer);
            // The pin is the SHA-256 of the SubjectPublicKeyInfo, so a renewed certificate with
            // the same key gives the same pin and the same file name.
            pin = Convert.ToHexStringLower(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));
        }
        catch (CryptographicException exception)
        {
            throw new InvalidDataException(
                TerminalManager.Localization.LocalizationService.T("The gateway certificate this app trusts is not the one used for database connections, so it was not saved. Ask the administrator."),
                exception);
        }
        // The comparison runs on lower-case ASCII of equal length, so an upper-case expected pin
        // still matches; a wrong length throws before the comparison.
        if (expectedSpkiSha256 == null
            || expectedSpkiSha256.Length != 64
            || !CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(pin),
                Encoding.ASCII.GetBytes(expectedSpkiSha256.ToLowerInvariant())))
        {
            throw new InvalidDataException(
                TerminalManager.Localization.LocalizationService.T("The gateway certificate this app trusts is not the one used for database connections, so it was not saved. Ask the administrator."));
        }

        // The file is named after the computed pin, which at this point equals the expected one.
        string path = Path.Combine(folder, CertificateFileNameFor(pin));
        // The .cer is the very same DER: the PEM and this file are one certificate in two
        // spellings, so they cannot name two different things.
        string derPath = Path.ChangeExtension(path, ".cer");
        // The PEM gets a trailing newline after the END line, which PemEncoding.Write does not
        // add.
        byte[] pem = Encoding.ASCII.GetBytes(
            new string(PemEncoding.Write("CERTIFICATE".AsSpan(), certificateDer)) + "\n");
        string? stagedPem = null;
        string? stagedDer = null;
        try
        {
            Directory.CreateDirectory(folder);
            // Both files are staged before either move, so a failed write leaves the target folder
            // as it was.
            stagedPem = Stage(folder, pem);
            stagedDer = Stage(folder, certificateDer);
            // The old PEM is read before it is overwritten, because PutBack needs it if the .cer
            // move then fails.
            byte[]? previousPem = File.Exists(path) ? File.ReadAllBytes(path) : null;
            File.Move(stagedPem, path, overwrite: true);
            // Setting null after each move keeps the finally block from deleting a file that has
            // already reached its final name.
            stagedPem = null;
            try
            {
                File.Move(stagedDer, derPath, overwrite: true);
                stagedDer = null;
            }
            catch
            {
                // The PEM and the .cer are kept as a pair: when the second move fails the PEM goes
                // back to its former bytes, or is removed if there was none.
                PutBack(folder, path, previousPem);
                throw;
            }
        }
        catch (UnauthorizedAccessException exception)
        {
            // An access error is rethrown as IOException, so callers handle one exception type for
            // any failure to write.
            throw new IOException(exception.Message, exception);
        }
        finally
        {
            Discard(stagedPem);
            Discard(stagedDer);
        }
        return new PamGatewayCertificateFiles(path, derPath);
    }

    private static string Stage(string folder, byte[] content)
    {
        // The random name and FileMode.CreateNew mean a staged file never overwrites an existing
        // one; a name clash throws instead.
        string staged = Path.Combine(folder, ".braromex-pam-" + Guid.NewGuid().ToString("N") + ".tmp");
        using FileStream stream = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(content);
        return staged;
    }

    /// <summary>Drop a staged file whose move did not happen. A file being gone is what the caller
    /// wanted here, so an error about it is ignored.</summary>
    private static void Discard(string? path)
    {
        if (path == null) return;
        try { File.Delete(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Put the file back to what it was before a failed second move: the former content,
    /// or nothing when there was no file before this call.</summary>
    private static void PutBack(string folder, string path, byte[]? earlier)
    {
        string? staged = null;
        try
        {
            // With no earlier file, the new PEM is deleted so that no PEM is left without its
            // .cer.
            if (earlier == null) { File.Delete(path); return; }
            staged = Stage(folder, earlier);
            File.Move(staged, path, overwrite: true);
            staged = null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
        finally
        {
            Discard(staged);
        }
    }
}

/// <summary>
/// One pass clock: which phase the pass is in and how long that phase has left.
///
/// - First use: the countdown to the first-use deadline.
/// - After first use: the countdown to "valid until".
/// </summary>
public readonly record struct PamDbPassClock(PamDbPassPhase Phase, TimeSpan Remaining);

/// <summary>
/// The pass page's words and numbers, as values rather than as parts of a window: what the time
/// shows and every client string, computed from the host and the pass, so a test can pin what a user
/// pastes into a database client.
/// </summary>
public static class PamDbPassView
{
    /// <summary>The clock for one moment of a pass. Past the end the clock is over and sits at
    /// zero.</summary>
    public static PamDbPassClock ClockAt(PamDbPass pass, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(pass);
        // At ValidUntil or later the pass is over and the remaining time is zero, whatever the
        // first-use deadline is.
        if (now >= pass.ValidUntil) return new PamDbPassClock(PamDbPassPhase.Over, TimeSpan.Zero);
        // A first-use deadline after the overall validity counts down to the validity instead,
        // while still in the first-use phase.
        if (now < pass.ExpiresAt && pass.ExpiresAt <= pass.ValidUntil)
            return new PamDbPassClock(PamDbPassPhase.FirstUse, pass.ExpiresAt - now);
        // Here ExpiresAt is later than ValidUntil or has already passed, so the countdown runs to
        // ValidUntil in both phases.
        return now < pass.ExpiresAt
            ? new PamDbPassClock(PamDbPassPhase.FirstUse, pass.ValidUntil - now)
            : new PamDbPassClock(PamDbPassPhase.AfterFirstUse, pass.ValidUntil - now);
    }

    /// <summary>A countdown as minutes and seconds, rounded up to the second: a pass still good for
    /// half a second is not read as already dead.</summary>
    public static string Countdown(TimeSpan remaining)
    {
        // The count is rounded up: 90.2 s gives 91 and "1:31", and 0.5 s gives "0:01" rather than
        // "0:00". A negative value gives "0:00".
        long total = remaining <= TimeSpan.Zero ? 0 : (long)Math.Ceiling(remaining.TotalSeconds);
        return string.Create(CultureInfo.InvariantCulture, $"{total / 60}:{total % 60:00}");
    }

    /// <summary>The end date and time, in the given zone (the local one by default), written as
    /// "yyyy-MM-dd HH:mm" for a day other than today's, or the bare time for today. The format is
    /// culture-independent so its digits do not depend on the regional settings.</summary>
    public static string EndText(DateTimeOffset validUntil, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        DateTimeOffset end = TimeZoneInfo.ConvertTime(validUntil, zone);
        DateTimeOffset today = TimeZoneInfo.ConvertTime(now, zone);
        // The two instants are compared as calendar dates in the same zone, so an end just after
        // local midnight shows its full date.
        return end.Date == today.Date
            ? end.ToString("HH:mm", CultureInfo.InvariantCulture)
            : end.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>Only the gateway's own two words; anything else reads as the fail-closed default.</summary>
    public static string TdsWord(string raw) => !string.Equals(raw, "mandatory", StringComparison.Ordinal)
        ? "strict"
        : "mandatory";

    /// <summary>The pass's notice line, cleaned for display, or null when there is none.</summary>
    public static string? Notice(PamDbPass pass)
    {
        ArgumentNullException.ThrowIfNull(pass);
        return PamErrorText.CleanNotice(pass.Notice);
    }

    /// <summary>The pass's client strings, libpq first, each pointing at the gateway's own
    /// certificate file and rendered for the given shell.</summary>
    public static IReadOnlyList<PamDbClientTab> Tabs(string protocol, PamDbPass pass,
        PamShellKind shell, bool? onWindows = null)
    {
        ArgumentNullException.ThrowIfNull(pass);
        // The file name comes from the pass's own pin, and the encryption word is normalized
        // before the strings are built.
        return PamDbConnect.Tabs(
            PamDbConnect.InfoFor(protocol, pass,
                PamDbConnect.CertificateFileNameFor(pass.GatewayCertSpkiSha256), onWindows)
            with { TdsEncryption = TdsWord(pass.TdsEncryption) },
            shell);
    }

    /// <summary>A client strings tab's title. The id is the protocol's own spelling; a few are
    /// written in capitals.</summary>
    public static string TabTitle(string id) => id switch
    {
        "uri" => "URI",
        "jdbc" => "JDBC",
        "adonet" => "ADO.NET",
        _ => id,
    };
}
