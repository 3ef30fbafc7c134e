/*
 * Decrypts a KDBX 3.x or 4.x password database into a list of entries. Read drives the whole path:
 * ParseHeader splits the outer header into fields, and a composite key is built from the password
 * and key file. That key is stretched by AES-KDF or Argon2 and hashed with the master seed into
 * the payload key. For 4.x the HMAC-authenticated block stream is checked and decrypted, and its
 * inner header supplies the protected-value stream; for 3.x the decrypted block stream is
 * hash-checked and the outer header supplies it. The XML then goes to KeePassXml with an unprotect
 * function whose cipher state must be consumed in document order.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using TerminalManager.Services.KeePass.Crypto;

namespace TerminalManager.Services.KeePass;

/// <summary>
/// Reads a KDBX 3.x or 4.x database.
///
/// The composite key is SHA-256 over SHA-256(password) followed by the key file's key.
/// KDBX 3.x transforms it with AES-KDF; 4.x with AES-KDF or Argon2, whose parameters come
/// from the header. The result is SHA-256'd with the master seed into the payload key.
/// A 4.x header is checked (SHA-256 and HMAC) before the payload is read; every KDF
/// parameter is bounded before any work is done.
///
/// Protected values are handed to KeePassXml together with the inner stream that
/// unprotects them.
/// </summary>
internal static class Kdbx
{
    /// <summary>Upper bound on a single header field.</summary>
    const int MaxHeaderFieldBytes = 1 << 20;
    /// <summary>Upper bound on a single payload block.</summary>
    const int MaxBlockBytes = 100 << 20;
    /// <summary>Upper bound on the decompressed payload.</summary>
    const long MaxPlaintextBytes = 64L << 20;
    /// <summary>Upper bounds on the KDF parameters a file may ask for: without them a
    /// header field could demand any amount of memory or time before the key is known to
    /// be right.</summary>
    const ulong MaxArgon2MemoryBytes = 1UL << 30;
    /// <summary>
    /// Capping iterations as well as memory bounds memory × iterations at 2^30 × 1,000, far below
    /// ulong's range, so the work check in TransformKdbx4 cannot wrap.
    /// </summary>
    const ulong MaxArgon2Iterations = 1_000;
    const uint MaxArgon2Parallelism = 64;
    /// <summary>
    /// Checked in both the 3.x and 4.x AES-KDF paths; in 3.x it is the only guard before key work,
    /// since that header is checked only after decryption, through Meta/HeaderHash.
    /// </summary>
    const ulong MaxAesKdfRounds = 100_000_000;
    /// <summary>Upper bound on Argon2 memory × iterations.</summary>
    const ulong MaxArgon2WorkBytes = 8_589_934_592;

    /// <summary>
    /// Fixed nonce for the Salsa20 inner stream; only the key, derived from the file's stream key,
    /// differs between files.
    /// </summary>
    static readonly byte[] Salsa20Nonce =
        { 0xE8, 0x30, 0x09, 0x4B, 0x97, 0x20, 0x5D, 0x2A };

    // The cipher of the payload (the inner stream is separate).
    const string CipherAes256 = "31C1F2E6BF714350BE5805216AFC5AFF";
    /// <summary>
    /// Compared with Convert.ToHexString output, which is uppercase hex of the 16 id bytes, so
    /// these strings must stay uppercase to match.
    /// </summary>
    const string CipherChaCha20 = "D6038A2B8B6F4CB5A524339A31DBB59A";
    const string CipherTwofish = "AD68F29F576F4BB9A36AD47AF965346C";
    const string CipherAes128 = "61AB05A1946441C38D743A563DF8DD35";

    // KDF ids in a 4.x file: AES-KDF under two ids, and Argon2.
    const string KdfAes = "C9D9F39A628A4460BF740D08C18A4FEA";
    /// <summary>
    /// Both AES-KDF ids lead to the same transform; the two Argon2 ids differ only in the
    /// Argon2Type passed on.
    /// </summary>
    const string KdfAesKdbx4 = "7C02BB8279A74AC0927D114A00648238";
    const string KdfArgon2d = "EF636DDF8C29444B91F7A9A403E30A0C";
    const string KdfArgon2id = "9E298B1956DB4773B23DFC3EC6F0A1E6";

    /// <summary>
    /// Outer header field ids; ParseHeader stores any id byte, known or not, and Require and
    /// Optional look fields up by casting these values.
    /// </summary>
    enum HeaderField : byte
    {
        EndOfHeader = 0,
        Comment = 1,
        CipherId = 2,
        CompressionFlags = 3,
        MasterSeed = 4,
        TransformSeed = 5,
        TransformRounds = 6,
        EncryptionIv = 7,
        ProtectedStreamKey = 8,
        StreamStartBytes = 9,
        InnerRandomStreamId = 10,
        KdfParameters = 11,
        PublicCustomData = 12,
    }

    /// <summary>
    /// Field ids of the 4.x inner header; only StreamId and StreamKey are kept, and Binary entries
    /// and other ids are stepped over.
    /// </summary>
    enum InnerField : byte
    {
        End = 0,
        StreamId = 1,
        StreamKey = 2,
        Binary = 3,
    }

    /// <summary>
    /// Returns the database's entries or throws: KeePassWrongKeyException when the key fails its
    /// check, KeePassFormatException for damage, and KeePassUnsupportedException or
    /// KeePassKdfLimitsException for what this reader refuses. The caller keeps ownership of
    /// keyFileKey, which is not zeroed here. The token goes only to the key transform.
    /// </summary>
    public static List<KeePassEntry> Read(
        byte[] file, string password, byte[]? keyFileKey, CancellationToken cancellation = default)
    {
        // For 4.x the header's SHA-256 is checked before any key work, so a damaged header is
        // reported as damage rather than as a wrong key.
        var header = ParseHeader(file);
        if (header.Major == 4) VerifyHeaderHash(file, header);

        // The cipher id must be exactly 16 bytes; only AES-256 and ChaCha20 go on, and the chosen
        // name steers the IV length check and Decrypt.
        var cipher = Convert.ToHexString(header.Require(HeaderField.CipherId, 16)) switch
        {
            CipherAes256 => "AES-256",
            CipherChaCha20 => "ChaCha20",
            CipherTwofish => throw new KeePassUnsupportedException("Twofish"),
            CipherAes128 => throw new KeePassUnsupportedException("AES-128"),
            var unknown => throw new KeePassUnsupportedException("cipher " + unknown),
        };

        // Only 0 (no compression) and 1 (gzip) are accepted; a value of 2, say, is refused as a
        // format error.
        var flags = BinaryPrimitives.ReadUInt32LittleEndian(header.Require(HeaderField.CompressionFlags, 4));
        if (flags > 1) throw new KeePassFormatException($"KDBX compression {flags} is not known.");
        var gzip = flags == 1;

        // The master seed must be exactly 32 bytes; it is mixed in after the KDF, so it varies the
        // payload key without changing the KDF's cost.
        var masterSeed = header.Require(HeaderField.MasterSeed, 32);
        // IV length is checked against the cipher: ChaCha20 takes a 12-byte nonce and AES-CBC a
        // 16-byte IV, so a 16-byte IV with ChaCha20 is refused.
        var iv = header.Require(HeaderField.EncryptionIv);
        if (iv.Length != (cipher == "ChaCha20" ? 12 : 16))
            throw new KeePassFormatException($"KDBX IV has {iv.Length} bytes, not what {cipher} takes.");

        // Declared outside the try so the finally can zero and dispose whatever was assigned
        // before an exception.
        byte[]? composite = null, transformed = null, payloadKey = null, hmacBase = null;
        IDisposable? innerStream = null;
        try
        {
            composite = CompositeKey(password, keyFileKey);
            transformed = header.Major == 4
                ? TransformKdbx4(header, composite, cancellation)
                : TransformKdbx3(header, composite, cancellation);
            // The payload key is SHA-256 of the 32-byte master seed followed by the 32-byte
            // transformed key: 64 bytes in, 32 out.
            payloadKey = SHA256.HashData(Concat(masterSeed, transformed));

            byte[] xml;
            Func<byte[], byte[]> unprotect;
            if (header.Major == 4)
            {
                // The block HMAC base appends a single 1 byte: SHA-512 over those 65 bytes gives
                // 64, which BlockHmacKey then mixes with each block index.
                hmacBase = SHA512.HashData(Concat(masterSeed, transformed, new byte[] { 1 }));
                // In 4.x the protected-value stream id and key come from the decrypted inner
                // header; in 3.x they come from the outer header.
                var inner = ReadKdbx4Payload(file, header, cipher, payloadKey, iv, hmacBase, gzip);
                (innerStream, unprotect) = InnerStream(inner.StreamId, inner.StreamKey);
                xml = inner.Xml;
            }
            else
            {
                // 3.x has no HMAC, so a wrong key is caught by the stream start bytes inside
                // ReadKdbx3Payload.
                xml = ReadKdbx3Payload(file, header, cipher, payloadKey, iv, gzip);
                (innerStream, unprotect) = InnerStream(
                    BinaryPrimitives.ReadInt32LittleEndian(header.Require(HeaderField.InnerRandomStreamId, 4)),
                    header.Require(HeaderField.ProtectedStreamKey));
            }

            try
            {
                // The XML buffer is wrapped read-only; it must be parsed before the 3.x header
                // hash can be read out of Meta.
                var doc = KeePassXml.Load(new MemoryStream(xml, writable: false));
                // A KDBX 3.x file keeps a SHA-256 of its header bytes in Meta.
                if (header.Major == 3)
                    CheckHeaderHash(doc, file.AsSpan(0, header.End));
                // ReadXml2 calls unprotect while the inner stream is still alive; disposal waits
                // for the outer finally.
                return KeePassXml.ReadXml2(doc, unprotect);
            }
            finally
            {
                // Zeroed once the entries are built, whether parsing succeeded or threw.
                CryptographicOperations.ZeroMemory(xml);
            }
        }
        finally
        {
            innerStream?.Dispose();
            // hmacBase stays null on the 3.x path, and a step that threw early leaves later keys
            // null, hence the null test.
            foreach (var key in new[] { composite, transformed, payloadKey, hmacBase })
                if (key != null) CryptographicOperations.ZeroMemory(key);
        }
    }

    // =====================================================================
    // Header
    //
    // Signature (8 bytes), minor version, major version, then fields: id byte, length
    // (16-bit in 3.x, 32-bit in 4.x), value, up to and including the end-of-header field.
    // =====================================================================

    sealed class Header
    {
        /// <summary>
        /// Keyed by the raw id byte; a repeated id keeps only its last value.
        /// </summary>
        public readonly Dictionary<byte, byte[]> Fields = new();
        public int Major, Minor;
        /// <summary>Where the end-of-header field ended, so the header hashes can be
        /// computed over exactly what was read.</summary>
        public int End;

        /// <summary>
        /// With no length any size passes; with one, a mismatch throws, e.g. a 31-byte MasterSeed
        /// where 32 is required.
        /// </summary>
        public byte[] Require(HeaderField id, int? length = null)
        {
            if (!Fields.TryGetValue((byte)id, out var value))
                throw new KeePassFormatException($"KDBX header field {id} is missing.");
            if (length != null && value.Length != length)
                throw new KeePassFormatException(
                    $"KDBX header field {id} has {value.Length} bytes, expected {length}.");
            return value;
        }

        /// <summary>
        /// Like Require, but returns null for a missing field instead of throwing, and checks no
        /// length.
        /// </summary>
        public byte[]? Optional(HeaderField id) =>
            Fields.TryGetValue((byte)id, out var value) ? value : null;
    }

    /// <summary>
    /// Walks the type-length-value fields after the 12-byte prefix and stops at id 0, recording in
    /// End where the header's bytes finish.
    /// </summary>
    static Header ParseHeader(byte[] file)
    {
        // Twelve bytes cover the 8-byte signature and the two 16-bit version numbers read next.
        if (file.Length < 12) throw new KeePassFormatException("Not a KDBX file: too short.");
        var header = new Header
        {
            Minor = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(8)),
            Major = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(10)),
        };
        // Only the major version is checked; any minor value passes.
        if (header.Major is not (3 or 4))
            throw new KeePassFormatException(
                $"KDBX major version {header.Major} is not known to this reader.");

        // 3.x fields carry a 16-bit length and 4.x a 32-bit one, so the per-field prefix is 3 or 5
        // bytes.
        var lengthSize = header.Major == 4 ? 4 : 2;
        var index = 12;
        while (true)
        {
            // There must be room for the id byte and the length before either is read.
            if (index + 1 + lengthSize > file.Length)
                throw new KeePassFormatException("KDBX header is truncated.");
            var id = file[index++];
            var length = lengthSize == 4
                ? BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(index))
                : BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(index));
            index += lengthSize;
            // A 4.x length is read signed, so one with its top bit set comes out negative and is
            // refused, along with anything over 1 MiB or past the file's end.
            if (length < 0 || length > MaxHeaderFieldBytes || index + length > file.Length)
                throw new KeePassFormatException("KDBX header is truncated or absurd.");
            var value = file.AsSpan(index, length).ToArray();
            index += length;
            // The end field's value is consumed before the break, so End points past it: for a 3.x
            // end field at offset 200 with length 4, End = 200 + 1 + 2 + 4 = 207.
            if (id == 0) break;   // end of header
            header.Fields[id] = value;
        }
        header.End = index;
        return header;
    }

    // =====================================================================
    // Composite key
    //
    // SHA-256 over the SHA-256 of the password followed by the key file's key. Either may
    // be absent, but not both.
    // =====================================================================

    static byte[] CompositeKey(string password, byte[]? keyFileKey)
    {
        // Parts are added in order, password hash first, since the concatenation order changes the
        // composite key.
        var parts = new List<byte[]>();
        // An empty password counts as no password and adds no part at all.
        if (!string.IsNullOrEmpty(password))
            parts.Add(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
        // The key file's key goes in as given, without hashing here.
        if (keyFileKey != null) parts.Add(keyFileKey);
        // With neither a password nor a key file there is nothing to derive from, and it is
        // reported as a wrong key.
        if (parts.Count == 0) throw new KeePassWrongKeyException();
        try { return SHA256.HashData(Concat(parts.ToArray())); }
        finally
        {
            // Only the password hash created here is zeroed; the caller's key file array is left
            // untouched.
            foreach (var part in parts)
                if (!ReferenceEquals(part, keyFileKey))
                    CryptographicOperations.ZeroMemory(part);
        }
    }

    // =====================================================================
    // Key transformation
    // =====================================================================

    static byte[] TransformKdbx3(Header header, byte[] composite, CancellationToken cancellation)
    {
        // The 3.x transform takes the outer header's 32-byte seed and its little-endian 64-bit
        // round count.
        var seed = header.Require(HeaderField.TransformSeed, 32);
        var rounds = BinaryPrimitives.ReadUInt64LittleEndian(header.Require(HeaderField.TransformRounds, 8));
        // A KDBX 3.x header is not authenticated before this work is done.
        if (rounds > MaxAesKdfRounds)
            throw new KeePassKdfLimitsException(
                $"AES-KDF asks for {rounds} rounds; this app stops at {MaxAesKdfRounds}.");
        return AesKdf.Transform(composite, seed, rounds, cancellation);
    }

    static byte[] TransformKdbx4(Header header, byte[] composite, CancellationToken cancellation)
    {
        // The KDF parameters are a variant dictionary whose $UUID entry picks the algorithm and
        // whose other entries are read with type checks.
        var withParams = VariantDictionary.Parse(header.Require(HeaderField.KdfParameters));
        switch (Convert.ToHexString(withParams.Bytes("$UUID")))
        {
            case KdfAes or KdfAesKdbx4:
            {
                // R must be a UInt64 and S a byte array; a seed of any length but 32 is a format
                // error, and more than 100,000,000 rounds a limits error.
                var rounds = withParams.UInt64("R");
                var seed = withParams.Bytes("S");
                if (seed.Length != 32) throw new KeePassFormatException("AES-KDF seed is not 32 bytes.");
                if (rounds > MaxAesKdfRounds) throw new KeePassKdfLimitsException(
                    $"AES-KDF asks for {rounds} rounds; this app stops at {MaxAesKdfRounds}.");
                return AesKdf.Transform(composite, seed, rounds, cancellation);
            }
            case var kdf when kdf is KdfArgon2d or KdfArgon2id:
            {
                var salt = withParams.Bytes("S");
                var parallelism = withParams.UInt32("P");
                var memory = withParams.UInt64("M");          // bytes
                var iterations = withParams.UInt64("I");
                var version = withParams.UInt32("V");
                var secret = withParams.OptionalBytes("K");
                var associated = withParams.OptionalBytes("A");
                // Each parameter is capped before anything else is checked, so an oversized
                // request is refused before Argon2.Hash runs.
                if (memory > MaxArgon2MemoryBytes || iterations > MaxArgon2Iterations
                    || parallelism > MaxArgon2Parallelism)
                    throw new KeePassKdfLimitsException(
                        $"Argon2 asks for {memory >> 20} MB × {iterations} iterations × {parallelism} lanes; " +
                        $"this app stops at {MaxArgon2MemoryBytes >> 20} MB, {MaxArgon2Iterations} iterations " +
                        $"and {MaxArgon2Parallelism} lanes.");
                // Example: 1 GiB of memory with 8 iterations is exactly 8 GiB of work and passes;
                // with 9 iterations it is refused.
                if (memory * iterations > MaxArgon2WorkBytes)
                    throw new KeePassKdfLimitsException(
                        $"Argon2 asks for {memory >> 20} MB × {iterations} iterations; " +
                        $"this app stops at {MaxArgon2WorkBytes >> 30} GB·passes of work.");
                // Only the two version values 0x13 and 0x10 are accepted, and the value is passed
                // on as given.
                if (version != 0x13 && version != 0x10)
                    throw new KeePassUnsupportedException($"Argon2 version 0x{version:X}");
                // Memory must give each lane at least 8 KiB: with P = 4, M must be at least 32,768
                // bytes. A salt under 8 bytes, or zero iterations or lanes, is refused.
                if (salt.Length < 8 || iterations == 0 || parallelism == 0 || memory < 8 * 1024 * parallelism)
                    throw new KeePassFormatException("Argon2 parameters are out of range.");

                // M is divided down to KiB with truncation, e.g. 67,108,864 bytes become 65,536
                // KiB; the output is 32 bytes, the same length as the 3.x transform's.
                return Argon2.Hash(
                    kdf == KdfArgon2d ? Argon2Type.Argon2d : Argon2Type.Argon2id,
                    (int)version, composite, salt, parallelism,
                    // "M" is in bytes; the algorithm takes KiB.
                    (uint)(memory / 1024), (uint)iterations, 32,
                    secret != null ? secret : [],
                    associated != null ? associated : [],
                    cancellation);
            }
            // Any UUID not matched above is refused as unsupported, with its hex in the message.
            case var kdf:
                throw new KeePassUnsupportedException("KDF " + kdf);
        }
    }

    // =====================================================================
    // KDBX 4.x header checks
    //
    // Right after the header: its SHA-256, then its HMAC-SHA-256 under the block key
    // for index ulong.MaxValue.
    // =====================================================================

    static void VerifyHeaderHash(byte[] file, Header header)
    {
        // Checks only the 32 bytes right after the header; the HMAC after them needs the derived
        // key and is checked in ReadKdbx4Payload.
        var end = header.End;
        // Both checks must be present: 32 bytes of SHA-256 and 32 bytes of HMAC.
        if (file.Length < end + 64)
            throw new KeePassFormatException("KDBX file ends inside its header checks.");
        if (!SHA256.HashData(file.AsSpan(0, end)).AsSpan().SequenceEqual(file.AsSpan(end, 32)))
            throw new KeePassFormatException("The KDBX header is damaged: its SHA-256 does not match.");
    }

    // =====================================================================
    // KDBX 4.x payload
    //
    // After the header checks, per block a 32-byte HMAC-SHA-256, a 4-byte length and the
    // ciphertext, the final one empty. Each block's key is SHA-512(LE64 index ||
    // SHA-512(master seed || transformed key || 1)); the HMAC covers index, length and
    // ciphertext, so a damaged block is refused rather than decrypted. The decrypted
    // payload starts with the inner header (stream id, stream key, binaries), then the XML.
    // =====================================================================

    readonly record struct InnerHeader(int StreamId, byte[] StreamKey, byte[] Xml);

    /// <summary>
    /// Authenticates the header and every block, joins the block ciphertexts, decrypts them in one
    /// pass, then splits the inner header from the XML. The returned StreamKey and Xml are fresh
    /// arrays, not views of the plaintext.
    /// </summary>
    static InnerHeader ReadKdbx4Payload(
        byte[] file, Header header, string cipher, byte[] cipherKey, byte[] iv, byte[] hmacBase, bool gzip)
    {
        var pos = header.End;
        var headerBytes = file.AsSpan(0, pos);

        // Header HMAC, over the header with block index ulong.MaxValue.
        {
            // The header's key uses index ulong.MaxValue, so it differs from any payload block's
            // key, whose indices count up from 0.
            var key = BlockHmacKey(ulong.MaxValue, hmacBase);
            var expected = HMACSHA256.HashData(key, headerBytes);
            CryptographicOperations.ZeroMemory(key);
            // The header's SHA-256 already passed, so a failing HMAC here means the derived key is
            // wrong rather than that the file is damaged.
            if (!CryptographicOperations.FixedTimeEquals(expected, file.AsSpan(pos + 32, 32)))
                throw new KeePassWrongKeyException();
        }
        // Skip the 32-byte hash and the 32-byte HMAC to reach the first block.
        pos += 64;

        var payload = new MemoryStream();
        // Holds the 8-byte block index followed by the 4-byte length, the prefix the block HMAC
        // covers ahead of the ciphertext.
        Span<byte> blockLength = stackalloc byte[12];
        ulong index = 0;
        while (true)
        {
            // Each block starts with a 32-byte HMAC and a 4-byte length.
            if (pos + 32 + 4 > file.Length) throw new KeePassFormatException("KDBX block stream is truncated.");
            var hmac = file.AsSpan(pos, 32);
            var length = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(pos + 32));
            // A length must be non-negative, at most 100 MiB and fit in the file.
            if (length < 0 || length > MaxBlockBytes || pos + 36 + length > file.Length)
                throw new KeePassFormatException("KDBX block stream is truncated or absurd.");
            var ciphertext = file.AsSpan(pos + 36, length);

            BinaryPrimitives.WriteUInt64LittleEndian(blockLength, index);
            BinaryPrimitives.WriteInt32LittleEndian(blockLength[8..], length);
            // Each block gets its own key from its index, so blocks that are reordered or dropped
            // fail their HMAC.
            var blockKey = BlockHmacKey(index, hmacBase);
            using (var hmacCalc = new HMACSHA256(blockKey))
            {
                // The HMAC input is index, then length, then ciphertext; the index comes from the
                // loop counter, not from the file.
                hmacCalc.TransformBlock(blockLength.ToArray(), 0, 12, null, 0);
                hmacCalc.TransformFinalBlock(ciphertext.ToArray(), 0, length);
                if (!CryptographicOperations.FixedTimeEquals(hmacCalc.Hash!, hmac))
                    throw new KeePassFormatException("A KDBX block fails its HMAC: the file is damaged.");
            }
            CryptographicOperations.ZeroMemory(blockKey);

            // The empty final block is still authenticated before the loop stops; a stream that
            // ends without it fails the truncation check.
            pos += 36 + length;
            if (length == 0) break;
            payload.Write(ciphertext);
            index++;
        }
        // All blocks are decrypted together under one IV; since every block passed its HMAC, a
        // padding failure counts as damage.
        var plaintext = Decrypt(cipher, cipherKey, iv, payload.ToArray(), true);
        if (gzip) plaintext = Gunzip(plaintext);

        // Inner header: id byte, 4-byte length, value, up to the end field.
        var streamId = 0;
        byte[]? streamKey = null;
        var offset = 0;
        while (true)
        {
            // Each inner field is an id byte, a 32-bit length and a value; five bytes must remain
            // before the prefix is read.
            if (offset + 5 > plaintext.Length)
                throw new KeePassFormatException("KDBX inner header is truncated.");
            var id = plaintext[offset];
            var size = BinaryPrimitives.ReadInt32LittleEndian(plaintext.AsSpan(offset + 1));
            offset += 5;
            // A negative size or one running past the plaintext's end is refused.
            if (size < 0 || size > plaintext.Length - offset)
                throw new KeePassFormatException("KDBX inner header is truncated.");
            if (id == (byte)InnerField.End) break;
            // A repeated StreamId or StreamKey keeps its last value; a missing StreamId leaves 0,
            // which InnerStream refuses.
            if (id == (byte)InnerField.StreamId)
            {
                if (size != 4)
                    throw new KeePassFormatException("KDBX inner header: the stream id is not 4 bytes.");
                streamId = BinaryPrimitives.ReadInt32LittleEndian(plaintext.AsSpan(offset, size));
            }
            else if (id == (byte)InnerField.StreamKey)
            {
                streamKey = plaintext.AsSpan(offset, size).ToArray();
            }
            offset += size;
        }
        if (streamKey == null)
            throw new KeePassFormatException("KDBX inner header has no stream key.");
        // Everything after the end field is the XML; it is copied out so the whole plaintext,
        // stream key bytes included, can be zeroed.
        var xml = plaintext.AsSpan(offset).ToArray();
        CryptographicOperations.ZeroMemory(plaintext);
        return new InnerHeader(streamId, streamKey, xml);
    }

    /// <summary>
    /// Example: index 0 gives eight zero bytes followed by the 64-byte base, and SHA-512 of those
    /// 72 bytes is the 64-byte HMAC key; ulong.MaxValue gives eight 0xFF bytes instead.
    /// </summary>
    static byte[] BlockHmacKey(ulong index, byte[] hmacBase)
    {
        Span<byte> idBytes = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(idBytes, index);
        return SHA512.HashData(Concat(idBytes.ToArray(), hmacBase));
    }

    // =====================================================================
    // KDBX 3.x payload
    //
    // After decryption the first 32 bytes must equal the header's stream start bytes;
    // otherwise the key is wrong. Then blocks: a 4-byte index counting from 0, SHA-256 of
    // the data, a 4-byte length and the data; the final one has no data and a zero hash.
    // =====================================================================

    static byte[] ReadKdbx3Payload(
        byte[] file, Header header, string cipher, byte[] cipherKey, byte[] iv, bool gzip)
    {
        // In 3.x everything after the header is one ciphertext, with no outer hash or HMAC.
        var encrypted = file.AsSpan(header.End).ToArray();
        var startBytes = header.Require(HeaderField.StreamStartBytes, 32);
        // A padding failure here means the wrong key, since nothing has authenticated the data
        // yet.
        var ciphertext = Decrypt(cipher, cipherKey, iv, encrypted, wrongKeyIsDamage: false);

        // The decrypted buffer's first 32 bytes must equal the header's stream start bytes; that
        // comparison is the 3.x key check.
        if (ciphertext.Length < 32 || !ciphertext.AsSpan(0, 32).SequenceEqual(startBytes))
        {
            CryptographicOperations.ZeroMemory(ciphertext);
            throw new KeePassWrongKeyException();
        }

        var plaintext = new MemoryStream();
        var pos = 32;
        uint expectedIndex = 0;
        while (true)
        {
            // Each block header is 40 bytes: a 4-byte index, a 32-byte SHA-256 and a 4-byte
            // length.
            if (pos + 40 > ciphertext.Length)
                throw new KeePassFormatException("KDBX block stream is truncated.");
            var index = BinaryPrimitives.ReadUInt32LittleEndian(ciphertext.AsSpan(pos));
            var hash = ciphertext.AsSpan(pos + 4, 32);
            var length = BinaryPrimitives.ReadInt32LittleEndian(ciphertext.AsSpan(pos + 36));
            // Indices must run 0, 1, 2 and so on, with no gap or repeat.
            if (index != expectedIndex)
                throw new KeePassFormatException("KDBX block stream is out of order: the file is damaged.");
            if (length < 0 || length > MaxBlockBytes || pos + 40 + length > ciphertext.Length)
                throw new KeePassFormatException("KDBX block stream is truncated or absurd.");
            pos += 40;
            if (length == 0)
            {
                // The final empty block must carry an all-zero hash field.
                if (hash.IndexOfAnyExcept((byte)0) >= 0)
                    throw new KeePassFormatException("KDBX final block has a hash: the file is damaged.");
                break;
            }

            var data = ciphertext.AsSpan(pos, length);
            // Each data block must match its SHA-256 before it is kept.
            if (!SHA256.HashData(data).AsSpan().SequenceEqual(hash))
                throw new KeePassFormatException("A KDBX block fails its hash: the file is damaged.");
            plaintext.Write(data);
            // Example: a 1,000-byte first block at position 32 puts the next block header at 32 +
            // 40 + 1,000 = 1,072.
            pos += length;
            expectedIndex++;
        }
        // The decrypted block stream is zeroed once its data blocks have been copied out.
        CryptographicOperations.ZeroMemory(ciphertext);
        var bytes = plaintext.ToArray();
        // Gunzip zeroes the joined bytes it receives and returns a new array.
        return gzip ? Gunzip(bytes) : bytes;
    }

    // =====================================================================
    // KDBX 3.x header hash
    //
    // The XML's Meta/HeaderHash holds a SHA-256 of the file's header bytes.
    // =====================================================================

    static void CheckHeaderHash(XDocument doc, ReadOnlySpan<byte> headerBytes)
    {
        // The element is optional; when present it must match.
        var element = doc.Root?.Element("Meta")?.Element("HeaderHash");
        // A missing or blank HeaderHash is accepted; only a present value is checked.
        if (element == null || string.IsNullOrWhiteSpace(element.Value)) return;

        byte[] hash;
        // Whitespace around the value is trimmed before decoding; bad Base64 becomes a format
        // error.
        try { hash = Convert.FromBase64String(element.Value.Trim()); }
        catch (FormatException) { throw new KeePassFormatException("Meta/HeaderHash is not Base64."); }

        // The hash covers the header bytes from offset 0 to End, including the end-of-header
        // field.
        if (!SHA256.HashData(headerBytes).AsSpan().SequenceEqual(hash))
            throw new KeePassFormatException(
                "The KDBX header is damaged: Meta/HeaderHash does not match.");
    }

    // =====================================================================
    // Decryption and gzip
    // =====================================================================

    static byte[] Decrypt(string cipher, byte[] key, byte[] iv, byte[] ciphertext, bool wrongKeyIsDamage)
    {
        // ChaCha20 is a stream cipher with no padding, so only the AES-CBC branch below maps a
        // decryption failure to an exception.
        if (cipher == "ChaCha20")
        {
            using var chacha = new ChaCha20(key, iv, 0);
            var data = (byte[])ciphertext.Clone();   // ChaCha20 decrypts in place
            chacha.Process(data);
            return data;
        }
        try
        {
            using var aes = Aes.Create();
            // The 32-byte payload key makes this AES-256 in CBC mode with PKCS7 padding; bad
            // padding raises the CryptographicException handled below.
            aes.Key = key;
            return aes.DecryptCbc(ciphertext, iv, PaddingMode.PKCS7);
        }
        catch (CryptographicException)
        {
            // With authenticated blocks the key is already known to be right, so bad
            // padding means damage; otherwise it means the wrong key.
            if (wrongKeyIsDamage)
                throw new KeePassFormatException("The KDBX payload cannot be decrypted: the file is damaged.");
            throw new KeePassWrongKeyException();
        }
    }

    /// <summary>
    /// Inflates in 64 KiB chunks and counts the output, so a small payload that expands hugely is
    /// stopped at 64 MiB.
    /// </summary>
    static byte[] Gunzip(byte[] data)
    {
        // The input array is zeroed in the finally whether inflation succeeds or fails, so callers
        // must not use it afterwards.
        try
        {
            using var input = new MemoryStream(data, writable: false);
            using var gzip = new GZipStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            var chunk = new byte[64 * 1024];
            long total = 0;
            int read;
            while ((read = gzip.Read(chunk, 0, chunk.Length)) > 0)
            {
                total += read;
                // The limit is inclusive: exactly 67,108,864 bytes are read in full, and one more
                // byte throws.
                if (total > MaxPlaintextBytes)
                    throw new KeePassFormatException("The KDBX payload inflates past what this app will read.");
                output.Write(chunk, 0, read);
            }
            return output.ToArray();
        }
        catch (InvalidDataException)
        {
            // Bad gzip data surfaces as InvalidDataException and is reported as damage.
            throw new KeePassFormatException("The KDBX payload is not valid gzip: the file is damaged.");
        }
        finally { CryptographicOperations.ZeroMemory(data); }
    }

    // =====================================================================
    // Inner stream (protected strings)
    // =====================================================================

    static (IDisposable stream, Func<byte[], byte[]> unprotect) InnerStream(int id, byte[] key)
    {
        // Returns the cipher for disposal plus an unprotect function that copies each value and
        // runs it through that shared cipher. Because the keystream carries on, unprotect must be
        // called once per protected value, in document order; skipping or reordering one garbles
        // every later value.
        switch (id)
        {
            case 2:
            {
                // Salsa20 keyed with the SHA-256 of the stream key and a fixed nonce; the
                // keystream runs on across successive values.
                var salsa = new Salsa20(SHA256.HashData(key), Salsa20Nonce);
                // The closure captures salsa itself, so each call advances the same keystream.
                return (salsa, bytes =>
                {
                    var result = (byte[])bytes.Clone();
                    salsa.Process(result);
                    return result;
                });
            }
            case 3:
            {
                // ChaCha20 keyed and nonced from the SHA-512 of the stream key.
                var sha = SHA512.HashData(key);
                // The first 32 bytes of the 64-byte SHA-512 form the key and the next 12 the
                // nonce.
                var chacha = new ChaCha20(sha.AsSpan(0, 32), sha.AsSpan(32, 12), 0);
                CryptographicOperations.ZeroMemory(sha);
                return (chacha, bytes =>
                {
                    var result = (byte[])bytes.Clone();
                    chacha.Process(result);
                    return result;
                });
            }
            // Stream id 1 is refused by name; any other id not handled above, including 0, falls
            // to the default.
            case 1:
                throw new KeePassUnsupportedException("ArcFourVariant");
            default:
                throw new KeePassUnsupportedException($"inner stream {id}");
        }
    }

    // =====================================================================
    // KDF parameters (KDBX 4.x variant dictionary)
    // =====================================================================

    sealed class VariantDictionary
    {
        /// <summary>
        /// Entries by name, compared ordinally, each with its type byte and raw value; a repeated
        /// name keeps its last entry.
        /// </summary>
        readonly Dictionary<string, (byte Type, byte[] Value)> _items = new(StringComparer.Ordinal);

        public static VariantDictionary Parse(byte[] data)
        {
            var dictionary = new VariantDictionary();
            // Three bytes are the 2-byte version plus at least the terminating type byte 0.
            if (data.Length < 3)
                throw new KeePassFormatException("KDBX variant dictionary is truncated.");
            var version = BinaryPrimitives.ReadUInt16LittleEndian(data);
            // Only the high byte of the version is checked: 0x0100 and 0x01FF pass, and 0x0200 is
            // refused.
            if ((version & 0xFF00) != 0x0100)
                throw new KeePassFormatException($"KDBX variant dictionary version 0x{version:X4} is not known.");

            var pos = 2;
            while (true)
            {
                // Running off the end before a type-0 byte means the terminator is missing.
                if (pos >= data.Length)
                    throw new KeePassFormatException("KDBX variant dictionary has no terminator.");
                var type = data[pos++];
                if (type == 0) break;

                if (pos + 4 > data.Length)
                    throw new KeePassFormatException("KDBX variant dictionary is truncated.");
                // Each entry is a type, a 32-bit name length, a UTF-8 name, a 32-bit value length
                // and the value; each length is checked against the bytes left, so a negative or
                // oversized one throws before slicing.
                var nameLength = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(pos));
                pos += 4;
                if (nameLength < 0 || nameLength > data.Length - pos)
                    throw new KeePassFormatException("KDBX variant dictionary is truncated.");
                var name = Encoding.UTF8.GetString(data, pos, nameLength);
                pos += nameLength;

                if (pos + 4 > data.Length)
                    throw new KeePassFormatException("KDBX variant dictionary is truncated.");
                var valueLength = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(pos));
                pos += 4;
                if (valueLength < 0 || valueLength > data.Length - pos)
                    throw new KeePassFormatException("KDBX variant dictionary is truncated.");
                dictionary._items[name] = (type, data.AsSpan(pos, valueLength).ToArray());
                pos += valueLength;
            }
            return dictionary;
        }

        /// <summary>
        /// The typed getters throw on a missing key or a wrong type: 0x42 marks byte arrays, 0x04
        /// UInt32 and 0x05 UInt64.
        /// </summary>
        public byte[] Bytes(string key) => Get(key, 0x42);

        /// <summary>
        /// Unlike Bytes, returns null for a missing entry or one of another type.
        /// </summary>
        public byte[]? OptionalBytes(string key) =>
            _items.TryGetValue(key, out var item) && item.Type == 0x42 ? item.Value : null;

        /// <summary>
        /// Also requires exactly 4 value bytes, read little-endian.
        /// </summary>
        public uint UInt32(string key)
        {
            var value = Get(key, 0x04);
            if (value.Length != 4)
                throw new KeePassFormatException("KDF parameter " + key + " is not a UInt32.");
            return BinaryPrimitives.ReadUInt32LittleEndian(value);
        }

        /// <summary>
        /// Also requires exactly 8 value bytes, read little-endian.
        /// </summary>
        public ulong UInt64(string key)
        {
            var value = Get(key, 0x05);
            if (value.Length != 8)
                throw new KeePassFormatException("KDF parameter " + key + " is not a UInt64.");
            return BinaryPrimitives.ReadUInt64LittleEndian(value);
        }

        byte[] Get(string key, byte type)
        {
            if (!_items.TryGetValue(key, out var item))
                throw new KeePassFormatException("KDF parameter " + key + " is missing.");
            if (item.Type != type)
                throw new KeePassFormatException(
                    $"KDF parameter {key} has type 0x{item.Type:X2}, expected 0x{type:X2}.");
            return item.Value;
        }
    }

    /// <summary>
    /// Joins arrays in argument order into one new array, e.g. 32 + 32 + 1 bytes into 65; the
    /// inputs are left as they were.
    /// </summary>
    static byte[] Concat(params byte[][] parts)
    {
        var length = 0;
        foreach (var part in parts) length += part.Length;
        var result = new byte[length];
        var offset = 0;
        foreach (var part in parts)
        {
            part.CopyTo(result, offset);
            offset += part.Length;
        }
        return result;
    }
}
