namespace TerminalManager.Services;

/// <summary>
/// The editable parts of a PostgreSQL connection string.
///
/// Parsed by Npgsql and rebuilt through a connection string builder rather than by
/// hand, so a value pasted (or typed) comes back out unchanged instead of acquiring
/// a second layer of quoting.
///
/// Anything the form does not model is carried through untouched from whatever
/// connection string we were given.
/// </summary>
public sealed class PostgreSqlConnectionForm
{
    /// <summary>
    /// Every known spelling of a field is listed so Parse can strip all of them from Extras and Set
    /// can rewrite whichever one the pasted string used.
    /// </summary>
    private static readonly string[] HostKeys = { "Host", "Server" };
    private static readonly string[] PortKeys = { "Port" };
    private static readonly string[] DatabaseKeys = { "Database", "DB" };
    private static readonly string[] UsernameKeys = { "Username", "User Name", "UserName", "User Id", "User ID", "UserId", "UID" };
    private static readonly string[] PasswordKeys = { "Password", "PSW", "PWD" };
    private static readonly string[] SslModeKeys = { "SSL Mode", "SslMode", "SSLMode" };
    private static readonly string[] TrustKeys = { "Trust Server Certificate", "TrustServerCertificate" };

    /// <summary>Builds from a blank form.</summary>
    public PostgreSqlConnectionForm() { }

    /// <summary>
    /// Null when built blank; Build then writes every field instead of diffing against parsed
    /// values.
    /// </summary>
    private readonly string? _source;
    private PostgreSqlEncryption _parsedEncryption;
    private bool _sourceSaysDisable;
    /// <summary>
    /// Snapshot of the fields as Parse produced them; Build rewrites a field only when its current
    /// value differs from this snapshot.
    /// </summary>
    private string _parsedHost = "";
    private string _parsedPort = "";
    private string _parsedDatabase = "";
    private string _parsedUsername = "";
    private string _parsedPassword = "";

    private PostgreSqlConnectionForm(string source) => _source = source;

    /// <summary>
    /// A blank form defaults Port to 5432 and Database to "fennenex" until the user edits them.
    /// </summary>
    public string Host { get; set; } = "";
    public string Port { get; set; } = "5432";
    public string Database { get; set; } = "fennenex";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public PostgreSqlEncryption Encryption { get; set; }

    /// <summary>
    /// Connection-string entries the form does not model, carried verbatim.
    /// </summary>
    public string Extras { get; private set; } = "";

    /// <summary>
    /// Returns null when the required fields are filled in, otherwise the message
    /// to show the user.
    /// </summary>
    public string? Validate()
    {
        if (string.IsNullOrWhiteSpace(Host))
            return "Enter the PostgreSQL server host.";

        // An empty port passes validation; Build and ToConfig then use 5432.
        var port = Port.Trim();
        if (port.Length > 0 &&
            (!int.TryParse(port, out var portNumber) || portNumber is < 1 or > 65535))
            return "Port must be a number between 1 and 65535.";

        if (string.IsNullOrWhiteSpace(Database))
            return "Enter the PostgreSQL database name.";

        if (string.IsNullOrWhiteSpace(Username))
            return "Enter the PostgreSQL username.";

        return null;
    }

    /// <summary>
    /// Assembles the connection string.
    ///
    /// An edited value replaces whatever a pasted connection string had. Untouched
    /// fields are left in whatever spelling was pasted, so opening a string and
    /// saving it without changing anything round-trips exactly.
    /// </summary>
    public string Build()
    {
        // A plain builder keeps the pasted keys in their own spellings; Npgsql's builder would
        // normalize them to canonical names.
        var builder = new System.Data.Common.DbConnectionStringBuilder();
        if (_source is not null) builder.ConnectionString = _source;

        var port = Port.Trim();
        // A numeric port is reformatted invariantly, so " 05432 " becomes "5432" and compares
        // equal to the parsed value.
        if (port.Length == 0) port = "5432";
        else if (int.TryParse(port, out var portNumber))
            port = portNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);

        var username = Username.Trim();
        var editing = _source is not null;

