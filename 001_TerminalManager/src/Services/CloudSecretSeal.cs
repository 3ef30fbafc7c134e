using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TerminalManager.Services;

/// <summary>
/// Seals this computer's plaintext catalog secrets on the server under the
/// master password.
/// <para>
/// A seal request takes the vault salt and, per list name (<c>clients</c>,
/// <c>credentials</c>, <c>client_ssh_key</c>, <c>client_key_passphrase</c>,
/// <c>credential_totp</c>, <c>credential_private_key</c>,
/// <c>credential_key_passphrase</c>), the rows as
/// <c>{ "id", column: new value, "old": stored value }</c>. The answer says how
/// many rows were sealed and which rows were left uncovered, each with a reason
/// — <c>changed</c>, <c>not_found</c>, <c>forbidden</c>, <c>already_sealed</c>.
/// </para>
/// <para>
/// After the server answers, <see cref="VerifyAfterSeal"/> compares what the
/// server holds now with what was sent. A value the server did not take is
/// shown as such, and is never counted as sealed.
/// </para></summary>
public static class CloudSecretSeal
{
    /// <summary>
    /// These strings must match the reasons the server writes in its answer; a mismatch makes a
    /// refused row fall outside every count.
    /// </summary>
    public const string ChangedReason = "changed";
    public const string ForbiddenReason = "forbidden";
    public const string NotFoundReason = "not_found";
    public const string AlreadySealedReason = "already_sealed";
    public const string ForeignReason = "foreign";
    public const string DamagedReason = "damaged";
    public const string NotServedReason = "not_served";
    public const string OtherKeyReason = "other_key";
    public const string ChangedAfterSealReason = "changed_after_seal";

    /// <remarks>
    /// One seal request is at most this many rows. A catalog can be far larger,
    /// and an unbounded body is a memory hazard on both ends. Oversize sets are
    /// still sealed, in requests of at most this many rows each.
    /// </remarks>
    public const int MaxSealBatch = 5000;

    /// <summary>
    /// Prefix of a value already sealed under the master password; compared ordinally so case never
    /// makes a plaintext look sealed.
    /// </summary>
    private const string MpPrefix = "mp:";

    /// <remarks>
    /// The lists a seal may name, and the column the server writes for each.
    /// Naming a list is what says what a row's value is, password or private key.
    /// </remarks>
    public static IReadOnlyDictionary<string, (string List, string Column)> Lists { get; } = new Dictionary<string, (string List, string Column)>(StringComparer.Ordinal)
    {
        // The key is this computer's slot name and the tuple is the server's list name and column;
        // ParseAnswer and Row depend on each list name appearing once.
        ["clients"] = ("clients", "password"),
        ["clients#sshkey"] = ("client_ssh_key", "ssh_key"),
        ["clients#keypass"] = ("client_key_passphrase", "ssh_key_passphrase"),

        ["credentials"] = ("credentials", "password"),
        ["credentials#totp"] = ("credential_totp", "totp_secret"),
        ["credentials#privkey"] = ("credential_private_key", "private_key"),
        ["credentials#keypass"] = ("credential_key_passphrase", "key_passphrase"),
    };

    /// <summary>
    /// Reads the stored values of the catalog answer as cells to classify.
    /// Empty values are skipped. A password whose state is <c>plain</c> is
    /// marked as plaintext by the server's word. An empty password whose state
    /// is <c>dpapi</c> and that is not marked hidden is reported as not served.
    /// </summary>
    public static CloudSecretCells Cells(BraromexCloudCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);

        var cells = new List<CloudSecretCell>();
        var notServed = new List<CloudSealRow>();
        foreach (var c in catalog.Connections ?? new List<BraromexCloudConnectionDto>())
        {
            // A null entry in the server's list is skipped rather than failing the whole read.
            if (c == null) continue;
            // Only a password kept in the clients slot is read here.
            if (string.IsNullOrEmpty(c.SecretSlot) || c.SecretSlot == "clients")
                Take("clients", c.Id, string.IsNullOrEmpty(c.SecretUid) ? c.ItemUid : c.SecretUid, c.PasswordState, c.Password, c.Revealed);
            // SSH key and passphrase are always bound to the item uid, never to the secret uid
            // used for the password.
            Add("clients#sshkey", c.Id, c.ItemUid, c.SshKey);
            Add("clients#keypass", c.Id, c.ItemUid, c.SshKeyPassphrase);
        }

