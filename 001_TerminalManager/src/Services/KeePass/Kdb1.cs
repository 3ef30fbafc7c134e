/*
 * Reads a KeePass 1.x database held in a byte array and returns its folder paths and entries.
 * ReadDatabase checks the fixed header and rejects versions, ciphers, KDF round counts or record
 * counts it will not handle. It then passes the encrypted body to Open, which tries each encoding
 * of the passphrase in turn: it derives a key through AES-KDF and SHA-256, decrypts with AES-CBC,
 * and accepts only plaintext whose SHA-256 equals the header's hash. Parse reads the plaintext as
 * type-size-value fields, groups first and then entries. It builds backslash-joined folder paths
 * from group levels and links each entry to its folder by group id.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using TerminalManager.Localization;
using TerminalManager.Services.KeePass.Crypto;

namespace TerminalManager.Services.KeePass;

/// <summary>
/// KeePass 1.x (<c>.kdb</c>) reader. A small readable format, but the part that must not be skipped is the key
/// check: a wrong composite key may decrypt with valid padding, so acceptance requires the plaintext to hash to
/// the database's declared <c>ContentsHash</c>.
/// </summary>
internal static class Kdb1
{
    private const int HeaderBytes = 124;
    /// <summary>
    /// These are header flag bits read from offset 8. ReadDatabase tests the Twofish bit before the
    /// AES bit, so a file that sets both is rejected as Twofish.
    /// </summary>
    private const uint FlagSha2   = 0x1;
    private const uint FlagAes    = 0x2;
    private const uint FlagArcFour = 0x4;
    private const uint FlagTwofish = 0x8;
    /// <summary>
    /// Only the upper 16 bits of the version must match, so 0x00030004 is accepted and 0x00040000
    /// is rejected.
    /// </summary>
    private const uint VersionCriticalMask = 0xFFFF0000u;
    private const uint Version3 = 0x00030000;

    // Above this a crafted file could pin the CPU for hours before the hash check ever runs.
    private const ulong MaxAesKdfRounds = 100_000_000;

    // Stops a tiny file from claiming hundreds of millions of records.
    private const int MaxRecords = 1_000_000;

    /// <summary>
    /// Returns only the entries and drops the group paths that ReadDatabase also collects.
    /// </summary>
    public static List<KeePassEntry> Read(byte[] file, string? password, byte[]? keyFileKey,
        CancellationToken cancellation = default)
        => ReadDatabase(file, password, keyFileKey, cancellation).Entries;

    internal static Database ReadDatabase(byte[] file, string? password, byte[]? keyFileKey,
        CancellationToken cancellation = default)
    {
        // The header is a fixed offset layout of 124 bytes.
        if (file.Length < HeaderBytes) throw new KeePassFormatException("Not a KeePass 1.x database: too short.");

        uint flags        = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(8));
        uint version      = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(12));
        if ((version & VersionCriticalMask) != Version3)
            throw new KeePassFormatException($"KeePass 1.x database version 0x{version:X8} is not known to this reader.");

        // Only AES databases are read; Twofish is rejected by name.
        if ((flags & FlagTwofish) != 0) throw new KeePassUnsupportedException("Twofish");
        if ((flags & FlagAes) == 0)
            throw new KeePassUnsupportedException($"KDB cipher flags 0x{flags:X}");

        // Header offsets: master seed at 16, IV at 32, group count at 48, entry count at 52,
        // contents hash at 56, transform seed at 88, rounds at 120, which ends the header at byte
        // 124.
        byte[] masterSeed     = file.AsSpan(16, 16).ToArray();
        byte[] iv             = file.AsSpan(32, 16).ToArray();
        uint groups           = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(48));
        uint entries          = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(52));
        byte[] contentsHash   = file.AsSpan(56, 32).ToArray();
        byte[] transformSeed  = file.AsSpan(88, 32).ToArray();
        uint rounds           = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(120));
        // Both limits are checked before any key derivation, so a hostile header fails at no cost.
        // Capping the counts at 1,000,000 also keeps the int casts passed to Parse non-negative.
        if (rounds > MaxAesKdfRounds)
            throw new KeePassKdfLimitsException($"AES-KDF asks for {rounds} rounds; this app stops at {MaxAesKdfRounds}.");
        if (groups > MaxRecords || entries > MaxRecords)
            throw new KeePassFormatException("KeePass 1.x database claims an absurd number of records.");

        byte[] cipher = file.AsSpan(HeaderBytes).ToArray();
        byte[] plain  = Open(cipher, password, keyFileKey, masterSeed, iv, transformSeed, rounds, contentsHash, cancellation);
        try
        {
            return Parse(plain, (int)groups, (int)entries);
        }
        finally
        {
            // Runs even when Parse throws, so the decrypted body is wiped on a format error as
            // well.
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    private static byte[] Open(byte[] ciphertext, string? password, byte[]? keyFileKey, byte[] masterSeed,
        byte[] iv, byte[] transformSeed, uint rounds, byte[] contentsHash, CancellationToken cancellation)
    {
        // A database can be opened by key file alone, but not with neither a passphrase nor a key file.
        if (string.IsNullOrEmpty(password) && keyFileKey is null)
            throw new KeePassWrongKeyException();

        // One derivation per passphrase candidate. Everything a candidate produced is zeroed when it is done,
        // success or not.
        foreach (byte[]? passwordBytes in PasswordCandidates(password))
        {
            // These are declared outside the try so the finally can zero whatever was produced
            // before a failure, for example a composite key built before the KDF throws.
            byte[]? composite = null, transformed = null, finalKey = null;
            try
            {
                composite   = CompositeKey(passwordBytes, keyFileKey);
                transformed = AesKdf.Transform(composite, transformSeed, rounds, cancellation);

                // final = SHA-256(masterSeed ‖ transformed)
                finalKey = SHA256.HashData(Concat(masterSeed, transformed));

                byte[] plain;
                try
                {
                    using Aes aes = Aes.Create();
                    aes.Key = finalKey;
                    plain = aes.DecryptCbc(ciphertext, iv, PaddingMode.PKCS7);
                }
                catch (CryptographicException)
                {
                    continue; // bad padding = wrong key with this candidate; the definitive check is the hash below
                }

                // This comparison is the real acceptance test. SequenceEqual also fails on a
                // length mismatch, and the header always supplies exactly 32 bytes.
                byte[] hash = SHA256.HashData(plain);
                if (hash.AsSpan().SequenceEqual(contentsHash))
                    return plain; // the caller zeroes the accepted plaintext

                // A rejected plaintext is wiped before the next candidate is tried.
                CryptographicOperations.ZeroMemory(plain);
            }
            finally
            {
                // This zeroes the clone yielded by PasswordCandidates, not that method's own copy
                // in seen, so duplicate detection still works for later candidates.
                if (passwordBytes is not null) CryptographicOperations.ZeroMemory(passwordBytes);
                foreach (byte[]? secret in new[] { composite, transformed, finalKey })
                    if (secret is not null) CryptographicOperations.ZeroMemory(secret);
            }
        }

        // Reached once every candidate has failed either the padding or the hash.
        throw new KeePassWrongKeyException();
    }

    /// <summary>
    /// A single null candidate for an empty passphrase; otherwise one candidate per encoding that can represent the
    /// passphrase, in order, duplicates collapsed. Enumerated on demand, so a passphrase that matches with the first
    /// encoding pays for one AES-KDF.
    /// </summary>
    private static IEnumerable<byte[]?> PasswordCandidates(string? password)
    {
        // The null candidate makes CompositeKey use the key file key on its own.
        if (string.IsNullOrEmpty(password)) { yield return null; yield break; }

        // Holds each distinct encoding's bytes so later encodings can be compared against them.
        // The finally wipes them when enumeration completes, and also when Open returns early and
        // disposes the enumerator.
        var seen = new List<byte[]>();
        try
        {
            foreach (var encoding in Encodings())
            {
                byte[] bytes;
                try { bytes = encoding.GetBytes(password); }
                catch (EncoderFallbackException) { continue; } // this encoding cannot represent the passphrase at all
                // For "abc", UTF-8, Windows-1252 and Latin-1 give identical bytes, so only one
                // candidate and one AES-KDF run. For "é", UTF-8 gives C3 A9 while both single-byte
                // encodings give E9, so two candidates are tried.
                bool duplicate = false;
                foreach (byte[] earlier in seen)
                {
                    if (earlier.AsSpan().SequenceEqual(bytes))
                    {
                        duplicate = true;
                        break;
                    }
                }
                if (duplicate)
                {
                    CryptographicOperations.ZeroMemory(bytes);
                    continue;
                }
                seen.Add(bytes);
                yield return (byte[])bytes.Clone(); // keep ours: the caller zeroes it
            }
        }
        finally
        {
            foreach (byte[] b in seen) CryptographicOperations.ZeroMemory(b);
        }
    }

    /// <summary>UTF-8, then Windows-1252 where available, then Latin-1.</summary>
    private static IEnumerable<Encoding> Encodings()
    {
        yield return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        Encoding? latin1 = null;
        try
        {
            // Code page 1252 cannot be obtained through GetEncoding on .NET Core without
            // registering this provider.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            latin1 = Encoding.GetEncoding(1252);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { /* code page unavailable */ }
        // The yield sits outside the try because C# does not allow yield return inside a try block
        // that has a catch clause.
        if (latin1 is not null) yield return latin1;
        yield return Encoding.Latin1;
    }

    /// <summary>
    /// No passphrase gives a copy of the key file key. A passphrase alone gives
    /// SHA-256(passphrase). Both give SHA-256(SHA-256(passphrase) ‖ keyFileKey).
    /// </summary>
    private static byte[] CompositeKey(byte[]? passwordBytes, byte[]? keyFileKey)
    {
        // The key is cloned so Open's finally wipes its own copy and leaves the caller's
        // keyFileKey intact. The null-forgiving operator relies on Open having rejected the case
        // where both inputs are missing.
        if (passwordBytes is null) return (byte[])keyFileKey!.Clone();
        byte[] pwKey = SHA256.HashData(passwordBytes);
        if (keyFileKey is null) return pwKey;
        try { return SHA256.HashData(Concat(pwKey, keyFileKey)); }
        finally { CryptographicOperations.ZeroMemory(pwKey); }
    }

    private static byte[] Concat(byte[] a, byte[] b)
    {
        var r = new byte[a.Length + b.Length];
        a.CopyTo(r, 0);
        b.CopyTo(r, a.Length);
        return r;
    }

    /// <summary>
    /// A single read position, passed by ref to Fields, walks all group records and then all entry
    /// records in order.
    /// </summary>
    private static Database Parse(byte[] data, int groupCount, int entryCount)
    {
        int pos = 0;
        var groups = new List<Group>(groupCount);
        for (int i = 0; i < groupCount; i++)
        {
            var g = new Group();
            // Fields reads a whole record up to its terminator before the switch runs. Field types
            // not listed are ignored, and a repeated type overwrites the earlier value.
            foreach (var (type, field) in Fields(data, ref pos))
            {
                switch (type)
                {
                    case 0x0001: g.Id    = ReadUInt32(field, "group id"); break;
                    case 0x0002: g.Name  = ReadString(field); break;
                    case 0x0008: g.Level = ReadUInt16(field, "group level"); break;
                }
            }
            groups.Add(g);
        }

        // A group's parent is the last group seen one level up.
        var paths = new List<string>(groups.Count);
        var byId = new Dictionary<uint, string>();
        var parents = new Dictionary<int, string>();
        long totalPathChars = 0;
        foreach (var g in groups)
        {
            if (g.Level >= 256)
                throw new KeePassFormatException("KeePass 1.x group tree is nested too deeply.");
            // For levels A(0), B(1), C(1), D(2) this gives A, A\B, A\C and A\C\D. A group whose
            // level-1 parent is missing falls back to its own name, and a nameless group takes its
            // parent's path.
            string parent = g.Level > 0 && parents.TryGetValue(g.Level - 1, out var p) ? p : "";
            g.Path = parent.Length == 0 ? g.Name : g.Name.Length == 0 ? parent : parent + "\\" + g.Name;
            totalPathChars += g.Path.Length;
            // The total is capped at 128 MiB because deep nesting repeats every ancestor's name in
            // each path.
            if (totalPathChars > 128L * 1024 * 1024)
                throw new KeePassFormatException(LocalizationService.T("This file has more folder names than can be imported. Nothing was imported."));
            parents[g.Level] = g.Path;
            paths.Add(g.Path);
            // If two groups share an id, the later one's path wins.
            byId[g.Id] = g.Path;
        }

        var entriesOut = new List<KeePassEntry>(entryCount);
        for (int i = 0; i < entryCount; i++)
        {
            var e = new KeePassEntry();
            // An entry with no group-id field looks up id 0, which resolves to "" unless some
            // group actually has id 0.
            uint groupId = 0;
            foreach (var (type, field) in Fields(data, ref pos))
            {
                switch (type)
                {
                    case 0x0002: groupId = ReadUInt32(field, "entry group id"); break;
                    case 0x0004: e.Title    = ReadString(field); break;
                    case 0x0005: e.Url      = ReadString(field); break;
                    case 0x0006: e.UserName = ReadString(field); break;
                    case 0x0007: e.Password = ReadString(field); break;
                    case 0x0008: e.Notes    = ReadString(field); break;
                }
            }
            e.GroupPath  = byId.TryGetValue(groupId, out var path) ? path : "";
            // Flags KeePass 1.x internal metadata records.
            e.IsMetaInfo = e.Title == "Meta-Info" && e.UserName == "SYSTEM" && e.Url == "$";
            entriesOut.Add(e);
        }

        return new Database(paths, entriesOut);
    }

    /// <summary>
    /// Each field is a 2-byte type, a 4-byte signed size and then the data. A record ends at type
    /// 0xFFFF, and a missing terminator surfaces as a truncation error.
    /// </summary>
    private static IEnumerable<(ushort Type, byte[] Field)> Fields(byte[] data, ref int pos)
    {
        var fields = new List<(ushort, byte[])>();
        while (true)
        {
            if (pos + 6 > data.Length) throw new KeePassFormatException("KeePass 1.x record is truncated.");
            ushort type = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos));
            int size    = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(pos + 2));
            pos += 6;
            // Comparing size with data.Length - pos, rather than pos + size with data.Length,
            // avoids int overflow on a huge size.
            if (size < 0 || size > data.Length - pos) throw new KeePassFormatException("KeePass 1.x record is truncated.");
            byte[] field = data.AsSpan(pos, size).ToArray();
            pos += size;

            // The terminator's own data has already been skipped, so the next record starts right
            // after it.
            if (type == 0xFFFF) break;
            fields.Add((type, field));
        }
        return fields;
    }

    private static string ReadString(byte[] field)
    {
        // Trailing zeros are stripped before decoding; all-zero decodes to "".
        int len = field.Length;
        while (len > 0 && field[len - 1] == 0) len--;
        // With field bytes [0x41, 0x00, 0x00], len becomes 1 and the result is "A".
        return Encoding.UTF8.GetString(field, 0, len);
    }

    private static uint ReadUInt32(byte[] field, string what)
    {
        // An exact length is required, so a short or padded id is a format error rather than a
        // misread.
        if (field.Length != 4) throw new KeePassFormatException("KeePass 1.x " + what + " is not 4 bytes.");
        return BinaryPrimitives.ReadUInt32LittleEndian(field);
    }

    private static ushort ReadUInt16(byte[] field, string what)
    {
        if (field.Length != 2) throw new KeePassFormatException("KeePass 1.x " + what + " is not 2 bytes.");
        return BinaryPrimitives.ReadUInt16LittleEndian(field);
    }

    /// <summary>
    /// Carries group paths in file order alongside the entries, for callers that need empty folders
    /// too.
    /// </summary>
    internal sealed record Database(List<string> GroupPaths, List<KeePassEntry> Entries);

    /// <summary>
    /// Level holds a ushort read from the file. Path stays empty until the path-building loop sets
    /// it.
    /// </summary>
    private sealed class Group
    {
        public uint   Id;
        public int    Level;
        public string Name = "";
        public string Path = "";
    }
}
