using System.Buffers.Text;
using System.IO;
using System.Text;
using TerminalManager.Localization;
using TerminalManager.Models;

namespace TerminalManager.Services;

internal static class ExportFileWriter
{
    internal readonly record struct SealedEnvelope(string Format, int Version, string Kdf, int Iterations,
        byte[] Salt, string Cipher, byte[] Nonce, byte[] Tag, byte[] CipherText);

    /// <summary>Whole-file replacement: the bytes land in a sibling temp, are flushed
    /// to disk, and only then replace the old file — an existing file survives an
    /// interrupted write. Testable, too: <see cref="UseForTest"/> diverts the bytes so
    /// a test can fail before the replacement.</summary>
    internal static void WriteAllText(string path, string contents, bool ownerOnly = false)
        => ReplaceWhole(path, ownerOnly, temp =>
        {
            var hook = Override.Value;
            if (hook is not null)
            {
                hook(temp, contents);
                return;
            }
            using var stream = CreateTemp(temp, ownerOnly);
            using (var writer = new StreamWriter(stream, new UTF8Encoding(true), 1 << 16, leaveOpen: true))
                writer.Write(contents);
            stream.Flush(flushToDisk: true);
        });

    /// <summary>Writes the sealed JSON through one stream — never a giant string.
    /// The ciphertext is emitted as Base64 in fixed chunks.</summary>
    internal static void WriteSealed(string path, SealedEnvelope envelope)
    {
        // The estimate counts the BOM, the head, the Base64 length (4 bytes per started 3-byte
        // group, e.g. 4 bytes of ciphertext give 8) and the tail, so an oversized backup is
        // refused before any temp file exists.
        RefuseOverReadLimit(Utf8Bom.Length + Encoding.UTF8.GetByteCount(SealedHead(envelope))
            + 4L * ((envelope.CipherText.Length + 2L) / 3L) + Encoding.UTF8.GetByteCount(SealedTail));
        ReplaceWhole(path, ownerOnly: true, temp =>
        {
            // The diverted text is the whole on-disk content after the BOM: diverting
            // through WriteAllText would prepend a second BOM.
            var hook = Override.Value;
            if (hook is not null)
            {
                using var memory = new MemoryStream();
                WriteSealedJson(memory, envelope);
                // GetBuffer may be longer than the data, so the length comes from memory.Length;
                // the first three bytes are the BOM and are left out.
                hook(temp, Encoding.UTF8.GetString(memory.GetBuffer(), Utf8Bom.Length,
                    (int)memory.Length - Utf8Bom.Length));
                return;
            }
            using var stream = CreateTemp(temp, ownerOnly: true);
            WriteSealedJson(stream, envelope);
            stream.Flush(flushToDisk: true);
        });
    }

    /// <summary>A backup too large for the import cap is refused here, before the temp
    /// file is written — anything a user could export, this same app can import.</summary>
    internal static void RefuseOverReadLimit(long bytes)
    {
        if (bytes > EnvelopeLimit)
            throw new InvalidOperationException(LocalizationService.T(
                "This database is too large for one backup file ({0} MB; the limit is {1} MB). Nothing was written.",
                bytes >> 20, EnvelopeLimit >> 20));
    }

    private static string SealedHead(SealedEnvelope e) =>
        "{\n  \"Format\": \"" + e.Format + "\",\n" +
        $"  \"Version\": {e.Version},\n" +
        "  \"Kdf\": \"" + e.Kdf + "\",\n" +
        $"  \"Iterations\": {e.Iterations},\n" +
        "  \"Salt\": \"" + Convert.ToBase64String(e.Salt) + "\",\n" +
        "  \"Cipher\": \"" + e.Cipher + "\",\n" +
        "  \"Nonce\": \"" + Convert.ToBase64String(e.Nonce) + "\",\n" +
        "  \"Tag\": \"" + Convert.ToBase64String(e.Tag) + "\",\n" +
        "  \"CipherText\": \"";

    /// <summary>"\n}" closes the CipherText string, the object and the file — in that
    /// order: a writer interrupted mid-Base64 never leaves output that parses.</summary>
    private const string SealedTail = "\"\n}";

