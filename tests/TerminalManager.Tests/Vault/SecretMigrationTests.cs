using System.Security.Cryptography;
using TerminalManager.Services;

namespace TerminalManager.Tests.Vault;

public class SecretMigrationTests
{
    /// <summary>Stands for this Windows user's DPAPI: opens one known wrapped value.</summary>
    private static bool Opener(string raw, out string? plain)
    {
        // Opens only OwnBlob. ForeignBlob has the same "dpapi:" form but does not open here.
        plain = raw == OwnBlob ? "own-secret" : null;
        return plain != null;
    }

    private static readonly string OwnBlob = "dpapi:" + Convert.ToBase64String(new byte[40]);
    private static readonly string ForeignBlob = "dpapi:" + Convert.ToBase64String(new byte[41]);

    [Fact]
    public void PlanSealsPlainAndOwnValuesAndLeavesTheRest()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var sealedBefore = CryptoService.ProtectWith(key, "old", new SecretRef("clients", "u3"));
        var items = new List<SecretItem>
        {
            new("credentials", 1, "u1", "plain-pw"),
            new("credentials#privkey", 2, "u2", OwnBlob),
            new("clients", 3, "u3", sealedBefore),
            new("clients", 4, "u4", ForeignBlob),
            new("clients", 5, "u5", "mp:broken"),
            new("clients", 6, "u6", null),
        };

        // One item of each kind: plain, own, already sealed, foreign, unreadable "mp:" and null.
        // Only the plain and own rows, 1 and 2, get a step.
        var plan = SecretMigration.Plan(items, Opener);
        var inv = plan.Inventory;
        Assert.Equal((1, 1, 1, 1, 1, 1), (inv.Plain, inv.Own, inv.Mp, inv.Foreign, inv.Bad, inv.Empty));
        Assert.Equal([1, 2], plan.Steps.Select(s => s.Item.RowId));

        // Each step is sealed under the key, bound to its own row's slot and uid.
        var result = SecretMigration.Execute(plan, key);
        Assert.Equal(["plain-pw", "own-secret"], result.Writes.Select(w =>
            CryptoService.TryUnprotectWith(key, w.NewBlob, w.Item.Ref, out var p) ? p : "?"));
        // The write keeps the raw value it replaces.
        Assert.Equal(OwnBlob, result.Writes[1].OldRaw);
        // A write's text never shows the plaintext.
        Assert.DoesNotContain("plain-pw", result.Writes[0].ToString());
    }

    [Fact]
    public void ARowWithoutUidOrASealThatDoesNotReadBackStopsTheMove()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        // A row without a uid cannot be bound, so planning throws.
        Assert.Throws<SecretMigrationException>(() =>
            SecretMigration.Plan([new SecretItem("credentials", 1, null, "pw")], Opener));

        var plan = SecretMigration.Plan([new SecretItem("credentials", 1, "u1", "pw")], Opener);
        // A sealer that binds to the wrong row writes a value that would never open again.
        var ex = Assert.Throws<SecretMigrationException>(() => SecretMigration.Execute(plan,
            (plain, _) => CryptoService.ProtectWith(key, plain, new SecretRef("credentials", "other")),
            (string blob, SecretRef target, out string? plain) => CryptoService.TryUnprotectWith(key, blob, target, out plain)));
        Assert.Equal(1, ex.Item.RowId);
    }
}