        // Each is rewritten only when the user changed it, so a pasted string nobody
        // touched comes back out byte for byte. Database tracks Username here because
        // an empty database name falls back to the user name.
        if (!editing || Host.Trim() != _parsedHost)
            Set(builder, HostKeys, Host.Trim(), editing ? "localhost" : null);
        // When editing, a value equal to the implicit default is not added if absent, so a pasted
        // string with no Port stays without one.
        if (!editing || port != _parsedPort)
            Set(builder, PortKeys, port, editing ? "5432" : null);
        if (!editing || Database.Trim() != _parsedDatabase)
            Set(builder, DatabaseKeys, Database.Trim(), editing ? username : null);
        if (!editing || username != _parsedUsername)
            Set(builder, UsernameKeys, username, null);
        if (!editing || Password != _parsedPassword)
            Set(builder, PasswordKeys, Password, null);

        // Both SSL Mode and Trust Server Certificate spellings are removed before rewriting, so no
        // stale duplicate can contradict the new choice.
        if (_source is null || Encryption != _parsedEncryption)
        {
            foreach (var key in SslModeKeys)
                builder.Remove(key);
            foreach (var key in TrustKeys)
                builder.Remove(key);

            switch (Encryption)
            {
                case PostgreSqlEncryption.TrustSelfSigned:
                    // Require encrypts without checking the certificate chain, which is what
                    // TrustSelfSigned needs.
                    builder["SSL Mode"] = "Require";
                    builder["Trust Server Certificate"] = "true";
                    break;
                case PostgreSqlEncryption.Off:
                    builder["SSL Mode"] = "Disable";
                    break;
                default:
                    // Any other value, including VerifyFull, writes VerifyFull, so an unknown enum
                    // value falls back to the strictest mode.
                    builder["SSL Mode"] = "VerifyFull";
                    break;
            }
        }

