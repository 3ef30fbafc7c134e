using System.Diagnostics;
using Npgsql;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Tests.Vault;

[Collection(VaultCollection.Name)]
public sealed class OfflineSyncTests
{
    private static string Env(string name) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v
            : throw new InvalidOperationException($"{name} is not set: run the tests through tests/run.sh.");

    private static void Shell(string command)
    {
        using var p = Process.Start(new ProcessStartInfo("bash", ["-c", command]))!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    private static string NewDatabase()
    {
        var name = "vault_" + Guid.NewGuid().ToString("N")[..10];
        // No pooling: the test restarts the server, which ends pooled connections.
        using var admin = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Env("TM_TEST_PG")) { Pooling = false }.ConnectionString);
        admin.Open();
        using (var cmd = new NpgsqlCommand($"CREATE DATABASE {name}", admin)) cmd.ExecuteNonQuery();
        return new NpgsqlConnectionStringBuilder(Env("TM_TEST_PG")) { Database = name, Pooling = false }.ConnectionString;
    }

    [Fact]
    public async Task EditsMadeWhileTheServerIsDownReachItOnceItIsBack()
    {
        TestProfile.Root();
        var connection = NewDatabase();
        var db = new DatabaseService(new AppSettings
        {
            DatabaseMode = AppSettings.PostgreSqlDatabaseMode,
            PostgreSqlConnectionString = connection,
        });
        db.InsertSnippet(new Snippet { Name = "before", Command = "uptime" });
        // Opening brings the engine online and fills the mirror the offline edits go to.
        Assert.True(SpinWait.SpinUntil(() =>
        {
            Thread.Sleep(200);
            try { return db.PgMirrorSql(false)?.Query("SELECT id FROM snippets WHERE name = 'before'").Count == 1; }
            catch { return false; }
        }, TimeSpan.FromSeconds(30)), "the mirror was not filled from the server");

        Shell(Env("TM_TEST_PG_STOP"));
        try
        {
            // A snippet: the queued copy is JSON, and the display texts of connections and
            // credentials come from LocalizationService (WPF).
            db.InsertSnippet(new Snippet { Name = "offline", Command = "df -h" });
            Assert.Contains(db.GetAllSnippets(), c => c.Name == "offline");
        }
        finally
        {
            Shell(Env("TM_TEST_PG_START"));
        }

        // A master key opened for another database holds back only what would be sealed with it:
        // the snippet carries no secret and goes out.
        var epoch = CryptoService.InstallMasterKey(new byte[32]);
        var sync = SyncEngine.For(db.OfflineIdentity!);
        try
        {
            await sync.ForceProbeAsync();
        }
        finally
        {
            CryptoService.ClearMasterKeyIfEpoch(epoch);
        }
        Assert.Equal(0, sync.Status.Pending);
        using var pg = new NpgsqlConnection(connection);
        pg.Open();
        using var read = new NpgsqlCommand("SELECT name FROM snippets ORDER BY name", pg);
        var names = new List<string>();
        using (var r = read.ExecuteReader()) while (r.Read()) names.Add(r.GetString(0));
        // The store starts with its default snippets beside these.
        Assert.Equal(["before", "offline"], names.Where(n => n is "before" or "offline"));
    }

    [Fact]
    public void AConflictIsResolvedEitherWay()
    {
        TestProfile.Root();
        var store = OfflineCacheStore.For("test-conflicts-" + Guid.NewGuid().ToString("N"));
        var kept = store.Enqueue("cred.update", 7, "{\"Name\":\"mine\"}", "v1");
        var dropped = store.Enqueue("cred.update", 8, "{\"Name\":\"mine too\"}", "v1");
        store.MoveToConflicts(kept, deletedOnServer: false);
        store.MoveToConflicts(dropped, deletedOnServer: true);
        Assert.Equal((0, 2), (store.PendingCount, store.ConflictCount));

        // Keeping mine queues the change again against the server's current version.
        store.ResolveConflict(kept, keepMine: true, _ => "v2");
        var requeued = Assert.Single(store.SnapshotOutbox());
        Assert.Equal(("cred.update", 7, "v2"), (requeued.Kind, requeued.EntityId, requeued.BaseUpdatedAt));

        // Taking the server's side drops the change.
        store.ResolveConflict(dropped, keepMine: false);
        Assert.Equal((1, 0), (store.PendingCount, store.ConflictCount));
    }

    [Fact]
    public async Task KeepingMineAfterAConflictPutsMyVersionOnTheServer()
    {
        TestProfile.Root();
        var db = new DatabaseService(new AppSettings
        {
            DatabaseMode = AppSettings.PostgreSqlDatabaseMode,
            PostgreSqlConnectionString = NewDatabase(),
        });
        var snippet = new Snippet { Name = "disk", Command = "df -h" };
        db.InsertSnippet(snippet);
        var seen = snippet.RowVersion;
        // Another computer edits the snippet, then my offline edit of the version I saw goes out.
        var theirs = db.GetAllSnippets().Single(s => s.Id == snippet.Id);
        theirs.Command = "df -i";
        db.UpdateSnippet(theirs);
        var mine = System.Text.Json.JsonSerializer.Serialize(new Snippet { Id = snippet.Id, Name = "disk", Command = "df -hT" });
        var store = OfflineCacheStore.For(db.OfflineIdentity!);
        store.Enqueue("snippet.update", snippet.Id, mine, seen);
        var sync = SyncEngine.For(db.OfflineIdentity!);
        Assert.True(await Settles(sync, s => s.Conflicts == 1), "the edit did not conflict");

        // Keep mine, as the conflicts window resolves it.
        sync.ResolveConflict(store.SnapshotConflicts().Single().Seq, keepMine: true, op => db.CurrentStampForOp(op));
        Assert.True(await Settles(sync, s => s is { Pending: 0, Conflicts: 0 }), "the kept edit conflicted again");
        Assert.Equal("df -hT", db.GetAllSnippets().Single(s => s.Id == snippet.Id).Command);
    }

    [Fact]
    public void ASignOutLeavesNoEngineHoldingThePreviousPersonsOutbox()
    {
        TestProfile.Root();
        var identity = "test-signout-" + Guid.NewGuid().ToString("N");
        var before = SyncEngine.For(identity);
        OfflineCacheStore.For(identity).Enqueue("snippet.update", 4, "{}", "v1");

        OfflineCacheStore.ResetForProfileSwitch();
        Assert.Null(SyncEngine.TryGet(identity));
        Assert.NotSame(before, SyncEngine.For(identity));
    }

    [Fact]
    public void LayoutWritesTheProgramQueuesAreNotCountedAsAPersonsChanges()
    {
        TestProfile.Root();
        var store = OfflineCacheStore.For("test-layout-" + Guid.NewGuid().ToString("N"));
        // The kinds DatabaseService queues for the folder layout blobs.
        store.Enqueue("folderstate.set", 0, "{}");
        store.Enqueue("itemorder.set", 0, "{}");
        store.Enqueue("snippet.update", 3, "{\"Name\":\"mine\"}", "v1");
        Assert.Equal((3, 1), (store.PendingCount, store.PendingUserOpCount));
    }

    [Fact]
    public async Task AQueuedPasswordWaitsForTheVaultAndGoesOutOnceItIsUnlocked()
    {
        TestProfile.Root();
        const string master = "offline master pw 1";
        var db = new DatabaseService(new AppSettings
        {
            DatabaseMode = AppSettings.PostgreSqlDatabaseMode,
            PostgreSqlConnectionString = NewDatabase(),
        });
        try
        {
            VaultService.Enable(master, db);
            var cred = new Credential { Name = "db admin", Username = "postgres", Password = "before" };
            db.InsertCredential(cred);
            // An edit made offline is queued with its password sealed under the master key (the
            // model's own JSON reads its owner text through LocalizationService, WPF).
            var edit = new System.Text.Json.Nodes.JsonObject
            {
                ["Id"] = cred.Id, ["Name"] = cred.Name, ["Username"] = cred.Username, ["Uid"] = cred.Uid,
                ["ProtectedPassword"] = CryptoService.Protect("after", new SecretRef("credentials", cred.Uid)),
            };
            VaultService.Lock();
            OfflineCacheStore.For(db.OfflineIdentity!).Enqueue("cred.update", cred.Id, edit.ToJsonString(), cred.RowVersion);

            var sync = SyncEngine.For(db.OfflineIdentity!);
            Assert.True(await Settles(sync, s => s.WaitingForVault), "the change was not held for the vault");
            Assert.Equal(1, sync.Status.Pending);

            Assert.True(VaultService.Unlock(db, master));
            Assert.True(await Settles(sync, s => s.Pending == 0), "the change did not go out after the unlock");
            Assert.Equal("after", db.GetAllCredentials().Single(c => c.Id == cred.Id).Password);
        }
        finally
        {
            VaultService.Lock();
        }
    }

    /// <summary>Probes until the status reads as asked (a flush may already be running), for up to 20 seconds.</summary>
    private static async Task<bool> Settles(SyncEngine sync, Func<SyncStatus, bool> done)
    {
        for (var until = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < until; await Task.Delay(200))
        {
            await sync.ForceProbeAsync();
            if (done(sync.Status)) return true;
        }
        return false;
    }
}
