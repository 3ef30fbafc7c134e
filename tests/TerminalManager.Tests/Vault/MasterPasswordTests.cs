/*
 * Tests VaultService's master-password vault on a DatabaseService created at a new test profile
 * path. Enabling the vault returns a recovery key, and Lock and Unlock unload and reload the
 * master key. ChangeMasterPassword and RecoverWithKey both replace the password, and secrets saved
 * before the vault existed move under it. Vault state is static, so Dispose locks it after every
 * test and the class runs in VaultCollection.
 */
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Tests.Vault;

[Collection(VaultCollection.Name)]
public sealed class MasterPasswordTests : IDisposable
{
    private const string First = "first master pw 1";
    private const string Second = "second master pw 2";
    private const string Third = "third master pw 3";
    private readonly DatabaseService _db;

    public MasterPasswordTests()
    {
        TestProfile.Root();
        _db = new DatabaseService(TestProfile.NewDbPath("vault"));
    }

    /// <summary>
    /// Locking after each test leaves no master key loaded for the next one.
    /// </summary>
    public void Dispose() => VaultService.Lock();

    [Fact]
    public void SetUpLockUnlockChangeAndRecoverWithTheKey()
    {
        var recoveryKey = VaultService.Enable(First, _db);
        Assert.True(VaultService.IsEnabledFor(_db));
        // The key returned by Enable must parse as a recovery key.
        Assert.True(VaultRecoveryKey.TryParse(recoveryKey!, out _));

        VaultService.Lock();
        // Lock unloads the master key from CryptoService.
        Assert.False(CryptoService.MasterKeyLoaded);
        Assert.False(VaultService.Unlock(_db, "not the master password"));
        Assert.True(VaultService.Unlock(_db, First));

        VaultService.ChangeMasterPassword(_db, First, Second);
        VaultService.Lock();
        // After the change, the old password no longer opens the vault.
        Assert.False(VaultService.Unlock(_db, First));
        Assert.True(VaultService.Unlock(_db, Second));

        // The key issued at set-up still opens the vault after the change.
        VaultService.Lock();
        // Recovery sets Third as the new password without needing the current one.
        VaultService.RecoverWithKey(_db, recoveryKey!, Third);
        VaultService.Lock();
        Assert.True(VaultService.Unlock(_db, Third));
    }

    [Fact]
    public void AWrongOrMistypedRecoveryKeyIsRefused()
    {
        VaultService.Enable(First, _db);
        VaultService.Lock();
        // A well-formed key that was not issued for this vault fails with DoesNotOpen, while text
        // that does not parse fails with NotARecoveryKey.
        var other = VaultRecoveryKey.Format(VaultRecoveryKey.NewKey());
        var wrong = Assert.Throws<VaultRecoveryException>(() => VaultService.RecoverWithKey(_db, other, Third));
        Assert.Equal(VaultRecoveryFailure.DoesNotOpen, wrong.Failure);
        var typo = Assert.Throws<VaultRecoveryException>(() => VaultService.RecoverWithKey(_db, "BCM1-XXXX", Third));
        Assert.Equal(VaultRecoveryFailure.NotARecoveryKey, typo.Failure);
        // The failed recoveries leave the original password working.
        Assert.True(VaultService.Unlock(_db, First));
    }

    [Fact]
    public void SavedSecretsMoveUnderTheMasterPasswordAndReadBack()
    {
        // A value saved before the vault is kept for this computer only ("dpapi:").
        var credential = new Credential { Name = "srv", Username = "ops", Password = "s3cret" };
        _db.InsertCredential(credential);
        // Before Enable, no stored secret blob is protected by the master key.
        Assert.All(_db.GetAllSecrets(), s => Assert.False(CryptoService.IsMasterKeyProtected(s.Blob)));

        // The out value reports what happened to the secrets that were already saved.
        VaultService.Enable(First, _db, out var moved);
        Assert.Equal(LocalMoveOutcome.MigratedToMasterPassword, moved!.Outcome);
        Assert.All(_db.GetAllSecrets(), s => Assert.True(CryptoService.IsBoundFormat(s.Blob)));

        VaultService.Lock();
        Assert.True(VaultService.Unlock(_db, First));
        // After a lock and unlock, the password decrypts to its original value.
        Assert.Equal("s3cret", _db.GetAllCredentials().Single(c => c.Name == "srv").Password);
    }

    [Fact]
    public void TheCloudOwnerQuestionIsAskedOnlyOnce()
    {
        var s = new AppSettings
        {
            DatabaseMode = AppSettings.BraromexCloudDatabaseMode,
            BraromexCloudDatabaseId = 42,
        };
        // The same mode value is used both to record the question and to check whether it was
        // asked.
        var mode = MasterPasswordPrompt.ModeOf(false, true, true);
        MasterPasswordPrompt.MarkAsked(mode, s);
        // Once MarkAsked has run, AskedBefore is true for this mode in these settings; with the
        // vault Off, Decide returns None and no prompt appears again.
        Assert.Equal(MasterPasswordPromptKind.None, MasterPasswordPrompt.Decide(
            mode, MasterPasswordVault.Off, false, false, MasterPasswordPrompt.AskedBefore(mode, s)));
    }
}
