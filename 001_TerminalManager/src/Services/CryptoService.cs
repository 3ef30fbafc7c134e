using System;
using System.Buffers.Binary;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace TerminalManager.Services;

/// <summary>
/// Protection for stored tokens/passwords: AES-GCM under a loaded master key ("mp:" prefix)
/// and Windows DPAPI for the current user ("dpapi:" prefix), plus PBKDF2 key derivation.
/// DPAPI values are not portable between Windows users. Passwords are never logged.
///
/// A master-key value is envelope[version:1 = 1][nonce:12][tag:16][ciphertext]: AES-GCM with
/// the value's secret slot as additional data, so a ciphertext copied to another slot
/// fails to decrypt.
/// </summary>
public static class CryptoService
{
    public const string LockedVaultSaveText =
        "This password can't be saved while the vault is locked — it would be stored in a form only this computer can read. Unlock the vault (enter your master password) and save again.";

    /// <summary>Whether a master key is currently loaded (vault unlocked).</summary>
    public static bool MasterKeyLoaded
    {
        get { lock (_masterKeyLock) return _masterKey != null; }
    }

    /// <summary>Load the master key for this session so new protected values are sealed
    /// under it. Bumps the epoch and zeroes the previous key when a different one
    /// replaces it.</summary>
    public static void SetMasterKey(byte[] key)
    {
        lock (_masterKeyLock)
        {
            if (_masterKey != null && _masterKey != key)
                CryptographicOperations.ZeroMemory(_masterKey);
            _masterKey = key;
            // Every set bumps the epoch, so a binding opened before this call throws
            // VaultKeyChangedException at its next guard.
            _keyEpoch++;
        }
    }

    /// <summary>
    /// Open a key binding for the current async context, capturing the current key epoch.
    /// Later guards throw VaultKeyChangedException if the key was replaced meanwhile.
    /// </summary>
    internal static OpKeyBinding BeginOpKeyBinding()
    {
        // The epoch is read under the lock, but the binding is stored in the AsyncLocal outside
        // it; it belongs to this flow only, so no other thread sees it.
        OpKeyBinding binding;
        lock (_masterKeyLock)
            binding = new OpKeyBinding(_keyEpoch);
        // Flows started from here inherit this binding; setting Value in a child flow does not
        // reach back to the parent.
        _opBinding.Value = binding;
        return binding;
    }

    /// <summary>Close a key binding. Only removes the binding from the context if it is
    /// still the context's current one.</summary>
    internal static void EndOpKeyBinding(OpKeyBinding binding)
    {
        // Open is cleared first, so a copy still held by an inherited child flow stops guarding
        // even though only the current flow's slot is reset.
        binding.Open = false;
        // A nested binding opened later in this flow replaces the slot; closing the outer one must
        // not remove the inner one.
        if (ReferenceEquals(_opBinding.Value, binding))
            _opBinding.Value = null;
    }

    /// <summary>
    /// Key guard for a load/save. With an open binding, a vault-less database marks the
    /// binding as source-vaultless, and a changed key epoch throws VaultKeyChangedException.
    /// Without a binding, a vault-less database while a master key is loaded throws
    /// SecretHeldWithoutVaultException.
    /// </summary>
    internal static void AssertOpKeyFor(bool databaseHasVault)
    {
        OpKeyBinding? binding = _opBinding.Value;
        var current = binding is { Open: true } b ? b : null;

        // The mark is set outside the lock and read later by AssertBoundKeyLocked, which then
        // refuses to seal into a vault-less source while a key is loaded.
        if (current != null && !databaseHasVault)
            current.SourceVaultLess = true;

        lock (_masterKeyLock)
        {
            if (current != null && current.Epoch != _keyEpoch)
                throw new VaultKeyChangedException();
            // Without a binding there is no epoch to compare, so only the
            // vault-less-while-unlocked case is rejected here.
            if (current == null && !databaseHasVault && _masterKey != null)
                throw new SecretHeldWithoutVaultException();
        }
    }

    /// <summary>Generation of the current session key; bumped whenever the key is set or
    /// cleared.</summary>
    internal static long KeyEpoch
    {
        get { lock (_masterKeyLock) return _keyEpoch; }
    }

