using System.Collections.Generic;
using TerminalManager.Models;

namespace TerminalManager.Services;

/// <summary>A secret-list row, paired with whether the server reported its secret as plain.</summary>
public sealed class CloudSecretCell
{
    public CloudSecretCell(SecretItem item, bool serverSaysPlain)
    {
        // Item is never null, so ToString can call through to it without a check.
        Item = item ?? throw new System.ArgumentNullException(nameof(item));
        ServerSaysPlain = serverSaysPlain;
    }

    public SecretItem Item { get; }
    public bool ServerSaysPlain { get; }

    public override string ToString() => Item.ToString();
}

/// <summary>The brokered secret cells, the rows that were not served, and the vault they came from
/// (<c>Vault</c> may be null).</summary>
public sealed class CloudSecretCells
{
    public CloudSecretCells(IReadOnlyList<CloudSecretCell> cells, IReadOnlyList<CloudSealRow> notServed, BraromexCloudVault? vault)
    {
        // Both lists are required, even if empty; only Vault may be null.
        Cells = cells ?? throw new System.ArgumentNullException(nameof(cells));
        NotServed = notServed ?? throw new System.ArgumentNullException(nameof(notServed));
        Vault = vault;
    }

    public IReadOnlyList<CloudSecretCell> Cells { get; }
    public IReadOnlyList<CloudSealRow> NotServed { get; }
    public BraromexCloudVault? Vault { get; }
}

/// <summary>A row whose secret was not served: it names the row but never carries the sealed value.</summary>
public sealed record CloudSealRow(string Slot, string List, int RowId, string Reason);
