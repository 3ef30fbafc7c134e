using System;
using System.Text;

namespace TerminalManager.Services;

/// <summary>
/// Where a secret lives: its slot (table and column, e.g. "credentials#privkey") and the
/// row's stable uid. A master-key value is sealed with <see cref="Aad"/> as additional data,
/// so a value copied to another slot or row no longer opens.
/// </summary>
public readonly record struct SecretRef(string Slot, string Uid)
{
    /// <summary>Both parts are present; values are never sealed without them.</summary>
    public bool IsComplete => !string.IsNullOrEmpty(Slot) && !string.IsNullOrEmpty(Uid);

    /// <summary>
    /// The bytes bound into the seal: a version tag, then slot and uid, each preceded by its
    /// UTF-8 length so no two pairs give the same bytes.
    /// </summary>
    public byte[] Aad()
    {
        byte[] slot = Encoding.UTF8.GetBytes(Slot ?? "");
        byte[] uid = Encoding.UTF8.GetBytes(Uid ?? "");
        byte[] tag = Encoding.ASCII.GetBytes(AadTag);
        var aad = new byte[tag.Length + 4 + slot.Length + 4 + uid.Length];
        int at = 0;
        Buffer.BlockCopy(tag, 0, aad, at, tag.Length);
        at += tag.Length;
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(aad.AsSpan(at), slot.Length);
        at += 4;
        Buffer.BlockCopy(slot, 0, aad, at, slot.Length);
        at += slot.Length;
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(aad.AsSpan(at), uid.Length);
        at += 4;
        Buffer.BlockCopy(uid, 0, aad, at, uid.Length);
        return aad;
    }

    /// <summary>The vault's check value, bound to the vault's salt.</summary>
    public static SecretRef Verifier(string saltHex) => new(VerifierSlot, saltHex);

    /// <summary>A wrapped database key: the unlocking method ("passphrase", "recovery") and its context.</summary>
    public static SecretRef VaultWrap(string method, string context) => new(VaultWrapSlot + method, context);

    private const string AadTag = "secret-ref/1";
    private const string VerifierSlot = "vault#verifier";
    private const string VaultWrapSlot = "vault#wrap:";
}
