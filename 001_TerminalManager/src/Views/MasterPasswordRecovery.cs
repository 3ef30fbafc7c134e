using System.Windows;
using System.Windows.Controls;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Views;

/// <summary>
/// Хто може поновити забутий мастер-пароль: у локальній baza — адміністратор,
/// у baza Cloud — власник.
/// </summary>
internal static class MasterPasswordRecovery
{
    /// <summary>
    /// Offer decides what a user who forgot the master password sees: only Recover shows the
    /// recovery link, the Ask values show a sentence instead, and None shows nothing.
    /// </summary>
    internal enum Offer
    {
        None,
        Recover,
        AskAdministrator,
        AskOwner,
    }

    /// <summary>
    /// Kept equal to the AskAdministrator text in SentenceFor, so a change to one wording must be
    /// made in both.
    /// </summary>
    private const string AskAdministratorText = "Ask an administrator for the master password or the recovery key.";

    internal const string AskOwnerText = "If you forgot the master password, ask the owner of the database.";

    /// <summary>
    /// Що пропонувати тому, хто забув мастер-пароль.
    /// </summary>
    internal static Offer OfferFor(AppUser? user, bool isBraromexCloud)
    {
        // A local database lets only an administrator recover, and a cloud database lets only its
        // owner recover. A null user never gets Recover, so they get the ask sentence for that
        // database kind.
        if (!isBraromexCloud) return user?.IsAdmin == true ? Offer.Recover : Offer.AskAdministrator;
        return user?.IsCloudOwner == true ? Offer.Recover : Offer.AskOwner;
    }

    /// <summary>
    /// Що показати замість кнопки — або null, коли показувати нічого не треба.
    /// </summary>
    internal static string? SentenceFor(Offer offer) => offer switch
    {
        Offer.AskAdministrator => "Ask an administrator for the master password or the recovery key.".T(),
        Offer.AskOwner => AskOwnerText.T(),
        _ => null,
    };

    /// <summary>
    /// Рядок про стан ключа відновлення.
    /// </summary>
    internal static string RowText(VaultService.RecoveryKeyStatus state)
    {
        // The checks run in this order so that the older format and a stale key win over the
        // issued flags. A stale key is reported even when Issued is still true.
        if (state.OriginalLayout) return "This database keeps its master password in an older format, so a recovery key cannot be issued for it.".T();
        if (state.Stale) return "The recovery key on record no longer opens this database. Issue a new recovery key.".T();
        // An issued key that has not been confirmed cannot be described further until the vault is
        // unlocked.
        if (state.Issued && !state.Confirmed) return "Unlock the vault to check the recovery key.".T();
        if (!state.Issued) return "No recovery key was issued for this database.".T();
        // When the issue time is absent, the text names no time. Otherwise the time is shown as
        // local time in the current culture's short "g" pattern.
        if (state.IssuedAt is not { } issuedAt) return "A recovery key was issued for this database.".T();
        return "Recovery key issued {0}".T(issuedAt.ToLocalTime().ToString("g",
            System.Globalization.CultureInfo.CurrentCulture));
    }

    /// <summary>
    /// Видає новий ключ відновлення після перевірки чинного мастер-пароля й повертає його.
    /// У лог — подія, не ключ.
    /// </summary>
    internal static string Issue(DatabaseService db, string currentPassword)
    {
        // The current password is checked inside IssueRecoveryKey, so nothing is logged when it
        // fails. Only the event and the user name reach the log, never the key.
        var key = VaultService.IssueRecoveryKey(db, currentPassword);
        AppLog.Write("vault", $"a new recovery key was issued by {AuthService.CurrentUser?.Username}");
        return key;
    }

    /// <summary>
    /// Вікно перевипуску ключа: приймає чинний мастер-пароль і передає новий ключ у issued.
    /// </summary>
    internal static DatabasePasswordDialog IssueWindow(DatabaseService db, Action<string> issued) => new(
        "Issue a new recovery key".T(),
        "Enter your current master password to issue a new recovery key. The previous recovery key stops working.".T(),
        "Continue".T(), false, false, false)
    {
        OffersRemember = false,
        Accept = (typed, _) =>
        {
            // The validation errors these two exceptions represent are returned as text for the
            // dialog to show, and the dialog stays open. Any other exception propagates out of
            // Accept.
            try
            {
                issued(Issue(db, typed));
                // Returning null means the password was accepted.
                return null;
            }
            catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
            {
                return ex.Message.T();
            }
        },
    };

    /// <summary>Записує в лог, що мастер-пароль поновлено ключем відновлення.</summary>
    internal static void LogRecovered() =>
        AppLog.Write("vault", $"the master password was set again with the recovery key by {AuthService.CurrentUser?.Username}");

    /// <summary>
    /// Показує посилання лише для Recover, а інакше — речення про те, хто може допомогти.
    /// </summary>
    internal static void Apply(FrameworkElement link, TextBlock askAdministrator, Offer offer)
    {
        link.Visibility = offer == Offer.Recover ? Visibility.Visible : Visibility.Collapsed;
        // A null sentence (for Recover or None) hides the text block, so an earlier sentence is
        // never left showing.
        if (SentenceFor(offer) is { } sentence)
        {
            askAdministrator.Text = sentence;
            askAdministrator.Visibility = Visibility.Visible;
        }
        else
            askAdministrator.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Поновлює мастер-пароль ключем відновлення й показує новий ключ.
    /// true — мастер-пароль змінено.
    /// </summary>
    internal static bool Run(Window owner, DatabaseService db)
    {
        // This repeats the permission rule, so calling Run directly cannot bypass the check that
        // hides the link.
        if (OfferFor(AuthService.CurrentUser, db.IsBraromexCloud) != Offer.Recover) return false;
        VaultService.RecoveryKeyStatus state;
        try { state = VaultService.RecoveryKeyState(db); }
        catch (Exception ex) { AppDialog.Show(owner, ex.Message.T(), "Recovery key".T(), MessageBoxButton.OK, MessageBoxImage.Warning); return false; }
        // Without an issued key, recovery is impossible. The older-format text takes precedence
        // because that layout can never have a key.
        if (!state.Issued)
        {
            AppDialog.Show(owner, (state.OriginalLayout
                ? "This database keeps its master password in an older format, so a recovery key cannot be issued for it."
                : "No recovery key was issued for this database.").T(),
                "Recovery key".T(), MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        var dialog = new RecoverWithKeyDialog(db) { Owner = owner };
        if (dialog.ShowDialog() != true) return false;
        // The lock is ended only after the dialog succeeds, before the new key is shown.
        VaultPersonLock.End(false);
        // Recovery replaces the key, so the new one must be shown now, before the success message.
        RecoveryKeyDialog.ShowFor(owner, dialog.NewRecoveryKey, db);
        AppDialog.Show(owner, "The master password was changed with the recovery key.".T(),
            "Security".T(), MessageBoxButton.OK, MessageBoxImage.Information);
        return true;
    }
}
