using System.Security.Cryptography;
using TerminalManager.Services;

namespace TerminalManager.Tests.Vault;

public class CryptoServiceTests
{
    [Fact]
    public void SealedValueOpensOnlyForItsOwnSlotAndKey()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var here = new SecretRef("credentials", "uid-1");
        // The value is bound to the slot "credentials" and the uid "uid-1".
        var blob = CryptoService.ProtectWith(key, "hunter2", here);

        Assert.True(CryptoService.IsBoundFormat(blob));
        Assert.True(CryptoService.TryUnprotectWith(key, blob, here, out var plain));
        Assert.Equal("hunter2", plain);
        // Copied to another row, another column, or opened under another key: refused, never read as text.
        Assert.False(CryptoService.TryUnprotectWith(key, blob, new SecretRef("credentials", "uid-2"), out plain));
        // A refused value gives null, not the sealed text.
        Assert.Null(plain);
        Assert.False(CryptoService.TryUnprotectWith(key, blob, new SecretRef("credentials#privkey", "uid-1"), out _));
        Assert.False(CryptoService.TryUnprotectWith(RandomNumberGenerator.GetBytes(32), blob, here, out _));
        // A binding without a uid seals nothing.
        Assert.Throws<InvalidOperationException>(() => CryptoService.ProtectWith(key, "x", new SecretRef("credentials", "")));
    }

    [Fact]
    public void SlotAndUidCannotBeShiftedIntoEachOther()
    {
        // "ab"+"c" and "a"+"bc" join to the same text, so the bound data must keep slot and uid
        // apart.
        Assert.NotEqual(new SecretRef("ab", "c").Aad(), new SecretRef("a", "bc").Aad());
        // A verifier and a vault wrap with the same id must bind differently.
        Assert.NotEqual(SecretRef.Verifier("00ff").Aad(), SecretRef.VaultWrap("recovery", "00ff").Aad());
    }

    [Fact]
    public void MalformedProtectedValuesAreUnreadableNotPlainText()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var slot = new SecretRef("clients", "u");
        // A value without the protected form reads back as itself.
        Assert.True(CryptoService.TryUnprotectWith(key, "open text", slot, out var plain));
        Assert.Equal("open text", plain);
        // An "mp:" value that cannot be opened is refused with null and is never returned as text.
        Assert.False(CryptoService.TryUnprotectWith(key, "mp:AAAA", slot, out plain));
        Assert.Null(plain);
        // The "mp:" prefix alone does not make a value protected.
        Assert.False(CryptoService.IsProtected("mp:not base64!"));
    }
}