        return builder.ConnectionString;
    }

    /// <summary>
    /// Sets a value under every spelling of the field that is already present.
    /// When none is, it writes the value under the first spelling, unless it equals
    /// <paramref name="implicitDefault"/>.
    /// </summary>
    private static void Set(System.Data.Common.DbConnectionStringBuilder builder, string[] keys, string value, string? implicitDefault)
    {
        var present = false;
        foreach (var key in keys)
        {
            // Every present spelling is overwritten, not just the first, so two aliases can never
            // carry different values.
            if (!builder.ContainsKey(key)) continue;
            builder[key] = value;
            present = true;
        }

        if (present) return;

        // The default is compared case-insensitively, so "LOCALHOST" equals "localhost" and is
        // skipped too.
        if (implicitDefault is not null &&
            string.Equals(value, implicitDefault, StringComparison.OrdinalIgnoreCase))
            return;

        // The first entry of each key list is the spelling used for new entries.
        builder[keys[0]] = value;
    }

    /// <summary>
    /// The form's own fields together with the encryption as a TLS mode
    /// (verify/trust/disable).
    /// </summary>
    public DatabaseConfigConnection ToConfig() => new()
    {
        Host = Host.Trim(),
        Port = int.TryParse(Port.Trim(), out var portNumber) ? portNumber : 5432,
        Database = Database.Trim(),
        Username = Username.Trim(),
        Password = Password,
        Encryption = Encryption switch
        {
            PostgreSqlEncryption.TrustSelfSigned => "trust",
            // A parsed source that read as Off without saying Disable, and whose
            // encryption was left alone, maps to "trust".
            PostgreSqlEncryption.Off => _source is not null
                  && Encryption == _parsedEncryption
                  && !_sourceSaysDisable
                ? "trust"
                : "disable",
            _ => "verify",
        },
    };

    /// <summary>Takes a config back apart into form fields.</summary>
    public static PostgreSqlConnectionForm FromConfig(DatabaseConfigConnection c) => new()
    {
        Host = c.Host ?? "",
        Port = (c.Port <= 0 ? 5432 : c.Port).ToString(System.Globalization.CultureInfo.InvariantCulture),
        Database = c.Database ?? "",
        Username = c.Username ?? "",
        Password = c.Password ?? "",
        Encryption = (c.Encryption ?? "") switch
        {
            "trust" => PostgreSqlEncryption.TrustSelfSigned,
            "disable" => PostgreSqlEncryption.Off,
            _ => PostgreSqlEncryption.VerifyFull,
        },
    };

    /// <summary>
    /// Takes a connection string (possibly empty or partial) apart into editable
    /// fields. Never throws: a string that cannot be parsed yields a blank form.
    /// </summary>
    public static PostgreSqlConnectionForm Parse(string? connectionString)
    {
        // Null, empty and whitespace all give a blank form with _source null, so a later Build
        // writes every field.
        if (string.IsNullOrWhiteSpace(connectionString))
            return new PostgreSqlConnectionForm();

        Npgsql.NpgsqlConnectionStringBuilder builder;
        System.Data.Common.DbConnectionStringBuilder raw;
        try
        {
            // Both builders parse here, so a string either one rejects lands in the catch and
            // gives a blank form.
            builder = new Npgsql.NpgsqlConnectionStringBuilder(connectionString);
            raw = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = connectionString };
        }
        catch { return new PostgreSqlConnectionForm(); }

        // Npgsql defaults are filled in: missing host reads as "localhost" and port 0 as 5432,
        // matching the implicit defaults Build uses.
        var form = new PostgreSqlConnectionForm(connectionString)
        {
            Host = string.IsNullOrWhiteSpace(builder.Host) ? "localhost" : builder.Host!,
            Port = (builder.Port == 0 ? 5432 : builder.Port)
                .ToString(System.Globalization.CultureInfo.InvariantCulture),
            Username = builder.Username ?? "",
            Password = builder.Password ?? "",
            Encryption = ReadEncryption(builder, raw),
        };

        // An empty database name falls back to the user name.
        form.Database = string.IsNullOrWhiteSpace(builder.Database)
            ? form.Username
            : builder.Database;

        // Everything the form will not round-trip through its own fields is carried
        // through Build() from the original string verbatim.
        form._parsedHost = form.Host;
        // The snapshot is taken after defaults are applied, so an untouched default compares equal
        // and stays unwritten.
        form._parsedPort = form.Port;
        form._parsedDatabase = form.Database;
        form._parsedUsername = form.Username;
        form._parsedPassword = form.Password;
        form._parsedEncryption = form.Encryption;
        // Kept apart from Encryption because Off is also read from a loopback host with no SSL
        // Mode; ToConfig tells the two apart.
        form._sourceSaysDisable = builder.SslMode == Npgsql.SslMode.Disable
            && (raw.ContainsKey("SSL Mode") || raw.ContainsKey("SslMode") || raw.ContainsKey("SSLMode"));

        // Only entries outside the form's fields remain, e.g. "Host=h;Timeout=5" leaves
        // "Timeout=5".
        foreach (var key in HostKeys) raw.Remove(key);
        foreach (var key in PortKeys) raw.Remove(key);
        foreach (var key in DatabaseKeys) raw.Remove(key);
        foreach (var key in UsernameKeys) raw.Remove(key);
        foreach (var key in PasswordKeys) raw.Remove(key);
        foreach (var key in SslModeKeys) raw.Remove(key);
        foreach (var key in TrustKeys) raw.Remove(key);
        form.Extras = raw.ConnectionString;

        return form;
    }

    /// <summary>
    /// Reads the TLS choice back.
    ///
    /// An explicit SSL Mode wins. Absent one, a loopback destination reads as Off,
    /// a remote one with Trust Server Certificate=true as TrustSelfSigned, and any
    /// other remote one as VerifyFull.
    /// </summary>
    private static PostgreSqlEncryption ReadEncryption(
        Npgsql.NpgsqlConnectionStringBuilder typed, System.Data.Common.DbConnectionStringBuilder raw)
    {
        var hasSslMode = false;
        // Any spelling counts; the value itself is read from the typed builder below.
        foreach (var key in SslModeKeys) hasSslMode |= raw.ContainsKey(key);

        if (!hasSslMode)
        {
            // A loopback host with no SSL Mode reads as Off, before any Trust Server Certificate
            // is looked at.
            if (PostgreSqlExecutor.IsLoopbackHost(typed.Host)) return PostgreSqlEncryption.Off;

            foreach (var key in TrustKeys)
            {
                if (!raw.ContainsKey(key)) continue;
                // The value must parse as a boolean; "yes" or "1" does not count and falls through
                // to VerifyFull.
                if (bool.TryParse(raw[key]?.ToString()?.Trim(), out var trust) && trust)
                    return PostgreSqlEncryption.TrustSelfSigned;
            }
            return PostgreSqlEncryption.VerifyFull;
        }

        // Require maps to TrustSelfSigned; Disable, Prefer, Allow and any other mode read as Off.
        return typed.SslMode switch
        {
            Npgsql.SslMode.Require => PostgreSqlEncryption.TrustSelfSigned,
            Npgsql.SslMode.VerifyCA or Npgsql.SslMode.VerifyFull => PostgreSqlEncryption.VerifyFull,
            _ => PostgreSqlEncryption.Off,
        };
    }
}
