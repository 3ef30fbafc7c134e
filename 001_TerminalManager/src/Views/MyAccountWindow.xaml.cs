/*
 * Shows the signed-in user's name, role, groups, a checklist of rights and a per-folder summary of
 * permissions, all filled by Show from the AppUser it is given. Show runs from the constructor and
 * again after a successful password change. At that point the account is re-read from the database
 * and handed to AuthService.Login, so the session and the window hold the same copy. Each password
 * field is a PasswordBox paired with a plain TextBox, and the show toggles decide which of the
 * pair holds the typed text. Cloud members get a hint instead of the change-password button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Views;

/// <summary>
/// The per-user account page: what the signed-in user may do here. For a regular
/// username/password user it also changes the password.
///
/// Deliberately plain — a small page, not a marketing pitch. The permissions are
/// listed as what the user CAN and CANNOT do, which is the question they actually
/// ask ("can I see the passwords?", "can I add servers?").
/// </summary>
public partial class MyAccountWindow : Window
{
    private readonly DatabaseService _db;
    /// <summary>
    /// Not readonly, because a successful password save replaces it with the freshly read account.
    /// </summary>
    private AppUser _user;

    /// <summary>
    /// Glyph names stored in each RightRow; every right row carries one of these two.
    /// </summary>
    private const string Allowed = "check";
    private const string NotAllowed = "minus";

    /// <summary>
    /// One shared instance serves every BuildFolders call; it holds no state.
    /// </summary>
    private static readonly ScopePathComparer StringTupleComparer = new();

    public MyAccountWindow(DatabaseService db, AppUser user)
    {
        _db = db;
        _user = user;
        InitializeComponent();
        Icon = AppIcon.Default;
        // Must follow InitializeComponent, since Show writes to the named controls it creates.
        Show(user);
    }

    // ── The account details ─────────────────────────────────────────────────

    private void Show(AppUser user)
    {
        AccountNameText.Text = user.Username;

        // Administrator is tested first, so an admin who also has EffectiveCanEdit still gets the
        // administrator wording.
        if (user.IsAdmin)
        {
            AccountRoleText.Text = LocalizationService.T("Administrator")
                                   + " — "
                                   + LocalizationService.T("Full access to connections, credentials and settings.");
        }
        else if (user.EffectiveCanEdit)
        {
            // The editor role has two wordings, chosen by EffectiveCanReveal for both the title
            // and the description.
            AccountRoleText.Text = (user.EffectiveCanReveal
                                       ? LocalizationService.T("Editor + reveal")
                                       : LocalizationService.T("Editor"))
                                   + " — "
                                   + (user.EffectiveCanReveal
                                       ? LocalizationService.T("Can edit items and reveal permitted passwords.")
                                       : LocalizationService.T("Can edit permitted folders; password reveal is restricted."));
        }
        else
        {
            AccountRoleText.Text = LocalizationService.T("View only")
                                   + " — "
                                   + LocalizationService.T("Can open permitted connections; editing is restricted.");
        }

        AccountGroupsText.Text = user.GroupNamesLine;
        // A null or empty group line hides the text instead of leaving a blank line.
        AccountGroupsText.Visibility = string.IsNullOrEmpty(user.GroupNamesLine)
            ? Visibility.Collapsed : Visibility.Visible;

        bool CloudMember = user.IsCloudMember;
        // Cloud members cannot change their password from this window, so the button goes and the
        // hint takes its place.
        ChangePasswordBtn.Visibility     = CloudMember ? Visibility.Collapsed : Visibility.Visible;
        CloudPasswordHint.Visibility     = CloudMember ? Visibility.Visible : Visibility.Collapsed;

        RightsList.ItemsSource = BuildRights(user);
        var Folders = BuildFolders(user);
        FoldersList.ItemsSource = Folders;
        // Hidden for every administrator, because BuildFolders returns an empty list for them.
        FoldersHeader.Visibility = Folders.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private static List<RightRow> BuildRights(AppUser user)
    {
        // Local helper that turns a permission flag into the allowed or not-allowed glyph.
        RightRow Row(bool allowed, string text) =>
            new(allowed ? Allowed : NotAllowed, text);

        // The first row is allowed unconditionally; every other row follows one effective flag of
        // the user.
        return new List<RightRow>
        {
            new(Allowed, LocalizationService.T("Open the connections you may see")),
            Row(user.EffectiveCanEdit, LocalizationService.T("Add and change connections and credentials")),
            Row(user.EffectiveCanReveal, LocalizationService.T("Reveal saved passwords")),
            Row(user.EffectiveCanManageSnippets, LocalizationService.T("Manage shared command snippets")),
            Row(user.EffectiveAiEnabled, LocalizationService.T("Use the AI assistant")),
            Row(user.IsAdmin, LocalizationService.T("Manage users and database settings"))
        };
    }

    /// <summary>
    /// WHICH folders the user has which rights on. One line per folder, not per raw row, because a
    /// user can hold view + edit + reveal on the same folder through separate rows and a line
    /// for each of them would be noise.
    /// </summary>
    private static List<FolderRow> BuildFolders(AppUser user)
    {
        if (user.IsAdmin)
            return [];                                  // an administrator's reach is everything, said above

        // Rows granting nothing are dropped, then grouped by scope and normalized path, ignoring
        // case. For example, a view row on ("connections", "Prod") and an edit row on
        // ("Connections", "prod") become one line, and the key keeps the spelling of the first row
        // seen.
        return user.EffectivePermissions
            .Where(p => p.CanView || p.CanEdit || p.CanRevealPasswords)
            .GroupBy(p => (p.Scope, AppUser.NormalizePath(p.Path)), StringTupleComparer)
            .Select(g =>
            {
                // Only a scope exactly equal to "credentials" gets the credentials label; any
                // other scope is shown as connections.
                string Scope = g.Key.Item1 == "credentials"
                    ? LocalizationService.T("Credentials")
                    : LocalizationService.T("Connections");
                // "*" stands for every folder and gets its own label.
                string Path  = g.Key.Item2 == "*"      ? LocalizationService.T("All folders")
                             // An empty path would otherwise print nothing.
                             : g.Key.Item2.Length == 0 ? LocalizationService.T("General")
                             : g.Key.Item2;
                // View is listed for every group, even one whose rows only carry edit or reveal. A
                // group with view plus reveal reads "View / Reveal passwords".
                var Letters = new List<string> { LocalizationService.T("View") };
                if (g.Any(p => p.CanEdit))
                    Letters.Add(LocalizationService.T("Edit"));
                if (g.Any(p => p.CanRevealPasswords))
                    Letters.Add(LocalizationService.T("Reveal passwords"));

                return new FolderRow($"{Scope}: {Path}", string.Join(" / ", Letters));
            })
            .ToList();
    }

    /// <summary>
    /// ToString returns only Text, leaving the glyph out.
    /// </summary>
    private sealed record RightRow(string Glyph, string Text)
    {
        public override string ToString() => Text;
    }

    private sealed record FolderRow(string Path, string Rights)
    {
        public override string ToString() => Path + ": " + Rights;
    }

    /// <summary>
    /// Both parts compare case-insensitively. GetHashCode lowercases with the invariant culture so
    /// that pairs equal under Equals also hash alike. A null scope or path throws in GetHashCode.
    /// </summary>
    private sealed class ScopePathComparer : IEqualityComparer<(string, string)>
    {
        public bool Equals((string, string) a, (string, string) b) =>
            string.Equals(a.Item1, b.Item1, StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.Item2, b.Item2, StringComparison.OrdinalIgnoreCase);

        public int GetHashCode((string, string) value) =>
            HashCode.Combine(value.Item1.ToLowerInvariant(), value.Item2.ToLowerInvariant());
    }

    // ── Changing the password ───────────────────────────────────────────────

    private void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        // Opening the form hides the button and wipes anything left from an earlier attempt.
        PasswordForm.Visibility = Visibility.Visible;
        ChangePasswordBtn.Visibility = Visibility.Collapsed;
        ClearPasswordForm();
        CurrentPasswordBox.Focus();
    }

    private void CancelPassword_Click(object sender, RoutedEventArgs e)
    {
        PasswordForm.Visibility = Visibility.Collapsed;
        ChangePasswordBtn.Visibility = Visibility.Visible;
        ClearPasswordForm();
    }

    private void SavePassword_Click(object sender, RoutedEventArgs e)
    {
        // Compares whichever controls currently hold the text, masked or plain, before anything
        // reaches the service.
        if (TypedNew() != TypedRepeat())
        {
            ShowPasswordError(LocalizationService.T("The two passwords do not match."));
            return;
        }

        try
        {
            // Any failure, including a wrong current password, arrives as an exception and leaves
            // the form open.
            AuthService.ChangeOwnPassword(_db, _user, TypedCurrent(), TypedNew(), true);
        }
        catch (Exception ex)
        {
            // The exception message is used as a localization key, so service messages are shown
            // translated.
            ShowPasswordError(LocalizationService.T(ex.Message));
            return;
        }

        // Re-read the account, so the session's stored copy matches what is now in the database, and this
        // window shows the user they actually hold.
        _user = _db.GetUserByUsername(_user.Username) ?? _user;
        // If the re-read found no user, the old copy is kept and logged in again.
        AuthService.Login(_user);

        // Reuses the cancel handler to hide the form and clear every field before the account is
        // redrawn.
        CancelPassword_Click(sender, e);
        Show(_user);
        AppDialog.Show(LocalizationService.T("Your password has been changed."),
                       LocalizationService.T("Change password"),
                       MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Fields are cleared before the toggles are unchecked. An unchecked event runs Mask, which
    /// copies the already emptied text back into the PasswordBox.
    /// </summary>
    private void ClearPasswordForm()
    {
        CurrentPasswordBox.Clear();
        NewPasswordBox.Clear();
        RepeatPasswordBox.Clear();
        CurrentPasswordText.Clear();
        NewPasswordText.Clear();
        RepeatPasswordText.Clear();
        CurrentShowBtn.IsChecked = false;
        NewShowBtn.IsChecked = false;
        PasswordError.Visibility = Visibility.Collapsed;
    }

    // ── Plaintext toggles ───────────────────────────────────────────────────

    private string TypedCurrent() =>
        CurrentShowBtn.IsChecked == true ? CurrentPasswordText.Text : CurrentPasswordBox.Password;

    private string TypedNew() =>
        NewShowBtn.IsChecked == true ? NewPasswordText.Text : NewPasswordBox.Password;

    /// <summary>
    /// The repeat field follows NewShowBtn, because a single toggle reveals both the new and the
    /// repeat fields.
    /// </summary>
    private string TypedRepeat() =>
        NewShowBtn.IsChecked == true ? RepeatPasswordText.Text : RepeatPasswordBox.Password;

    /// <summary>
    /// Copies the hidden password into the plain box, swaps which one is visible and puts the caret
    /// at the end so typing continues naturally.
    /// </summary>
    private static void Reveal(PasswordBox box, TextBox text)
    {
        text.Text = box.Password;
        box.Visibility = Visibility.Collapsed;
        text.Visibility = Visibility.Visible;
        text.CaretIndex = text.Text.Length;
    }

    /// <summary>
    /// Copies the plain text back, so edits made while revealed survive masking.
    /// </summary>
    private static void Mask(PasswordBox box, TextBox text)
    {
        box.Password = text.Text;
        text.Visibility = Visibility.Collapsed;
        box.Visibility = Visibility.Visible;
    }

    private void CurrentShow_Checked(object sender, RoutedEventArgs e)
        => Reveal(CurrentPasswordBox, CurrentPasswordText);

    private void CurrentShow_Unchecked(object sender, RoutedEventArgs e)
        => Mask(CurrentPasswordBox, CurrentPasswordText);

    /// <summary>
    /// One toggle drives both the new and the repeat pair, keeping them in the same mode for
    /// TypedNew and TypedRepeat.
    /// </summary>
    private void NewShow_Checked(object sender, RoutedEventArgs e)
    {
        Reveal(NewPasswordBox, NewPasswordText);
        Reveal(RepeatPasswordBox, RepeatPasswordText);
    }

    private void NewShow_Unchecked(object sender, RoutedEventArgs e)
    {
        Mask(NewPasswordBox, NewPasswordText);
        Mask(RepeatPasswordBox, RepeatPasswordText);
    }

    private void ShowPasswordError(string message)
    {
        PasswordError.Text = message;
        PasswordError.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Closes without saving; an unsaved password form is discarded.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
