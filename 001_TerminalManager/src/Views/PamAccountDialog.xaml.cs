using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TerminalManager.Localization;
using TerminalManager.Services;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Views;

/// <summary>
/// The account choice when a server has more than one controlled account the
/// user may use. It picks one account and gets out of the way.
/// </summary>
public partial class PamAccountDialog : Window
{
    public PamAccountDialog(string serverName, IReadOnlyList<PamCatalogAccount> accounts)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        SubtitleText.Text =
            LocalizationService.T("{0} has more than one account you may use. Which one?", serverName);

        // The list holds PamCatalogAccount items; selection and Connect depend on that type.
        PamClosedWay.FillAccountList(AccountList, accounts);

        // The list has the keyboard once the dialog is shown.
        Loaded += (_, _) => AccountList.Focus();
    }

    public PamCatalogAccount? Chosen { get; private set; }

    private void AccountList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Connect stays disabled until an account is selected, which also makes the default Enter
        // key do nothing.
        ConnectButton.IsEnabled = AccountList.SelectedItem is PamCatalogAccount;
    }

    private void AccountList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (AccountList.SelectedItem is PamCatalogAccount)
            Connect_Click(sender, e);
    }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        // Re-check at the moment of choosing. Not just the Connect button: a double
        // click runs this without it and would hand back an account whose channel
        // is already closed.
        if (AccountList.SelectedItem is not PamCatalogAccount Account
            || PamCatalogMapper.ChannelClosed(Account))
        {
            return;
        }

        // Chosen is set before DialogResult, because setting DialogResult closes the dialog and
        // the caller then reads Chosen.
        Chosen = Account;
        DialogResult = true;
    }
}

/// <summary>
/// Sorts the errors of a gateway sign-in into the kinds of refusal the dialogs
/// on this client show: a wrong code, a blocked sign-in, or a plain failure.
/// </summary>
internal static class PamCodeRefusal
{
    /// <summary>Classifies a sign-in error by the gateway's error code.</summary>
    public static CodeRefusal Classify(Exception ex)
    {
        string Text;
        if (ex is PamApiException Api)
        {
            Text = Api.Message;

            string Code = Api.Code;
            // WrongCode lets the user try the code again. Blocked covers refusals that a new code
            // cannot fix. Any other code counts as Failed.
            var Kind = Code switch
            {
                "auth.code" => CodeRefusalKind.WrongCode,

                "auth.challenge" or "rate.limited"
                    or "auth.locked" or "gateway.locked" => CodeRefusalKind.Blocked,

                "auth.consent_required" or "auth.mfa_enrol"
                    or "auth.password_change" => CodeRefusalKind.Blocked,

                _ => CodeRefusalKind.Failed,
            };

            // The console is offered only for the codes a person has to settle there,
            // and only when the gateway says so.
            return new CodeRefusal(
                Kind,
                Text,
                Code is "auth.consent_required" or "auth.mfa_enrol" or "auth.password_change"
                && Api.OffersConsole);
        }

        // A certificate problem describes itself.
        if (ex is PamCertificateException Certificate)
            return new CodeRefusal(CodeRefusalKind.Blocked, Certificate.Describe(), false);

        // A failure that is neither a gateway error nor a certificate problem gets a generic
        // message that carries the exception text.
        return new CodeRefusal(
            CodeRefusalKind.Failed,
            LocalizationService.T("Sign-in to the gateway failed: {0}", ex.Message),
            false);
    }

    /// <summary>
    /// A classifier for a sign-in renewal: a failure that arrives after the
    /// sign-in is over counts as blocked rather than as a failure to retry.
    /// </summary>
    public static Func<Exception, CodeRefusal> For(PamSignIn signIn)
    {
        ArgumentNullException.ThrowIfNull(signIn);

        return ex =>
        {
            CodeRefusal Refusal = Classify(ex);
            // Only Failed is raised to Blocked; WrongCode stays WrongCode even after the sign-in
            // is over.
            if (Refusal.Kind == CodeRefusalKind.Failed && signIn.IsOver)
                Refusal = Refusal with { Kind = CodeRefusalKind.Blocked };
            return Refusal;
        };
    }
}
