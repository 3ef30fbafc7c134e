using System.Windows;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Views;

/// <summary>
/// Встановлення мастер-пароля.
/// </summary>
public static class MasterPasswordSetup
{
    /// <summary>Можна встановити — адмін локальної бази або власник Cloud.</summary>
    public static bool MaySet(AppUser? user, bool cloud) =>
        user != null && (cloud ? user.IsCloudOwner : user.IsAdmin);

    /// <summary>
    /// Чи показувати підказку звернутися до того, хто може встановити мастер-пароль —
    /// лише поки мастер-пароль не встановлено.
    /// </summary>
    public static bool OffersOwnerHint(AppUser? user, bool isBraromexCloud, bool vaultOn) =>
        !vaultOn
        && user != null
        && (isBraromexCloud ? user.IsAdmin && !user.IsCloudOwner : !user.IsAdmin);

    /// <summary>
    /// Текст підказки для тих, хто не може встановити мастер-пароль сам.
    /// </summary>
    public static string OwnerHintText(bool isBraromexCloud) =>
        isBraromexCloud
            ? "Only the owner of this database can set the master password. Ask the owner to set it."
            : "Only an administrator of this database can set the master password. Ask an administrator to set it.";

    /// <summary>
    /// Викликається після того, як мастер-пароль встановлено.
    /// </summary>
    public static event Action<DatabaseService>? VaultCreated;

    /// <summary>
    /// Текст під заголовком діалогу.
    /// </summary>
    internal static string Subtitle(bool isBraromexCloud) =>
        "This password encrypts all stored passwords and is required at startup. If you forget it, only the recovery key can open the database.".T();

    /// <returns>true, якщо мастер-пароль встановлено.</returns>
    public static bool Run(Window owner, DatabaseService db)
    {
        // A local database is surveyed first, and a declined survey stops setup before any
        // password is asked for. A cloud database skips the survey.
        if (!db.IsBraromexCloud && !SecretMoveFlow.Survey(owner, db)) return false;
        // 12 is passed to ChangePasswordDialog along with the subtitle.
        var dlg = new ChangePasswordDialog(Subtitle(db.IsBraromexCloud), 12)
        {
            Title = "Set Master Password".T(),
        };
        // Run's owner parameter is not nullable, but null is still tolerated here.
        if (owner != null) dlg.Owner = owner;
        if (dlg.ShowDialog() != true) return false;

        string recoveryKey;
        LocalMoveReport moveReport;
        // If Enable fails, the recovery key, the success message and the VaultCreated listeners
        // are all skipped.
        try { recoveryKey = SecretMoveFlow.Enable(owner, db, dlg.NewPassword, out moveReport); }
        catch (Exception ex) { AppDialog.Show(owner, "Could not set master password: {0}".T(ex.Message.T()), "Error".T(), MessageBoxButton.OK, MessageBoxImage.Error); return false; }

        // The key is shown before the success message so that it is seen right after it is made.
        RecoveryKeyDialog.ShowFor(owner, recoveryKey, db);

        AppDialog.Show(owner, "Master password set. You'll be asked for it next time the app starts.".T(), "Security".T(), MessageBoxButton.OK, MessageBoxImage.Information);
        // A failing listener is only logged. The master password is already set, so Run still
        // returns true.
        try { VaultCreated?.Invoke(db); }
        catch (Exception ex) { AppLog.Write("vault", $"a listener of the new master password failed: {ex.Message}"); }

        // A null view means there is no move result to show.
        var moveView = SecretMoveFlow.ViewAfterEnable(db, moveReport);
        if (moveView != null) SecretMoveFlow.ShowResult(owner, db, moveView);
        return true;
    }
}
