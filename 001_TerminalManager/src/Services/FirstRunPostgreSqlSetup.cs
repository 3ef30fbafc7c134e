using TerminalManager.Models;

namespace TerminalManager.Services;

// Decides, during a first run against PostgreSQL, whether the master password opens an existing
// credential vault on the server or creates a new one, and the ways that decision can be refused.

internal static class FirstRunPostgreSqlSetup
{
    internal enum Severity { Warning, Error }

    /// <param name="VaultMissing">
    /// The database holds no vault and none may be created in this step.
    /// </param>
    internal sealed record Refusal(string Message, Severity Severity, bool VaultMissing = false);

    private static Refusal Warning(string message) => new(message, Severity.Warning);
    private static Refusal Error(string message) => new(message, Severity.Error);

    /// <summary>
    /// Runs the first-run decision: returns null when nothing needs to be done or the master password
    /// checked out, otherwise a Refusal. <c>onRecoveryKey</c> receives the recovery key of a vault
    /// created here so the caller can show it.
    /// </summary>
    internal static Refusal? Run(AppSettings settings, string typed, string confirm, System.Action<string>? onRecoveryKey = null)
    {
        // ownCopy is false here, so a catalogue without a vault yields None and the run ends
        // without asking for a password.
        Refusal? first = SwitchVaultStep(settings, ownCopy: false, out SwitchVault step);
        if (first is not null)
            return first;
        SwitchVault askFor = step;

        if (askFor == SwitchVault.None)
            return null;
        if (askFor == SwitchVault.Open && string.IsNullOrEmpty(typed))
            // The server holds a vault, so it must not be opened without the master password.
            return Warning(TerminalManager.Localization.LocalizationService.T("Enter the master password for this database."));
        // An existing vault is opened with its existing password; no new vault may be created then.
        return Check(settings, typed, confirm, mayCreateVault: askFor == SwitchVault.Create,
                     firstRun: true, onRecoveryKey);
    }

    /// <summary>
    /// One check of the master password against the database: unlocks an existing vault, or creates
    /// one when that is allowed. On a first run, a server that already holds a catalogue but no vault
    /// is accepted as it is.
    /// </summary>
    /// <param name="confirm">Ignored while a vault already exists — there is no new password to confirm.</param>
    private static Refusal? Check(AppSettings settings, string typed, string confirm,
                                  bool mayCreateVault, bool firstRun = false,
                                  System.Action<string>? onRecoveryKey = null)
    {
        // An empty password is refused before the server is contacted at all.
        if (string.IsNullOrEmpty(typed))
            return Warning(TerminalManager.Localization.LocalizationService.T("Set a master password for this database. Without it, a saved password can only be read on the computer that saved it."));

        // When the server holds no catalogue yet, a new password has to be confirmed and strong enough.
        bool knowsVaultOnServer;
        // The catalogue is read before a database is opened, so a missing catalogue refuses a weak
        // or unconfirmed password before anything is written to the server.
        try { knowsVaultOnServer = DatabaseService.PostgreSqlHoldsCatalogue(settings); }
        catch (System.Exception ex) { return Error(ConnectionFailure(ex)); }
        if (!knowsVaultOnServer)
        {
            // With creation not allowed and no catalogue, there is nothing to open, so the caller
            // gets the VaultMissing flag.
            if (!mayCreateVault)
                return VaultMissing();
            if (!string.Equals(typed, confirm, System.StringComparison.Ordinal))
                return Warning(TerminalManager.Localization.LocalizationService.T("The two master passwords do not match."));
            try { VaultService.RequireStrongMasterPassword(typed); }
            catch (System.InvalidOperationException ex)
            { return Error(TerminalManager.Localization.LocalizationService.T(ex.Message)); }
        }

        DatabaseService db;
        try { db = DatabaseService.OpenForSetupDecision(settings); }
        catch (System.Exception ex) { return Error(ConnectionFailure(ex)); }

        try
        {
            // An existing vault is always unlocked with the typed password; confirm plays no part
            // then.
            if (VaultService.IsEnabledFor(db))
                return VaultService.Unlock(db, typed)
                    ? null
                    : Warning(TerminalManager.Localization.LocalizationService.T("The master password of this database is wrong."));

            // On a first run, a server that holds a catalogue but no vault is accepted without
            // creating one, since Run only reaches here with Create when SwitchVaultStep found no
            // catalogue or the caller owns its settings copy.
            if (firstRun && knowsVaultOnServer)
                return null;

            if (!mayCreateVault)
                return VaultMissing();
            // The vault is created with new credentials, so the confirmation belongs again.
            if (!string.Equals(typed, confirm, System.StringComparison.Ordinal))
                return Warning(TerminalManager.Localization.LocalizationService.T("The two master passwords do not match."));

            // A null recovery key is not handed on, so the callback only ever sees a real key.
            string? recovery = VaultService.Enable(typed, db);
            if (recovery is not null)
                onRecoveryKey?.Invoke(recovery);
            return null;
        }
        catch (System.Exception ex) { return Error(TerminalManager.Localization.LocalizationService.T(ex.Message)); }
    }

