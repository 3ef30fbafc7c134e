using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TerminalManager.Services;

/// <summary>
/// One PostgreSQL connection, as a <c>.fennenex-db</c> file holds it.
/// </summary>
public sealed class DatabaseConfigConnection
{
    public string Host { get; set; } = "";

    /// <summary>1 to 65535; the loader clamps out-of-range and garbage input back to 5432.</summary>
    public int Port { get; set; } = 5432;

    public string Database { get; set; } = "";

    public string Username { get; set; } = "";

    public string Password { get; set; } = "";

    /// <summary>Defaults to <c>verify</c>.</summary>
    public string Encryption { get; set; } = "verify";
}

/// <summary>
/// The connection file is not one of ours, was made by a newer version, needs a password,
/// or the password is wrong or the file damaged. The message says which.
/// </summary>
public sealed class ConnectionFileException : InvalidOperationException
{
    public ConnectionFileException(string message) : base(message) { }
}

/// <summary>
/// The <c>.fennenex-db</c> file: one PostgreSQL connection.
///
///   Outer, plain text:  <c>{type, version, mode, created}</c> where <c>mode</c> is <c>PostgreSQL</c>. Nothing
///                       in it is secret. The connection block sits here only when the file is not protected.
///   Sealed:             the connection block under PBKDF2-SHA256 (600 k iterations) plus AES-256-GCM with the
///                       file password, with a fixed format tag as additional authenticated data.
///   <c>{type, version, mode, connection</c>
///                       <c>| protected: {kdf, iterations, salt, nonce, data}}</c>, where <c>data</c> is
///                       <c>ciphertext || tag</c>.
///
/// An empty password writes and reads back the connection in the clear.
/// </summary>
public static class DatabaseConfigFile
{
    public const string FileExtension = ".fennenex-db";

    private const string FileType = "fennenex.database";
    private const int FormatVersion = 1;
    private const string PostgreSqlMode = "PostgreSQL";
    private static readonly byte[] Aad = Encoding.UTF8.GetBytes("fennenex.database.v1");
    private const int SaltBytes = 16;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;
    private const int Iterations = 600_000;
    private const string Kdf = "pbkdf2-sha256";

    private const string NotOurFile = "This file is not a FenneNex connection file.";
    private const string FromTheFuture = "This connection file was made by a newer version of FenneNex. Update the app and try again.";
    private const string NeedsPassword = "This connection file is password-protected. Enter the password you were given.";
    private const string BadPassword = "The file password is wrong, or the file is damaged.";

    // === Write ===

    /// <summary>The whole file, as JSON text. A non-empty <paramref name="passphrase"/> seals the connection block.</summary>
    public static string Write(DatabaseConfigConnection connection, string passphrase)
    {
        var conn = new JsonObject
        {
            ["host"] = connection.Host ?? "",
            ["port"] = connection.Port,
            ["database"] = connection.Database ?? "",
            ["username"] = connection.Username ?? "",
            ["password"] = connection.Password ?? "",
            ["encryption"] = connection.Encryption ?? "verify",
        };

        var root = new JsonObject
        {
            ["type"] = FileType,
            ["version"] = FormatVersion,
            ["mode"] = PostgreSqlMode,
            ["created"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
        };

        // Null and empty both mean no password.
        if (string.IsNullOrEmpty(passphrase))
        {
            // No password: the connection is written in the clear.
            root["connection"] = conn;
        }
        else
        {
            // A fresh salt and nonce on every write; reusing a nonce under the same key would
            // break GCM.
            var salt = RandomNumberGenerator.GetBytes(SaltBytes);
            var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
            var key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passphrase), salt, Iterations,
                HashAlgorithmName.SHA256, 32);
            var inner = Encoding.UTF8.GetBytes(conn.ToJsonString());
            var data = new byte[inner.Length];
            var tag = new byte[TagBytes];
            using (var gcm = new AesGcm(key, TagBytes))
                gcm.Encrypt(nonce, inner, data, tag, Aad);
            CryptographicOperations.ZeroMemory(key);

            var sealedData = new byte[data.Length + tag.Length];
            Buffer.BlockCopy(data, 0, sealedData, 0, data.Length);
            Buffer.BlockCopy(tag, 0, sealedData, data.Length, tag.Length);

            root["protected"] = new JsonObject
            {
                ["kdf"] = Kdf,
                ["iterations"] = Iterations,
                ["salt"] = Convert.ToBase64String(salt),
                ["nonce"] = Convert.ToBase64String(nonce),
                ["data"] = Convert.ToBase64String(sealedData),
            };
        }

        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    // === Read ===

    /// <summary>Is <paramref name="text"/> a connection file at all? No password is asked for here.</summary>
    public static bool IsConfigFile(string text) => TryRoot(text, out _);

    /// <summary>Is it a connection file whose connection block is sealed with a password?</summary>
    public static bool NeedsPassphrase(string text) => TryRoot(text, out var root) && root["protected"] is JsonObject;