    /// <summary>Install a master key and return the epoch it was installed under, so the
    /// caller can later clear it by epoch.</summary>
    internal static long InstallMasterKey(byte[] key)
    {
        // Holding the lock across the set and the read means the returned epoch is the one this
        // key went in under; Monitor locks are re-entrant, so the nested lock in SetMasterKey does
        // not deadlock.
        lock (_masterKeyLock)
        {
            SetMasterKey(key);
            return _keyEpoch;
        }
    }

    /// <summary>Clear the loaded key only if it is still the one installed at this
    /// epoch (it may have been replaced since). Returns whether it cleared.</summary>
    internal static bool ClearMasterKeyIfEpoch(long epoch)
    {
        lock (_masterKeyLock)
        {
            // A stale epoch means another key replaced this one; clearing it would lock out the
            // newer session.
            if (_keyEpoch != epoch || _masterKey == null)
                return false;
            CryptographicOperations.ZeroMemory(_masterKey);
            _masterKey = null;
            // Clearing also bumps the epoch, so bindings opened while this key was loaded fail
            // afterwards.
            _keyEpoch++;
            return true;
        }
    }

    /// <summary>
    /// Re-check of an open operation binding: throws VaultKeyChangedException when the
    /// key epoch changed since the binding was opened. No-op without an open binding.
    /// </summary>
    internal static void AssertOpKeyUnchanged()
    {
        OpKeyBinding? binding = _opBinding.Value;
        if (binding is not { Open: true })
            return;
        lock (_masterKeyLock)
        {
            if (binding.Epoch != _keyEpoch)
                throw new VaultKeyChangedException();
        }
    }

    /// <summary>
    /// Same checks as AssertOpKeyFor with a binding, but _keyEpoch and _masterKey are read without
    /// locking here, so every caller must already hold _masterKeyLock.
    /// </summary>
    private static void AssertBoundKeyLocked()
    {
        OpKeyBinding? binding = _opBinding.Value;
        if (binding is not { Open: true })
            return; // no binding open (caller holds _masterKeyLock)
        if (binding.Epoch != _keyEpoch)
            throw new VaultKeyChangedException();
        if (binding.SourceVaultLess && _masterKey != null)
            throw new SecretHeldWithoutVaultException();
    }

    /// <summary>
    /// Copy of the loaded master key, or null while the vault is locked.
    /// </summary>
    public static byte[] GetMasterKeyCopy()
    {
        lock (_masterKeyLock)
            return _masterKey?.ToArray();
    }