        foreach (var c in catalog.Credentials ?? new List<BraromexCloudCredentialDto>())
        {
            if (c == null) continue;
            Take("credentials", c.Id, c.ItemUid, c.PasswordState, c.Password, c.Revealed);
            Add("credentials#totp", c.Id, c.ItemUid, c.TotpSecret);
            Add("credentials#privkey", c.Id, c.ItemUid, c.PrivateKey);
            Add("credentials#keypass", c.Id, c.ItemUid, c.KeyPassphrase);
        }

        return new CloudSecretCells(cells, notServed, catalog.Vault);

        void Add(string slot, int id, string? uid, string? raw, bool serverSaysPlain = false)
        {
            // An empty value is skipped, so a cleared field is never sent for sealing.
            if (string.IsNullOrEmpty(raw)) return; // nothing stored here at all: not a sealing target
            cells.Add(new CloudSecretCell(new SecretItem(slot, id, uid ?? "", raw), serverSaysPlain));
        }

        // A password the server calls plain is marked so; an empty one is not
        // a cell, but is reported when the server kept its value back.
        void Take(string slot, int id, string? uid, string? state, string? raw, bool? revealed)
        {
            if (string.IsNullOrEmpty(raw))
            {
                // An empty dpapi password that is not marked hidden was not served.
                if ((state ?? "") == "dpapi" && revealed != false)
                    notServed.Add(Row(slot, id, NotServedReason));
                return;
            }

            Add(slot, id, uid, raw, serverSaysPlain: state == "plain");
        }
    }

    /// <summary>
    /// Classifies every cell and plans a step for each plain or own value. An
    /// <c>mp:</c> value that does not open on this computer is taken as
    /// plaintext when the server says it is plain or when no vault is on yet;
    /// otherwise it stays damaged and is not sent. Throws for a slot that is not
    /// a catalog secret slot, for a row named twice, and for a planned row
    /// without a usable item uid.
    /// </summary>
    public static MigrationPlan Plan(CloudSecretCells cells, SecretMigration.LocalOpener openLocal, bool vaultOn)
    {
        ArgumentNullException.ThrowIfNull(cells);
        ArgumentNullException.ThrowIfNull(openLocal);

        // Keyed by slot and row id, so the same id in two slots is allowed but the same row twice
        // throws before any step exists.
        var seen = new HashSet<(string Slot, int RowId)>();
        var classified = new List<ClassifiedSecret>();
        var steps = new List<MigrationStep>();
        foreach (var c in cells.Cells)
        {
            var item = c.Item;
            if (!Lists.ContainsKey(item.Slot))
                throw new ArgumentException($"'{item.Slot}' is not a catalog secret slot.", nameof(cells));
            if (!seen.Add((item.Slot, item.RowId)))
                throw new ArgumentException($"{item} is named twice.", nameof(cells));

            // plain is only meaningful for Plain and Own; for other classes it may be null, which
            // is why steps are added only for those two.
            var cls = SecretMigration.Classify(item.Raw, openLocal, out var plain);
            // An mp: value that does not open here is sealable while the server calls it plain
            // or while no server vault is on. Once a vault is on, it is left as it is.
            if (cls == SecretClass.Bad && item.Raw.StartsWith(MpPrefix, StringComparison.Ordinal))
            {
                // With a vault on and no plain word from the server, an unopenable mp: value may
                // be another vault's seal, so resealing it would overwrite a value this computer
                // cannot read.
                if (c.ServerSaysPlain || !vaultOn)
                {
                    cls = SecretClass.Plain;
                    // The raw text, prefix included, is itself treated as the plaintext to seal.
                    plain = item.Raw;
                }
            }

            classified.Add(new ClassifiedSecret(item, cls));
            if (cls is SecretClass.Plain or SecretClass.Own)
                steps.Add(new MigrationStep(item, cls, plain!));
        }

        // Checked after the loop so a missing uid anywhere stops the whole run before anything is
        // sealed.
        foreach (var step in steps)
            if (!step.Item.Ref.IsComplete)
                throw new SecretMigrationException(
                    $"{step.Item} has no usable item_uid to bind a sealed value to; nothing was migrated.",
                    step.Item);

        return new MigrationPlan(new SecretInventory(classified), steps);
    }

    /// <remarks>
    /// Fills in what the plan cannot say: the counts of the inventory, and the
    /// rows this computer could see but will not seal. A row sealed under
    /// another vault is told apart by the key alone.
    /// </remarks>
    public static void Describe(CloudSealReport report, SecretInventory inventory, CloudSecretCells cells,
        byte[]? key = null)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(inventory);
        ArgumentNullException.ThrowIfNull(cells);

        report.Plain = inventory.Plain;
        report.Own = inventory.Own;
        report.Foreign = inventory.Foreign;
        report.Bad = inventory.Bad;
        report.AlreadyMp = inventory.Mp;
        // With no key, OpensNowhere is false for every row, so OtherKey is zero rather than
        // unknown.
        var otherKey = inventory.Items.Where(i => OpensNowhere(i, key)).Select(i => Row(i.Item.Slot, i.Item.RowId, OtherKeyReason)).ToList();
        report.OtherKey = otherKey.Count;

        // An mp: row that opens nowhere may be counted both here and in AlreadyMp; the not
        // readable list is built from several sources, so a row can appear in it more than once.
        report.NotReadable = inventory.Items
            .Where(i => i.Class is SecretClass.Foreign or SecretClass.Bad)
            .Select(i => Row(i.Item.Slot, i.Item.RowId, i.Class == SecretClass.Foreign ? ForeignReason : DamagedReason))
            .Concat(otherKey)
            .Concat(cells.NotServed)
            .ToList();
    }

    /// <summary>
    /// True for an <c>mp:</c> value that does not open under <paramref name="key"/>:
    /// one sealed under another vault's key. False when no key is given.
    /// </summary>
    internal static bool OpensNowhere(ClassifiedSecret item, byte[]? key)
        => key != null && item.Class == SecretClass.Mp && !CryptoService.TryUnprotectWith(key, item.Item.Raw, item.Item.Ref, out _);

    /// <summary>
    /// The body of one seal request: the vault salt and, per list name, the rows
    /// with their id, their new value under the list's column, and the stored
    /// value they replace.
    /// </summary>
    /// <remarks>
    /// Throws for a write whose slot is not a catalog secret slot, whose new
    /// value is not bound to the master password, or that carries no stored
    /// value to replace.
    /// </remarks>
    public static Dictionary<string, object> Body(string salt, IEnumerable<SecretWrite> writes)
    {
        // An empty salt would let the server seal under a vault this computer did not read, so the
        // request is refused here.
        if (string.IsNullOrEmpty(salt))
            throw new ArgumentException("The vault salt is required.", nameof(salt));
        ArgumentNullException.ThrowIfNull(writes);

        var body = new Dictionary<string, object>(StringComparer.Ordinal) { ["salt"] = salt };
        var lists = new Dictionary<string, List<Dictionary<string, object>>>(StringComparer.Ordinal);
        foreach (var w in writes)
        {
            if (!Lists.TryGetValue(w.Slot, out var named))
                throw new ArgumentException($"'{w.Slot}' is not a catalog secret slot.", nameof(writes));
            // Only a value bound to the master password is sent.
            if (!CryptoService.IsBoundFormat(w.NewBlob))
                throw new InvalidOperationException($"{w} is not sealed under the master password; nothing was sent.");
            // The server changes a row only while it is still this value.
            if (string.IsNullOrEmpty(w.OldRaw))
                throw new InvalidOperationException($"{w} has no stored value to replace; nothing was sent.");
            // Rows are grouped by list name, so two slots mapping to one list would share one
            // array.
            if (!lists.TryGetValue(named.List, out var rows))
                lists[named.List] = rows = new List<Dictionary<string, object>>();
            rows.Add(new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["id"] = w.RowId,
                [named.Column] = w.NewBlob,
                ["old"] = w.OldRaw
            });
        }
        // List keys are added after salt; a list literally named salt would overwrite it, which
        // the fixed Lists table rules out.
        foreach (var (list, rows) in lists)
            body[list] = rows;
        return body;
    }

    /// <summary>Reads the server's answer: how many rows it sealed and which ones it refused.</summary>
    /// <remarks>
    /// Each uncovered row names its list, its id and its reason; the list is
    /// mapped back to this computer's slot name where one is known.
    /// </remarks>
    public static (int Sealed, List<CloudSealRow> Uncovered) ParseAnswer(string? json)
    {
        var uncovered = new List<CloudSealRow>();
        // An empty answer reads as nothing sealed and nothing refused; the post-seal check then
        // decides what actually landed.
        if (string.IsNullOrWhiteSpace(json)) return (0, uncovered);

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return (0, uncovered);

        // A missing, non-numeric or out-of-range count reads as zero, never as a failure.
        var count = root.TryGetProperty("sealed", out var s) && s.ValueKind == JsonValueKind.Number && s.TryGetInt32(out var n) ? n : 0;

        if (root.TryGetProperty("uncovered", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var item in arr.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                var list = item.TryGetProperty("slot", out var sl) && sl.ValueKind == JsonValueKind.String ? sl.GetString() ?? "" : "";
                // A missing id reads as 0, so such a refused row matches no real write in
                // VerifyAfterSeal.
                var id = item.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.Number && i.TryGetInt32(out var rowId) ? rowId : 0;
                var reason = item.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() ?? "" : "";
                // The answer names the list; this computer names the slot.
                var slot = Lists.FirstOrDefault(kv => kv.Value.List == list).Key ?? list;
                uncovered.Add(new CloudSealRow(slot, list, id, reason));
            }

        return (count, uncovered);
    }

    /// <summary>
    /// What an error means for the seal, decided from the answer the server gave.
    /// The refusals this operation keeps apart arrive with an <c>error</c>
    /// discriminator each, so a 409 alone is not one of them.
    /// </summary>
    public static CloudSealOutcome OutcomeOf(Exception error) => error switch
    {
        // Another computer changed the vault between the read and the seal.
        BraromexCloudApiException { StatusCode: 409, ErrorCode: "vault_changed" } => CloudSealOutcome.VaultChanged,
        // This computer's values were not sealed under the master password.
        BraromexCloudApiException { ErrorCode: "vault_seal_required" } => CloudSealOutcome.SealRefused,
        // Nothing to seal under: no vault.
        BraromexCloudApiException { ErrorCode: "vault_required" } => CloudSealOutcome.NoVault,
        // Every other refusal, and any failure without an answer.
        _ => CloudSealOutcome.Failed,
    };

    /// <summary>
    /// Checks every write, runs <paramref name="backup"/>, and sends the writes
    /// in requests of at most <see cref="MaxSealBatch"/> rows, recording the
    /// answers on <paramref name="report"/>. The first failed request stops the
    /// run and sets its outcome.
    /// </summary>
    /// <remarks>
    /// A backup that could not be made holds back the seal: nothing is sent.
    /// </remarks>
    public static void Send(CloudSealReport report,
        IReadOnlyList<SecretWrite> writes, string salt,
        Func<object, string> post,
        Func<IReadOnlyList<SecretWrite>, string?>? backup = null)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(writes);
        ArgumentNullException.ThrowIfNull(post);
        // No writes means no backup and no request, and the outcome stays as the caller set it.
        if (writes.Count == 0) return;

        // Every write is checked before anything is copied or sent.
        try { Body(salt, writes); }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            report.Outcome = CloudSealOutcome.Failed;
            report.Failure = "verify"; // the server never saw the write
            report.Detail = e.Message;
            return;
        }

        // The backup must finish before the first request, so a value is never replaced on the
        // server without a copy here.
        if (backup != null)
            try { report.BackupPath = backup(writes); }
            catch (Exception e)
            {
                report.Outcome = CloudSealOutcome.Failed;
                report.Failure = "backup"; // this computer's own store failed; the server saw nothing
                report.Detail = "the backup of the values to replace could not be written: " + e.GetType().Name;
                return;
            }

        // Works on copies and assigns them back at the end, so rows from an earlier Send are kept
        // and a failed batch still leaves the batches before it recorded.
        var uncovered = report.Uncovered.ToList();
        var delivered = report.Delivered.ToList();
        // Example: 12 000 writes go as three requests of 5000, 5000 and 2000.
        for (var offset = 0; offset < writes.Count; offset += MaxSealBatch)
        {
            var batch = writes.Skip(offset).Take(MaxSealBatch).ToList();
            report.Sent += batch.Count;
            try
            {
                var (sealed_, answered) = ParseAnswer(post(Body(salt, batch)));
                report.Sealed += sealed_;
                uncovered.AddRange(answered);
                // A failed batch is not added to delivered, so VerifyAfterSeal only checks rows
                // the server answered for.
                delivered.AddRange(batch);
                // Set on every good batch; a later failed batch overwrites it with the failure
                // outcome.
                report.Outcome = CloudSealOutcome.Sealed;
            }
            catch (Exception e)
            {
                report.Outcome = OutcomeOf(e);
                report.Failure = FailureOf(report.Outcome);
                report.Detail = Explain(e);
                break;
            }
        }

        report.Uncovered = uncovered;
        report.Delivered = delivered;
    }

    /// <summary>
    /// Compares what the server holds now with the writes this run delivered. A
    /// delivered row the server did not refuse, but that is missing or does not
    /// hold the value sent, is added to <see cref="CloudSealReport.Uncovered"/>
    /// as <see cref="ChangedAfterSealReason"/>.
    /// </summary>
    public static void VerifyAfterSeal(CloudSealReport report,
        CloudSecretCells reread)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(reread);

        // Rows the server already refused are not reported again as changed after seal.
        var left = report.Uncovered.Select(r => (r.Slot, r.RowId)).ToHashSet();
        var now = new Dictionary<(string Slot, int RowId), string>();
        foreach (var c in reread.Cells)
            now[(c.Item.Slot, c.Item.RowId)] = c.Item.Raw;

        var still = report.Delivered
            .Where(w => !left.Contains((w.Slot, w.RowId)))
            .Where(w => !now.TryGetValue((w.Slot, w.RowId), out var raw) || !string.Equals(raw, w.NewBlob, StringComparison.Ordinal))
            .Select(w => Row(w.Slot, w.RowId, ChangedAfterSealReason))
            .ToList();
        if (still.Count > 0)
            report.Uncovered = report.Uncovered.Concat(still).ToList();
        // Marks the check done even when nothing differed, so the log can say changed after seal
        // 0.
        report.CheckedAfterSeal = true;
    }

    /// <remarks>
    /// Plans, seals locally under <paramref name="key"/> and sends. Without an
    /// enabled server vault with a salt nothing is planned or sent. Rows that
    /// <paramref name="skip"/> holds back are reported as forbidden.
    /// </remarks>
    public static CloudSealReport Run(string database,
        CloudSecretCells cells, byte[] key,
        Func<object, string> post,
        SecretMigration.LocalOpener openLocal,
        Func<IReadOnlyList<SecretWrite>, string?>? backup = null,
        Func<SecretItem, bool>? skip = null)
    {
        ArgumentNullException.ThrowIfNull(cells);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(post);
        ArgumentNullException.ThrowIfNull(openLocal);

        // Starts as NothingToSeal, which stays the outcome when the plan has no steps.
        var report = new CloudSealReport(database, CloudSealOutcome.NothingToSeal);

        var salt = cells.Vault?.Salt;
        // Only an enabled vault with a salt is sealed against; otherwise nothing is planned,
        // classified or counted.
        if (cells.Vault is not { Enabled: true } || string.IsNullOrWhiteSpace(salt))
        {
            report.Outcome = CloudSealOutcome.NoVault;
            return report;
        }

        MigrationResult result;
        try
        {
            var plan = Plan(cells, openLocal, vaultOn: true);
            // Described before skip, so the counts include rows this run then holds back.
            Describe(report, plan.Inventory, cells, key);
            // A run scoped to one item keeps its other values out of the wire. What
            // it set aside is reported, and is never counted as sealed.
            if (skip != null)
            {
                var held = plan.Steps.Where(st => skip(st.Item)).ToList();
                if (held.Count > 0)
                {
                    report.Uncovered = held.Select(st => Row(st.Item.Slot, st.Item.RowId, ForbiddenReason)).ToList();
                    // Except relies on the steps being the same instances taken from the plan.
                    plan = new MigrationPlan(plan.Inventory, plan.Steps.Except(held).ToList());
                }
            }
            // Nothing to seal: nothing is sent.
            if (plan.Steps.Count == 0) return report;
            // Sealing locally happens before any backup or request, so a failure here is reported
            // as verify and the server sees nothing.
            result = SecretMigration.Execute(plan, key);
        }
        catch (Exception e) when (e is SecretMigrationException or ArgumentException or InvalidOperationException)
        {
            report.Outcome = CloudSealOutcome.Failed;
            report.Failure = "verify";
            report.Detail = e.Message;
            return report;
        }

        Send(report, result.Writes, salt,
            post: post, backup: backup);

        return report;
    }

    /// <summary>
    /// Only a server failure or a changed vault sets the failure stage; SealRefused and NoVault
    /// leave it null.
    /// </summary>
    internal static string? FailureOf(CloudSealOutcome outcome)
        => outcome is CloudSealOutcome.Failed or CloudSealOutcome.VaultChanged
            ? "server"
            : null;

    /// <summary>
    /// For a non-API error only the type name is kept, so no message text reaches the log.
    /// </summary>
    internal static string Explain(Exception ex)
        => ex is BraromexCloudApiException api ? $"{api.StatusCode} {api.ErrorCode}: {api.Message}" : ex.GetType().Name;

    /// <summary>
    /// A slot not in Lists is reported under its own name as the list.
    /// </summary>
    private static CloudSealRow Row(string slot, int id, string reason)
        => new(slot, Lists.TryGetValue(slot, out var n) ? n.List : slot, id, reason);
}