    /// <summary>Parse a connection file. Throws ConnectionFileException: not ours, made by a newer version, missing its password, wrong password, or damaged.</summary>
    public static DatabaseConfigConnection Read(string text, string passphrase)
    {
        if (!TryRoot(text, out var root) || root == null) throw new ConnectionFileException(NotOurFile);
        // A missing or unreadable version counts as 0, so only an explicit higher number is
        // refused.
        if (Int(root, "version", 0) > FormatVersion) throw new ConnectionFileException(FromTheFuture);

        JsonObject body;
        // The protected block wins when both it and a clear connection block are present.
        if (root["protected"] is JsonObject sealedPart)
        {
            if (string.IsNullOrEmpty(passphrase)) throw new ConnectionFileException(NeedsPassword);
            body = Unseal(sealedPart, passphrase);
        }
        else if (root["connection"] is JsonObject open) body = open;
        else throw new ConnectionFileException(NotOurFile);

        return new DatabaseConfigConnection
        {
            Host = Str(body, "host"),
            Port = Port(body),
            Database = Str(body, "database"),
            Username = Str(body, "username"),
            Password = Str(body, "password"),
            Encryption = Str(body, "encryption") is { Length: > 0 } enc ? enc : "verify",
        };
    }

    private static int Port(JsonObject body)
    {
        var port = Int(body, "port", 5432);
        // Zero, negative or above 65535 becomes 5432; so does a missing or unparsable value,
        // through Int's fallback.
        return port is >= 1 and <= 65535 ? port : 5432;
    }

    // === Crypto internals ===

    private static JsonObject Unseal(JsonObject sealed_, string passphrase)
    {
        try
        {
            var iterations = Int(sealed_, "iterations", Iterations);
            // The iteration count comes from the file, so it is bounded: a tiny count would weaken
            // the key and a huge one would stall the read. Both are reported as a bad password,
            // not a separate error.
            if (iterations is < 100_000 or > 5_000_000) throw new ConnectionFileException(BadPassword);
            if (!string.Equals(Str(sealed_, "kdf"), Kdf, StringComparison.Ordinal)) throw new ConnectionFileException(BadPassword);
            var salt = Convert.FromBase64String(Str(sealed_, "salt"));
            var nonce = Convert.FromBase64String(Str(sealed_, "nonce"));
            var sealedData = Convert.FromBase64String(Str(sealed_, "data"));
            if (sealedData.Length < TagBytes || nonce.Length != NonceBytes) throw new ConnectionFileException(BadPassword);
            // The last 16 bytes of data are the GCM tag, as Write appends them; anything shorter
            // cannot be a sealed block.
            var data = sealedData.AsSpan(0, sealedData.Length - TagBytes);
            var tag = sealedData.AsSpan(sealedData.Length - TagBytes);

            var key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passphrase), salt, iterations, HashAlgorithmName.SHA256, 32);
            var inner = new byte[data.Length];
            try
            {
                using var gcm = new AesGcm(key, TagBytes);
                gcm.Decrypt(nonce, data, tag, inner, Aad);
            }
            finally { CryptographicOperations.ZeroMemory(key); }
            // A sealed block that decrypts to JSON that is not an object is treated like a wrong
            // password.
            return JsonNode.Parse(Encoding.UTF8.GetString(inner)) as JsonObject ?? throw new ConnectionFileException(BadPassword);
        }
        catch (ConnectionFileException) { throw; }
        catch { throw new ConnectionFileException(BadPassword); }
    }

    private static string Str(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    private static int Int(JsonObject o, string key, int fallback)
    {
        if (o[key] is not JsonValue v) return fallback;
        if (v.TryGetValue<int>(out var i)) return i;
        // Accepts whole-number doubles such as 5432.0 within int range; 5432.5 or 1e12 falls
        // through to the fallback.
        if (v.TryGetValue<double>(out var d) && d == Math.Floor(d) && d is >= int.MinValue and <= int.MaxValue) return (int)d;
        // A quoted number such as "5432" is accepted too, parsed with the invariant culture.
        if (v.TryGetValue<string>(out var s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)) return parsed;
        return fallback;
    }

    // === JSON helpers ===

    private static bool TryRoot(string? text, out JsonObject? root)
    {
        root = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        try
        {
            // A leading byte-order mark is stripped before parsing.
            if (JsonNode.Parse(text.TrimStart('\uFEFF')) is not JsonObject parsed) return false;
            if (!string.Equals(Str(parsed, "type"), FileType, StringComparison.Ordinal)) return false;
            var mode = Str(parsed, "mode");
            // Missing or empty is read as PostgreSQL, the only mode there is.
            if (!string.IsNullOrEmpty(mode) && !string.Equals(mode, PostgreSqlMode, StringComparison.Ordinal)) return false;
            root = parsed;
            return true;
        }
        catch (JsonException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (ArgumentException) { return false; }
    }
}