    /// <summary>
    /// PBKDF2-HMAC-SHA256 producing 32 bytes, the size of an AES-256 key for AesGcm; the password
    /// is taken as UTF-8 bytes.
    /// </summary>
    public static byte[] DeriveKey(string password, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(
            System.Text.Encoding.UTF8.GetBytes(password), salt, iterations,
            HashAlgorithmName.SHA256, 32);

    /// <summary>Key derivation with <see cref="LegacyKdfIterations"/>.</summary>
    public static byte[] DeriveKey(string password, byte[] salt)
        => DeriveKey(password, salt, LegacyKdfIterations);

    /// <summary>PBKDF2-HMAC-SHA256 iteration count for a new vault.</summary>
    public const int DefaultKdfIterations = 600_000;

    /// <summary>The iteration count older vaults were created with.</summary>
    public const int LegacyKdfIterations = 210_000;

    /// <summary>
    /// True only for "mp:" or "dpapi:" values whose Base64 decodes to at least 28 bytes; a
    /// truncated or malformed value counts as not protected.
    /// </summary>
    public static bool IsProtected(string? stored)
    {
        return TryGetProtectedPayload(stored, out _, out _);
    }

    /// <summary>
    /// Only the prefix is checked, so a value with a broken payload still counts as DPAPI here.
    /// </summary>
    public static bool IsDpapiProtected(string? stored)
    {
        return !string.IsNullOrEmpty(stored) && stored.StartsWith(Prefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// True when the value carries the master-vault ("mp:") form.
    /// </summary>
    public static bool IsMasterKeyProtected(string? stored)
    {
        return !string.IsNullOrEmpty(stored) && stored.StartsWith(MpPrefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// True when the value is an "mp:" value in the current envelope format
    /// (version byte and room for nonce and tag).
    /// </summary>
    public static bool IsBoundFormat(string? stored)
        => TryGetProtectedPayload(stored, out string prefix, out byte[] data)
           && prefix == MpPrefix
           && data.Length >= 1 + GcmNonceBytes + GcmTagBytes
           && data[0] == FormatVersion;

    /// <summary>
    /// True when a protected value cannot be unprotected for this secret under the
    /// currently loaded key.
    /// </summary>
    public static bool IsUnavailableProtectedSecret(string? stored, in SecretRef secret)
        => IsProtected(stored) && !TryUnprotect(stored, secret, out _);

    /// <summary>
    /// A value already in the current master-key format, or a DPAPI value.
    /// </summary>
    private static bool AlreadyProtected(string value)
        => IsBoundFormat(value)
           || (TryGetProtectedPayload(value, out string prefix, out _)
               && prefix == Prefix);

    /// <summary>
    /// Decides whether an already protected value must still be sealed under the loaded key.
    /// False without a loaded key or a complete binding, and for an "mp:" value that the
    /// loaded key can read for this secret. A DPAPI value is unwrapped into
    /// <paramref name="toSeal"/> when this machine can read it.
    /// </summary>
    private static bool SealAnywayOnAVault(string plain, in SecretRef secret, out string toSeal)
    {
        // Defaults to the value as given, so every false return, and a DPAPI value this machine
        // cannot read, leaves the caller sealing or keeping the original.
        toSeal = plain;
        lock (_masterKeyLock)
        {
            if (_masterKey is not { } key || !secret.IsComplete)
                return false;
            // A current-format value is left alone only if the loaded key opens it for this slot;
            // one sealed under another key or slot is resealed as it stands, without being
            // decrypted first.
            if (IsBoundFormat(plain))
                return !TryUnprotectWith(
                    key,
                    plain,
                    secret,
                    out _);
        }
        // Runs after the lock is released, so the DPAPI call does not hold up other key users.
        if (TryGetProtectedPayload(plain, out string prefix, out byte[] data)
            && prefix == Prefix)
        {
            // On success the plaintext, not the "dpapi:" string, is what gets sealed under the
            // master key.
            try { toSeal = Encoding.UTF8.GetString(UnprotectBytes(data)); }
            catch { /* this machine cannot read it — keep the value as given */ }
        }
        return true;
    }

    /// <summary>
    /// Protect under the loaded key, binding the value to its secret slot
    /// (<see cref="SecretRef.Aad"/>). Throws SecretNeedsMasterKeyException when no master
    /// key is loaded.
    /// </summary>
    public static string Protect(string plain, in SecretRef secret)
    {
        if (!TryProtect(plain, secret, out string sealed_))
            throw new SecretNeedsMasterKeyException();
        return sealed_;
    }

    /// <summary>
    /// Seal under the current loaded key when one exists, returning whether it did.
    /// Returns true and the value unchanged for empty values and for protected values
    /// that need no re-sealing.
    /// </summary>
    public static bool TryProtect(string plain, in SecretRef secret, out string? sealedValue)
    {
        sealedValue = plain;
        if (string.IsNullOrEmpty(plain))
            return true;
        // AlreadyProtected is true only for current-format "mp:" and well-formed "dpapi:" values;
        // other "mp:" strings fall through and get sealed as if they were plaintext.
        if (AlreadyProtected(plain))
        {
            if (!SealAnywayOnAVault(plain, secret, out string toSeal))
                return true; // already sealed in a form the loaded key keeps
            plain = toSeal;
        }
        lock (_masterKeyLock)
        {
            // Runs under the same lock as the key read below, so the epoch check and the
            // encryption see the same key.
            AssertBoundKeyLocked();
            if (_masterKey == null)
            {
                // Null together with false tells callers nothing was sealed; Protect turns this
                // into SecretNeedsMasterKeyException.
                sealedValue = null;
                return false;
            }
            if (!secret.IsComplete)
                throw new InvalidOperationException(
                    $"Refusing to seal a secret with an incomplete binding (slot='{secret.Slot}', uid='{secret.Uid}').");
            // The slot's Aad goes into the GCM tag, so decrypting under another slot fails
            // authentication. Example: a 5-byte UTF-8 password gives 1+12+16+5 = 34 bytes, then 48
            // Base64 characters after "mp:".
            sealedValue = MpPrefix + Convert.ToBase64String(
                EncryptGcm(_masterKey, plain, secret.Aad()));
            return true;
        }
    }

    /// <summary>
    /// Seal under an explicitly given vault key.
    /// </summary>
    public static string ProtectWith(byte[] key, string plain, in SecretRef secret)
    {
        if (string.IsNullOrEmpty(plain))
            return plain;
        // Unlike TryProtect, an existing value is never resealed here, even if it is bound to
        // another key or slot.
        if (AlreadyProtected(plain))
            return plain;
        if (!secret.IsComplete)
            throw new InvalidOperationException(
                $"Refusing to seal a secret with an incomplete binding (slot='{secret.Slot}', uid='{secret.Uid}').");
        return MpPrefix + Convert.ToBase64String(EncryptGcm(key, plain, secret.Aad()));
    }

    /// <summary>
    /// DPAPI wrapping for the current Windows user ("dpapi:" prefix). Not the portable
    /// vault format; readable only by the same Windows user on the same machine.
    /// </summary>
    public static string ProtectForCurrentWindowsUser(string plain)
    {
        if (string.IsNullOrEmpty(plain))
            return plain;
        // An "mp:" value is also passed through unchanged, so the result is not always a "dpapi:"
        // value.
        if (AlreadyProtected(plain))
            return plain;

        byte[] protectedBytes = ProtectBytes(Encoding.UTF8.GetBytes(plain));
        return Prefix + Convert.ToBase64String(protectedBytes);
    }

    /// <summary>Undo the current-user DPAPI wrap. Returns null for "mp:" values and for
    /// values that cannot be read.</summary>
    public static string? UnprotectLocal(string? stored)
    {
        return TryUnprotectLocal(stored, out string? plain) ? plain : null;
    }

    public static bool TryUnprotectLocal(string? stored, out string? plain)
    {
        plain = stored;
        if (string.IsNullOrEmpty(stored))
            return true;
        if (!TryGetProtectedPayload(stored, out string prefix, out byte[] data))
        {
            // A string with a known prefix whose payload is malformed fails rather than being
            // handed back as plaintext.
            if (ClaimsVaultFormat(stored) || ClaimsLocalFormat(stored))
            {
                plain = null;
                return false;
            }
            return true;
        }
        if (prefix == MpPrefix)
        {
            plain = null;
            return false;
        }
        try
        {
            plain = Encoding.UTF8.GetString(UnprotectBytes(data));
            return true;
        }
        catch
        {
            plain = null;
            return false;
        }
    }

    /// <summary>Whether the value starts with the vault ("mp:") prefix.</summary>
    private static bool ClaimsVaultFormat(string stored)
        => !string.IsNullOrEmpty(stored)
           && stored.StartsWith(MpPrefix, StringComparison.Ordinal);

    /// <summary>Whether the value starts with the current-user DPAPI ("dpapi:") prefix.</summary>
    private static bool ClaimsLocalFormat(string stored)
        => !string.IsNullOrEmpty(stored)
           && stored.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>
    /// Unprotects a value under the loaded key — null when sealed under a different key or
    /// secret slot, when locked, or when unreadable.
    /// </summary>
    public static string? Unprotect(string stored, in SecretRef secret)
    {
        return TryUnprotect(stored, secret, out string? plain) ? plain : null;
    }

    /// <summary>
    /// Wraps a remembered vault key with DPAPI for the current Windows user ("vk:" prefix,
    /// fixed entropy). Not portable between users or machines.
    /// </summary>
    public static string ProtectVaultKey(string plainBase64Key)
        => VaultKeyPrefix + Convert.ToBase64String(
            ProtectBytes(Encoding.UTF8.GetBytes(plainBase64Key), VaultEntropy));

    public static bool TryUnprotectVaultKey(string? stored, out string? plain)
    {
        plain = null;
        // No entropy-free or other fallback: any value without the "vk:" prefix fails.
        if (string.IsNullOrEmpty(stored)
            || !stored.StartsWith(VaultKeyPrefix, StringComparison.Ordinal))
            return false;
        if (!TryDecodeBase64(stored[VaultKeyPrefix.Length..], out byte[] data))
            return false;
        try
        {
            // Unprotect must use the same VaultEntropy as ProtectVaultKey, or DPAPI rejects the
            // blob.
            plain = Encoding.UTF8.GetString(UnprotectBytes(data, VaultEntropy));
            return true;
        }
        catch
        {
            plain = null;
            return false;
        }
    }

    /// <summary>
    /// Unprotects a value under a specific vault key. Returns false when
    /// <paramref name="stored"/> is sealed under a different key or slot, when the
    /// secret binding is incomplete, or when the value cannot be read.
    /// </summary>
    public static bool TryUnprotectWith(byte[] key, string? stored, in SecretRef secret, out string? plain)
    {
        plain = stored;
        if (string.IsNullOrEmpty(stored))
            return true;
        if (TryGetProtectedPayload(stored, out string prefix, out byte[] data) && prefix == MpPrefix)
        {
            if (!secret.IsComplete)
            {
                plain = null;
                return false;
            }
            try { plain = DecryptGcm(key, data, secret.Aad()); return true; }
            catch { plain = null; }
            return false;
        }
        // Reached when an "mp:" value failed to decode or is under 28 bytes: it is reported as
        // unreadable, never as plaintext.
        if (ClaimsVaultFormat(stored))
        {
            plain = null;
            return false;
        }
        // A "dpapi:" value with a bad payload is unreadable too.
        if (ClaimsLocalFormat(stored)
            && !TryGetProtectedPayload(stored, out _, out _))
        {
            plain = null;
            return false;
        }
        if (!TryGetProtectedPayload(stored, out prefix, out data) || prefix != Prefix)
        {
            // Plaintext value.
            return true;
        }
        try
        {
            // DPAPI values are read with no key and no slot check; only the Windows user and
            // machine decide.
            plain = Encoding.UTF8.GetString(UnprotectBytes(data));
            return true;
        }
        catch
        {
            plain = null;
            return false;
        }
    }

    public static bool TryUnprotect(string? stored, in SecretRef secret, out string? plain)
    {
        plain = stored;
        if (string.IsNullOrEmpty(stored))
            return true;
        if (TryGetProtectedPayload(stored, out string prefix, out byte[] data) && prefix == MpPrefix)
        {
            if (!secret.IsComplete)
            {
                plain = null;
                return false;
            }
            // The Aad is built before taking the lock, so the locked section only decrypts.
            byte[] aad = secret.Aad();
            lock (_masterKeyLock)
            {
                if (_masterKey == null)
                {
                    plain = null;
                    return false;
                }
                // A wrong key, slot or version, or a tampered tag, all end in the catch below and
                // return false.
                try { plain = DecryptGcm(_masterKey, data, aad); return true; }
                catch { plain = null; }
            }
            return false;
        }
        if (ClaimsVaultFormat(stored))
        {
            plain = null;
            return false;
        }
        if (ClaimsLocalFormat(stored)
            && !TryGetProtectedPayload(stored, out _, out _))
        {
            plain = null;
            return false;
        }
        if (!TryGetProtectedPayload(stored, out prefix, out data) || prefix != Prefix)
        {
            return true; // plaintext
        }
        try
        {
            plain = Encoding.UTF8.GetString(UnprotectBytes(data));
            return true;
        }
        catch
        {
            plain = null;
            return false;
        }
    }

    private static byte[] EncryptGcm(byte[] key, string plain, byte[] aad)
    {
        byte[] plainBytes = Encoding.UTF8.GetBytes(plain);
        try
        {
            // A fresh random 96-bit nonce for each seal; reusing a nonce under the same key would
            // break GCM's confidentiality and authentication.
            byte[] nonce = RandomNumberGenerator.GetBytes(GcmNonceBytes);
            byte[] cipher = new byte[plainBytes.Length];
            byte[] tag = new byte[GcmTagBytes];
            using (var gcm = new AesGcm(key, GcmTagBytes))
                gcm.Encrypt(nonce, plainBytes, cipher, tag, aad);
            // Layout: [version][nonce][tag][cipher]. DecryptGcm and IsBoundFormat slice at these
            // same offsets, 1 and 13 and 29.
            var envelope = new byte[1 + nonce.Length + tag.Length + cipher.Length];
            envelope[0] = FormatVersion;
            Buffer.BlockCopy(nonce, 0, envelope, 1, nonce.Length);
            Buffer.BlockCopy(tag, 0, envelope, 1 + nonce.Length, tag.Length);
            Buffer.BlockCopy(cipher, 0, envelope, 1 + nonce.Length + tag.Length, cipher.Length);
            return envelope;
        }
        finally { CryptographicOperations.ZeroMemory(plainBytes); }
    }

    private static string DecryptGcm(byte[] key, byte[] data, byte[] aad)
    {
        // Version and length are checked before slicing, so a short or foreign blob fails with
        // CryptographicException instead of an index error.
        if (data.Length < 1 + GcmNonceBytes + GcmTagBytes || data[0] != FormatVersion)
            throw new CryptographicException("Not a current-format secret.");
        byte[] nonce = data[1..(1 + GcmNonceBytes)];
        byte[] tag = data[(1 + GcmNonceBytes)..(1 + GcmNonceBytes + GcmTagBytes)];
        byte[] cipher = data[(1 + GcmNonceBytes + GcmTagBytes)..];
        var plainBytes = new byte[cipher.Length];
        try
        {
            // Fixed 16-byte tag size.
            using (var gcm = new AesGcm(key, GcmTagBytes))
                gcm.Decrypt(nonce, cipher, tag, plainBytes, aad);
            return Encoding.UTF8.GetString(plainBytes);
        }
        finally { CryptographicOperations.ZeroMemory(plainBytes); }
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DataBlob pDataIn, string? szDataDescr, ref DataBlob pOptionalEntropy,
        nint pvReserved, nint pPromptStruct, int dwFlags, ref DataBlob pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DataBlob pDataIn, nint ppszDataDescr, ref DataBlob pOptionalEntropy,
        nint pvReserved, nint pPromptStruct, int dwFlags, ref DataBlob pDataOut);

    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int cbData;
        public nint pbData;
    }

    // CRYPTPROTECT_UI_FORBIDDEN
    private const int CryptProtectUiForbidden = 0x1;

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint hMem);

    private static byte[] ProtectBytes(byte[] data, byte[]? entropy = null)
    {
        var input = new DataBlob();
        var output = new DataBlob();
        var entropyBlob = new DataBlob();
        try
        {
            input.pbData = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, input.pbData, data.Length);
            input.cbData = data.Length;

            // With no entropy the blob stays zero, a null pointer with length 0, so DPAPI gets no
            // entropy.
            if (entropy is { Length: > 0 })
            {
                entropyBlob.pbData = Marshal.AllocHGlobal(entropy.Length);
                Marshal.Copy(entropy, 0, entropyBlob.pbData, entropy.Length);
                entropyBlob.cbData = entropy.Length;
            }

            // UI_FORBIDDEN makes DPAPI fail instead of showing a prompt.
            if (!CryptProtectData(ref input, null, ref entropyBlob, nint.Zero, nint.Zero,
                CryptProtectUiForbidden, ref output))
            {
                // GetLastWin32Error is read straight away, before the finally's own native calls
                // run.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            var result = new byte[output.cbData];
            Marshal.Copy(output.pbData, result, 0, output.cbData);
            return result;
        }
        finally
        {
            if (input.pbData != nint.Zero)
            {
                ZeroNative(input.pbData, input.cbData);
                Marshal.FreeHGlobal(input.pbData);
            }
            if (entropyBlob.pbData != nint.Zero)
                Marshal.FreeHGlobal(entropyBlob.pbData);
            if (output.pbData != nint.Zero)
            {
                ZeroNative(output.pbData, output.cbData);
                // DPAPI allocates the output buffer with LocalAlloc, so it must be released with
                // LocalFree, not FreeHGlobal.
                LocalFree(output.pbData);
            }
        }
    }

    /// <summary>Zeroes unmanaged buffers that held plaintext or raw key material
    /// before their allocations are freed.</summary>
    private static void ZeroNative(nint ptr, int length)
    {
        // Marshal.WriteByte is used so the zeroing goes through the runtime's own memory writes.
        for (int i = 0; i < length; i++)
            Marshal.WriteByte(ptr, i, 0);
    }

    private static byte[] UnprotectBytes(byte[] data, byte[]? entropy = null)
    {
        var input = new DataBlob();
        var output = new DataBlob();
        var entropyBlob = new DataBlob();
        try
        {
            input.pbData = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, input.pbData, data.Length);
            input.cbData = data.Length;

            if (entropy is { Length: > 0 })
            {
                entropyBlob.pbData = Marshal.AllocHGlobal(entropy.Length);
                Marshal.Copy(entropy, 0, entropyBlob.pbData, entropy.Length);
                entropyBlob.cbData = entropy.Length;
            }

            if (!CryptUnprotectData(ref input, nint.Zero, ref entropyBlob, nint.Zero, nint.Zero,
                CryptProtectUiForbidden, ref output))
            {
                // Wrong user, wrong entropy or a corrupt blob all land here; callers turn the
                // throw into a false result.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            var result = new byte[output.cbData];
            Marshal.Copy(output.pbData, result, 0, output.cbData);
            return result;
        }
        finally
        {
            if (input.pbData != nint.Zero)
            {
                ZeroNative(input.pbData, input.cbData);
                Marshal.FreeHGlobal(input.pbData);
            }
            if (entropyBlob.pbData != nint.Zero)
                Marshal.FreeHGlobal(entropyBlob.pbData);
            if (output.pbData != nint.Zero)
            {
                ZeroNative(output.pbData, output.cbData); // plaintext secret lingers otherwise
                LocalFree(output.pbData);
            }
        }
    }

    private static bool TryGetProtectedPayload(string? stored, out string prefix, out byte[] data)
    {
        prefix = string.Empty;
        data = [];
        if (string.IsNullOrEmpty(stored))
            return false;

        if (stored.StartsWith(MpPrefix, StringComparison.Ordinal))
        {
            prefix = MpPrefix;
            if (!TryDecodeBase64(stored[MpPrefix.Length..], out data))
                return false;
        }
        else if (stored.StartsWith(Prefix, StringComparison.Ordinal))
        {
            prefix = Prefix;
            if (!TryDecodeBase64(stored[Prefix.Length..], out data))
                return false;
        }
        else
        {
            return false;
        }

        // Shorter than an empty-plaintext GCM envelope or DPAPI ciphertext — truncated or corrupt.
        return data.Length >= 28;
    }

    private static bool TryDecodeBase64(string value, out byte[] data)
    {
        try
        {
            data = Convert.FromBase64String(value);
            return true;
        }
        catch
        {
            data = [];
            return false;
        }
    }

    private const string Prefix = "dpapi:";
    private const string MpPrefix = "mp:";
    private const string VaultKeyPrefix = "vk:";
    private const byte FormatVersion = 1;
    private const int GcmNonceBytes = 12;
    private const int GcmTagBytes = 16;
    /// <summary>
    /// Fixed entropy: changing this string makes every stored "vk:" value unreadable.
    /// </summary>
    private static readonly byte[] VaultEntropy = SHA256.HashData(
        Encoding.UTF8.GetBytes("FenneNex.RememberedVaultKey.v1"));

    private static byte[]? _masterKey;
    private static long _keyEpoch;

    // Guards the loaded master key and its epoch, which are read and replaced from
    // different threads.
    private static readonly object _masterKeyLock = new();
    /// <summary>An operation's key binding — the key epoch it opened under and whether
    /// its source database had no vault.</summary>
    internal sealed class OpKeyBinding(long epoch)
    {
        internal readonly long Epoch = epoch;
        /// <summary>
        /// Volatile because AssertOpKeyFor sets it outside the lock and AssertBoundKeyLocked reads
        /// it under the lock.
        /// </summary>
        internal volatile bool SourceVaultLess;
        internal volatile bool Open = true;
    }

    /// <summary>
    /// Flow-local (per async context) binding, so concurrent operations each keep their own.
    /// </summary>
    private static readonly AsyncLocal<OpKeyBinding?> _opBinding = new();
}

/// <summary>
/// A secret cannot be sealed without a loaded master key (vault locked or absent).
/// </summary>
public sealed class SecretNeedsMasterKeyException() : InvalidOperationException(CryptoService.LockedVaultSaveText);