    /// <summary>
    /// Decides which step the master password is asked for: <see cref="SwitchVault.Open"/> when the
    /// server holds a vault, <see cref="SwitchVault.Create"/> when it holds none (or no catalogue at
    /// all), and <see cref="SwitchVault.None"/> when it holds a catalogue without a vault and the
    /// caller does not stand on its own settings copy.
    /// </summary>
    /// <param name="ownCopy">The caller stands on its own copy of the settings.</param>
    internal static Refusal? SwitchVaultStep(AppSettings settings, bool ownCopy, out SwitchVault step)
    {
        // Create is the answer when the server holds no catalogue at all; it is also what a caller
        // sees beside a returned Refusal.
        step = SwitchVault.Create;

        try
        {
            if (!DatabaseService.PostgreSqlHoldsCatalogue(settings)) return null;

            bool vaultExists = VaultService.IsEnabledFor(DatabaseService.OpenForSetupDecision(settings));
            // Only a caller on its own settings copy is steered to create a vault where a
            // catalogue already exists without one.
            step = vaultExists ? SwitchVault.Open : ownCopy ? SwitchVault.Create : SwitchVault.None;
            return null;
        }
        catch (System.Exception ex) { return Error(ConnectionFailure(ex)); }
    }

    /// <summary>Checks the master password against a database the settings already point at.</summary>
    internal static Refusal? SwitchCheck(AppSettings settings, bool createsVault, string typed, string repeat,
                                         System.Action<string>? onRecoveryKey = null)
        => Check(settings, typed, createsVault ? repeat : "", mayCreateVault: createsVault,
                 onRecoveryKey: onRecoveryKey);

    /// <summary>
    /// What <see cref="LoadMasterPasswordVault"/> answers when the database holds no vault: not a
    /// text to show, but the sign for the caller to go round and create one.
    /// </summary>
    internal const string VaultMissingMarker = "vault-missing";

    /// <summary>
    /// Creates the vault of a database being switched to, sealed under <paramref name="password"/>;
    /// a vault already there is opened instead. Only an administrator may create one. Null on
    /// success, with the new recovery key; otherwise the refusal to show.
    /// </summary>
    internal static string? CreateMasterPasswordVault(DatabaseService db, AppUser? user, string password, out string? recoveryKey)
    {
        recoveryKey = null;
        try
        {
            if (VaultService.IsEnabledFor(db))
                return LoadMasterPasswordVault(db, password);
            if (user?.IsAdmin != true)
                return TerminalManager.Localization.LocalizationService.T("Only an administrator can manage database import/export and master passwords.");
            VaultService.RequireStrongMasterPassword(password);
            recoveryKey = VaultService.Enable(password, db);
            return null;
        }
        catch (System.InvalidOperationException ex) { return TerminalManager.Localization.LocalizationService.T(ex.Message); }
        catch (System.Exception ex) { return ConnectionFailure(ex); }
    }

    /// <summary>
    /// Opens the vault of a database being switched to. <see cref="VaultMissingMarker"/> when it
    /// has none, null when the password opens it, otherwise the refusal to show.
    /// </summary>
    internal static string? LoadMasterPasswordVault(DatabaseService db, string password)
    {
        try
        {
            if (!VaultService.IsEnabledFor(db))
                return VaultMissingMarker;
            return VaultService.Unlock(db, password)
                ? null
                : TerminalManager.Localization.LocalizationService.T("The master password of this database is wrong.");
        }
        catch (System.InvalidOperationException ex) { return TerminalManager.Localization.LocalizationService.T(ex.Message); }
        catch (System.Exception ex) { return ConnectionFailure(ex); }
    }

    /// <summary>
    /// Same text as the empty-password warning, but flagged so the caller can tell a missing vault
    /// apart.
    /// </summary>
    private static Refusal VaultMissing() => new(
        TerminalManager.Localization.LocalizationService.T("Set a master password for this database. Without it, a saved password can only be read on the computer that saved it."),
        Severity.Warning, VaultMissing: true);

    // A refused connection keeps its own message; anything else is reported as a failed connection.
    private static string ConnectionFailure(System.Exception ex)
        => DatabaseMigrationTarget.IsConnectionRefusal(ex)
            ? ex.Message
            : TerminalManager.Localization.LocalizationService.T("Could not connect to PostgreSQL:\n{0}", TerminalManager.Localization.LocalizationService.T(ex.Message));

    internal enum SwitchVault { Create, Open, None }
}