    private static void WriteSealedJson(Stream stream, SealedEnvelope e)
    {
        // Each fragment is encoded to its own byte array; only the small head and tail go this
        // way.
        void Text(string s) => stream.Write(Encoding.UTF8.GetBytes(s));
        // The reader skips the BOM.
        stream.Write(Utf8Bom);
        Text(SealedHead(e));

        var chunk = new byte[Base64.GetMaxEncodedToUtf8Length(ChunkBytes)];
        for (int at = 0; at < e.CipherText.Length; at += ChunkBytes)
        {
            int take = Math.Min(ChunkBytes, e.CipherText.Length - at);
            // Every chunk but the last is a whole multiple of 3 bytes, so each can be encoded as a
            // final block with no padding in the middle of the Base64.
            Base64.EncodeToUtf8(e.CipherText.AsSpan(at, take), chunk, out _, out int written, isFinalBlock: true);
            stream.Write(chunk, 0, written);
        }

        Text(SealedTail);
    }

    private static ReadOnlySpan<byte> Utf8Bom => [0xEF, 0xBB, 0xBF];

    internal static IDisposable UseForTest(Action<string, string> write)
    {
        // The previous hook is stored so that nested overrides unwind in order.
        var previous = Override.Value;
        Override.Value = write;
        return new Restore(previous);
    }

