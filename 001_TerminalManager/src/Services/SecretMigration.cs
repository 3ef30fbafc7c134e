using System;
using System.Collections.Generic;
using System.Linq;

namespace TerminalManager.Services;

/// <summary>How a stored secret value stands before a move.</summary>
public enum SecretClass
{
    /// <summary>Nothing stored.</summary>
    Empty,
    /// <summary>Stored as open text.</summary>
    Plain,
    /// <summary>Wrapped for this Windows user on this computer ("dpapi:") and readable here.</summary>
    Own,
    /// <summary>Already sealed under a master password ("mp:").</summary>
    Mp,
    /// <summary>Wrapped for another Windows user or computer: well formed, not readable here.</summary>
    Foreign,
    /// <summary>Claims a protected form but is damaged.</summary>
    Bad,
}

/// <summary>One stored secret cell: its slot, row id, row uid and the stored value.</summary>
public sealed record SecretItem(string Slot, int RowId, string? Uid, string? Raw)
{
    /// <summary>The binding a sealed value of this cell carries.</summary>
    public SecretRef Ref => new(Slot, Uid ?? "");

    /// <summary>Names the cell without its value, so messages never carry a secret.</summary>
    public override string ToString() => $"{Slot} row {RowId}";
}

/// <summary>A cell with its class.</summary>
public sealed record ClassifiedSecret(SecretItem Item, SecretClass Class);

/// <summary>Every cell of a store, classified, with the count of each class.</summary>
public sealed record SecretInventory(List<ClassifiedSecret> Items)
{
    public int Plain => Count(SecretClass.Plain);
    public int Own => Count(SecretClass.Own);
    public int Foreign => Count(SecretClass.Foreign);
    public int Bad => Count(SecretClass.Bad);
    public int Mp => Count(SecretClass.Mp);
    public int Empty => Count(SecretClass.Empty);

    private int Count(SecretClass cls) => Items.Count(i => i.Class == cls);
}

/// <summary>One value to seal: the cell, the class it had and its open text.</summary>
public sealed record MigrationStep(SecretItem Item, SecretClass From, string Plain)
{
    public override string ToString() => $"{Item} ({From})";
}

/// <summary>The inventory and the steps a move takes, one per plain or own value.</summary>
public sealed record MigrationPlan(SecretInventory Inventory, List<MigrationStep> Steps);

/// <summary>One sealed value to write over the value it replaces.</summary>
public sealed record SecretWrite(SecretItem Item, string NewBlob)
{
    public string Slot => Item.Slot;
    public int RowId => Item.RowId;
    public string? Uid => Item.Uid;
    public string? OldRaw => Item.Raw;

    public override string ToString() => Item.ToString();
}

/// <summary>The writes of a plan, paired with its steps by index.</summary>
public sealed class MigrationResult
{
    public List<SecretWrite> Writes { get; } = new();
}

/// <summary>A cell that could not be carried; nothing of the move was written.</summary>
public sealed class SecretMigrationException(string message, SecretItem item) : InvalidOperationException(message)
{
    public SecretItem Item { get; } = item;
}

/// <summary>
/// Plans and carries the move of stored secrets under the master password: every cell is
/// classified, each plain or own value gets a step, and a step is sealed only when its new
/// value reads back to the same open text.
/// </summary>
public static class SecretMigration
{
    /// <summary>Opens a value wrapped for this Windows user; false when this computer cannot read it.</summary>
    public delegate bool LocalOpener(string raw, out string? plain);

    /// <summary>Opens a sealed value for the cell it is bound to.</summary>
    public delegate bool TryOpen(string blob, SecretRef target, out string? plain);

    /// <summary>Opens "dpapi:" values with the current Windows user's keys.</summary>
    public static readonly LocalOpener ThisMachine = (string raw, out string? plain) =>
        CryptoService.TryUnprotectLocal(raw, out plain) && plain != null;

    private const string MpPrefix = "mp:";
    private const string DpapiPrefix = "dpapi:";

    /// <summary>The class of one stored value; <paramref name="plain"/> is its open text for Plain and Own.</summary>
    public static SecretClass Classify(string? raw, LocalOpener opener, out string? plain)
    {
        ArgumentNullException.ThrowIfNull(opener);
        plain = null;
        if (string.IsNullOrEmpty(raw))
            return SecretClass.Empty;
        if (raw.StartsWith(MpPrefix, StringComparison.Ordinal))
            return CryptoService.IsBoundFormat(raw) ? SecretClass.Mp : SecretClass.Bad;
        if (raw.StartsWith(DpapiPrefix, StringComparison.Ordinal))
        {
            if (!CryptoService.IsProtected(raw))
                return SecretClass.Bad;
            return opener(raw, out plain) ? SecretClass.Own : SecretClass.Foreign;
        }
        plain = raw;
        return SecretClass.Plain;
    }

    /// <summary>Every cell, classified.</summary>
    public static SecretInventory Inventory(IEnumerable<SecretItem> items, LocalOpener opener) =>
        new(items.Select(i => new ClassifiedSecret(i, Classify(i.Raw, opener, out _))).ToList());

    /// <summary>
    /// The inventory and a step for each plain or own value. A planned cell without a uid
    /// stops the plan: its sealed value would have nothing to be bound to.
    /// </summary>
    public static MigrationPlan Plan(IEnumerable<SecretItem> items, LocalOpener opener)
    {
        var classified = new List<ClassifiedSecret>();
        var steps = new List<MigrationStep>();
        foreach (var item in items)
        {
            var cls = Classify(item.Raw, opener, out var plain);
            classified.Add(new ClassifiedSecret(item, cls));
            if (cls is SecretClass.Plain or SecretClass.Own)
            {
                if (!item.Ref.IsComplete)
                    throw new SecretMigrationException(
                        $"{item} has no usable item_uid to bind a sealed value to; nothing was migrated.", item);
                steps.Add(new MigrationStep(item, cls, plain!));
            }
        }
        return new MigrationPlan(new SecretInventory(classified), steps);
    }

    /// <summary>Seals every step under <paramref name="key"/>.</summary>
    public static MigrationResult Execute(MigrationPlan plan, byte[] key)
    {
        ArgumentNullException.ThrowIfNull(key);
        return Execute(plan,
            (plain, target) => CryptoService.ProtectWith(key, plain, target),
            (string blob, SecretRef target, out string? plain) => CryptoService.TryUnprotectWith(key, blob, target, out plain));
    }

    /// <summary>
    /// Seals every step with <paramref name="seal"/> and checks each new value with
    /// <paramref name="open"/>: a value that is not in the master-password form or does not
    /// open to the step's text throws, and nothing of the plan is returned.
    /// </summary>
    public static MigrationResult Execute(MigrationPlan plan, Func<string, SecretRef, string> seal, TryOpen open)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(seal);
        ArgumentNullException.ThrowIfNull(open);
        var result = new MigrationResult();
        foreach (var step in plan.Steps)
        {
            var target = step.Item.Ref;
            var blob = seal(step.Plain, target);
            if (!CryptoService.IsBoundFormat(blob)
                || !open(blob, target, out var back)
                || !string.Equals(back, step.Plain, StringComparison.Ordinal))
                throw new SecretMigrationException(
                    $"{step.Item} does not open after sealing; nothing was migrated.", step.Item);
            result.Writes.Add(new SecretWrite(step.Item, blob));
        }
        return result;
    }
}
