using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;

namespace TerminalManager.Services.PamGateway;

/// <summary>
/// Gateway certificates this user has accepted, keyed by host:port and stored with the same encrypted
/// file handling as settings (CryptoService). A pinned mismatch fails closed; rotating a certificate
/// means removing the pin.
/// </summary>
public sealed class PamCertificatePins
{
    /// <summary>Writers inside one process serialise here, and a write replaces the file only once it
    /// is complete.</summary>
    private static readonly object Gate = new();
    /// <summary>A pin trusted once stays in force for the life of the process the operator confirmed it
    /// in: the store file may be read-only, and trusting once must not mean accepting the next
    /// connection to the same host without a pin at all.</summary>
    private static readonly ConcurrentDictionary<string, string> ThisRun =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly string _path;

    public PamCertificatePins(string filePath)
    {
        _path = filePath;
    }

    public static PamCertificatePins Default =>
        new(Path.Combine(ProfilePaths.Root, "pam_gateway_certs.json"));

    /// <summary>
    /// The store path is part of the key, so two stores in one process never share run pins. The
    /// pin key is trimmed and lowercased, the same as the file key.
    /// </summary>
    private string RunKey(string pinKey) => _path + "\n" + pinKey.Trim().ToLowerInvariant();

    public string? Get(string pinKey)
    {
        // A run pin answers first, without reading the file.
        if (ThisRun.TryGetValue(RunKey(pinKey), out string? runPin))
        {
            return runPin;
        }
        lock (Gate)
        {
            // Read throws PamCertificateStoreException on an unreadable store, so Get does not
            // return null for one.
            return Read().TryGetValue(pinKey.Trim().ToLowerInvariant(), out string? pin)
                ? pin : null;
        }
    }

    public void Trust(string pinKey, string sha256Hex)
    {
        lock (Gate)
        {
            // The check runs inside the same lock as the write, so no other writer can pin a
            // different value between check and write.
            RefuseDifferentPin(pinKey, sha256Hex);
            var all = Read();
            all[pinKey.Trim().ToLowerInvariant()] = sha256Hex;
            Write(all);
            // Once the pin is stored, the run entry is redundant. The check above ensures it held
            // the same value.
            ThisRun.TryRemove(RunKey(pinKey), out _);
        }
    }

    /// <summary>Trusted for this application run only, either because the operator chose that or
    /// because the store is read-only.</summary>
    public void TrustForThisRun(string pinKey, string sha256Hex)
    {
        lock (Gate)
        {
            RefuseDifferentPin(pinKey, sha256Hex);
            // The pin is never written to disk, so it is gone when the process ends.
            ThisRun[RunKey(pinKey)] = sha256Hex;
        }
    }

    /// <summary>Refuses to replace a pin already held for this key, in this run or in the store.
    /// Callers hold the lock.</summary>
    private void RefuseDifferentPin(string pinKey, string sha256Hex)
    {
        // A run pin is checked before the store, so the file is not read when one is held. When
        // the file is read and is unreadable, Trust and TrustForThisRun both fail with the store
        // exception.
        string? stored = ThisRun.TryGetValue(RunKey(pinKey), out string? run) ? run
            : Read().TryGetValue(pinKey.Trim().ToLowerInvariant(), out string? pin) ? pin : null;
        // Hex is compared without regard to case, so the same digest in other casing is not a
        // mismatch.
        if (stored is not null
            && !string.Equals(stored, sha256Hex, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "A different certificate is already pinned for this gateway; forget it first.");
        }
    }

    public void Forget(string pinKey)
    {
        // Done outside the lock: the run map is concurrent and its removal is atomic on its own.
        ThisRun.TryRemove(RunKey(pinKey), out _);
        lock (Gate)
        {
            Dictionary<string, string> all;
            try
            {
                all = Read();
            }
            catch (PamCertificateStoreException)
            {
                // Forgetting the only way out must not be walled off by the store it has to repair:
                // a wholly unreadable store is started over as a deliberate, recorded reset rather
                // than a silent discard.
                AppLog.Write("pam", "pinned gateway certificates unreadable: a new store is started on Forget");
                Write(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                return;
            }
            // The file is rewritten only when a pin was actually removed.
            if (all.Remove(pinKey.Trim().ToLowerInvariant()))
            {
                Write(all);
            }
        }
    }

    private Dictionary<string, string> Read()
    {
        // No file means no pins, not a failure.
        if (!File.Exists(_path))
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        // A store that does not open as this user's protected blob must not decide which gateway
        // this Windows user trusts: a file copied with the rest of the profile, or decrypted by
        // anything else, reads as a failure rather than as pins.
        try
        {
            string blob = File.ReadAllText(_path);
            // Only text with the dpapi: prefix is tried. Any check failing falls through to the
            // throw below.
            if (blob.StartsWith("dpapi:", StringComparison.Ordinal)
                && CryptoService.TryUnprotectLocal(blob, out string? json)
                && !string.IsNullOrEmpty(json)
                && JsonSerializer.Deserialize<Dictionary<string, string>>(json) is { } loaded
                && loaded.Values.All(v => !string.IsNullOrEmpty(v)))
            {
                // Recopied so lookups ignore case, since the deserialised dictionary compares
                // ordinally.
                return new Dictionary<string, string>(loaded, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or NotSupportedException)
        {
            AppLog.Write("pam", "pinned gateway certificates unreadable: " + ex.GetType().Name);
            throw new PamCertificateStoreException(ex);
        }
        // Reached when the prefix, the decryption, the JSON or the values do not hold.
        AppLog.Write("pam", "pinned gateway certificates unreadable: not a protected store of this user");
        throw new PamCertificateStoreException();
    }

    private void Write(Dictionary<string, string> all)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The temp file is written fully and then moved over the store, so a reader never sees a
        // half-written file.
        string tempPath = _path + ".tmp";
        File.WriteAllText(tempPath, CryptoService.ProtectForCurrentWindowsUser(
            JsonSerializer.Serialize(all)));
        File.Move(tempPath, _path, overwrite: true);
    }
}

/// <summary>Pins exist but do not open as this user's protected store. Distinct from "no pin
/// stored": the chain must not read that as first use and offer a trust prompt, because confirming it
/// would write a fresh store over what may be the operator's recoverable configuration.</summary>
public sealed class PamCertificateStoreException : Exception
{
    /// <summary>
    /// The message comes from the "tls.pins" error text. The inner exception is null when the
    /// content, not I/O, failed.
    /// </summary>
    public PamCertificateStoreException(Exception? inner = null)
        : base(PamErrorText.For("tls.pins"), inner)
    {
    }
}