    /// <summary>
    /// The stem depends only on the upper-cased file name, so every save of the same target,
    /// whatever its case, shares one prefix that the sweep can find.
    /// </summary>
    internal static string TempStemFor(string target) =>
        ".bcm-" + Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFileName(target).ToUpperInvariant())))[..8];

    /// <summary>The largest backup file that is written or read: 400 MiB.</summary>
    internal const long MaxEnvelopeFileBytes = 400L << 20;

    /// <summary>
    /// AsyncLocal keeps a test's diverted writes within its own async flow.
    /// </summary>
    private static readonly AsyncLocal<Action<string, string>?> Override = new();
    private static readonly AsyncLocal<long?> LimitForTest = new();
    private static long EnvelopeLimit => LimitForTest.Value ?? MaxEnvelopeFileBytes;

    /// <summary>AsyncLocal, not a static: a reader in another test keeps the cap.</summary>
    internal static IDisposable UseEnvelopeLimitForTest(long bytes)
    {
        LimitForTest.Value = bytes;
        return new EndLimit();
    }

    private sealed class EndLimit : IDisposable
    {
        /// <summary>
        /// Disposing resets to the production cap and does not restore any earlier test limit.
        /// </summary>
        public void Dispose() => LimitForTest.Value = null;
    }

    /// <summary>Reads the whole file once the head has been checked to be a UTF-8 BOM,
    /// whitespace, then the envelope object; the size is checked up front.</summary>
    internal static ReadOnlyMemory<byte> ReadEnvelopeBytes(string path, string invalidFileMessage)
    {
        if (Directory.Exists(path)) throw new InvalidOperationException(invalidFileMessage);
        ImportService.RefuseSpecialFile(path);
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        long size = file.Length;
        if (size > EnvelopeLimit)
            throw new InvalidOperationException(LocalizationService.T(
                "This file is too large to import ({0} MB).", size >> 20));

        Span<byte> buffer = stackalloc byte[1 << 8];
        // Only the first 256 bytes are checked, so a file that does not start with '{' is refused
        // without reading all of it into memory.
        ReadOnlySpan<byte> head = buffer[..file.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false)];
        int at = head.StartsWith(Utf8Bom) ? Utf8Bom.Length : 0;
        head = head[at..].TrimStart(" \t\r\n"u8);
        if (head.IsEmpty || head[0] != (byte)'{') throw new InvalidOperationException(invalidFileMessage);

        // The array is sized from the length measured at open; if the file has shrunk since,
        // ReadExactly hits end of stream, which is reported as an invalid file.
        var bytes = new byte[size];
        file.Position = 0;
        try { file.ReadExactly(bytes); }
        catch (EndOfStreamException e) { throw new InvalidOperationException(invalidFileMessage, e); }
        // The returned memory starts after the BOM when one is present, while the buffer holds the
        // whole file.
        return bytes.AsMemory(at);
    }

    /// <summary>Managed memory is collected eagerly once a large plaintext has been
    /// handled.</summary>
    internal static void ReleaseEnvelopeMemory(int plainLength)
    {
        // A forced collection runs only when the plaintext was over 64 MiB.
        if (plainLength > 64 << 20)
            GC.Collect();
    }

    /// <summary>3 MiB of ciphertext emits as 4 MiB of Base64 through a reused buffer.</summary>
    private const int ChunkBytes = 3 << 20; // 3 MiB.

    /// <summary>CreateNew + NoShare: a temp can neither be preempted by nor rename over
    /// another file. The mode is applied at creation on Unix, never after the bytes
    /// exist.</summary>
    private static FileStream CreateTemp(string temp, bool ownerOnly)
    {
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
        // UnixCreateMode is not supported on Windows, so it is set only on other systems.
        if (ownerOnly && !OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        return new FileStream(temp, options);
    }

    /// <summary>Whole-file replacement with a random sibling temp name and a sweep of
    /// temps left behind by crashed saves.</summary>
    private static void ReplaceWhole(string path, bool ownerOnly, Action<string> writeTemp)
    {
        // A link is resolved to its final target, so the temp lands beside the real
        // file and the replacement stays on one volume.
        string target = new FileInfo(path).LinkTarget is not null
            ? File.ResolveLinkTarget(path, returnFinalTarget: true)!.FullName
            : Path.GetFullPath(path);
        string folder = Path.GetDirectoryName(target)!;
        string prefix = TempStemFor(target) + "-";
        // The sweep runs before this save's temp is created, so the temp for this save can never
        // be removed by it.
        SweepOrphanTemps(folder, prefix);
        // The GUID makes each temp name unique, and CreateNew makes a name clash fail rather than
        // reuse someone else's file.
        string temp = Path.Combine(folder, prefix + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            writeTemp(temp);
            if (File.Exists(target))
            {
                // A file that is not owner-only keeps the permission bits of the file it replaces;
                // owner-only temps keep the 0600 they were created with.
                if (!ownerOnly && !OperatingSystem.IsWindows())
                    File.SetUnixFileMode(temp, File.GetUnixFileMode(target));
                // The null backup means "discard"; a good file must never survive
                // beside its replacement under a `.bak` name.
                File.Replace(temp, target, null, ignoreMetadataErrors: true);
            }
            else File.Move(temp, target);
        }
        catch
        {
            // The confidential temp bytes go with a failed attempt.
            try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // The original exception is rethrown after cleanup; a failed delete never hides it.
            throw;
        }
    }

    /// <summary>Deletes temps left by crashed saves: only files with the exact stem that
    /// are not links and were last written at least an hour ago, so a live save's temp
    /// is left alone. Failures are ignored.</summary>
    internal static void SweepOrphanTemps(string folder, string prefix)
    {
        // The hour-old cutoff is compared in UTC against LastWriteTimeUtc.
        DateTime floor = DateTime.UtcNow.AddHours(-1);
        try
        {
            foreach (string file in Directory.EnumerateFiles(folder, prefix + "*.tmp", SearchOption.TopDirectoryOnly))
            {
                // The pattern alone is shell-emulated ("a.tmp" matches
                // "a.tmp.backup"); ordinal StartsWith anchors the exact per-file stem.
                var info = new FileInfo(file);
                if (!info.Name.StartsWith(prefix, StringComparison.Ordinal)
                    || !info.Name.EndsWith(".tmp", StringComparison.Ordinal)
                    || info.LinkTarget is not null || info.LastWriteTimeUtc > floor) continue;
                try { File.Delete(file); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private sealed class Restore(Action<string, string>? previous) : IDisposable
    {
        public void Dispose() => Override.Value = previous;
    }
}

public static class ExportService
{
    public static void ExportCsv(IEnumerable<Client> clients, string path)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Name,Type,Host,Port,Username,Group,Notes");
        // Entries of type "pam-db" are never exported.
        foreach (var c in clients.Where(c => c.Type != "pam-db"))
            sb.AppendLine($"{Csv(c.Name)},{Csv(c.Type)},{Csv(c.Host)},{c.Port},{Csv(c.Username)},{Csv(c.Group ?? "")},{Csv(c.Notes ?? "")}");
        ExportFileWriter.WriteAllText(path, sb.ToString());
    }

    private static string Csv(string v)
    {
        var value = v.TrimStart();
        // A leading tab or carriage return is checked on the untrimmed value; the formula signs,
        // including their full-width forms, are checked after leading whitespace, so " =x" is
        // prefixed as well.
        if (v.Length > 0 && (v[0] is '\t' or '\r'
            || (value.Length > 0 && value[0] is '+' or '-' or '=' or '@' or '＋' or '－' or '＝' or '＠')))
            v = "'" + v;
        // Standard CSV quoting: a field with a comma, quote or line break is wrapped in quotes and
        // its quotes are doubled, e.g. a"b becomes "a""b".
        return v.Contains(',') || v.Contains('"') || v.Contains('\n') || v.Contains('\r')
            ? "\"" + v.Replace("\"", "\"\"") + "\""
            : v;
    }
}
