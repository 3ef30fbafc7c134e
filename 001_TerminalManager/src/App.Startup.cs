using System.Windows;
using System.Windows.Threading;
using TerminalManager.Localization;
using TerminalManager.Services;
using TerminalManager.Views;

namespace TerminalManager;

public partial class App
{
    /// <summary>
    /// The start: logging, language and theme from the settings, the crash handlers, the
    /// first-run database setup when nothing is configured yet, then the main window (for a
    /// saved sign-in, which it completes itself) or the sign-in window.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) => LogCrash("dispatcher", args.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
                LogCrash("app domain", ex);
        };
        TaskScheduler.UnobservedTaskException += (_, args) => LogCrash("unobserved task", args.Exception);

        var settings = SettingsService.Load();
        AppLog.Configure(settings.LoggingEnabled, settings.LogDirectory);
        LocalizationService.Instance.SetLanguage(settings.LanguageCode, false);
        LocalizationService.TranslateContextMenusOnOpen();
        ThemeManager.Apply(settings.ThemeMode);

        // No window is open while the setup dialog runs, so closing it must not end the app.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        if (!SettingsService.IsConfigured)
        {
            var setup = new DatabaseSetupDialog();
            if (setup.ShowDialog() != true)
            {
                Shutdown();
                return;
            }
            settings = SettingsService.Load();
            AppLog.Configure(settings.LoggingEnabled, settings.LogDirectory);
        }

        // A PAM link from the command line goes to the instance already running, if any; else
        // this instance registers the link scheme, listens for later links and takes this one.
        var pamLink = PamLinkArgs.Find(e.Args);
        if (pamLink != null && PamLinkPipe.Send(pamLink))
        {
            Shutdown();
            return;
        }
        PamLinkScheme.EnsureRegistered(Environment.ProcessPath ?? "");
        PamLinkPipe.Listen(link => Dispatcher.InvokeAsync(() => PamLinkInbox.Post(link)));
        if (pamLink != null) PamLinkInbox.Post(pamLink);

        Window first = HasSavedSignIn(settings)
            ? new MainWindow(deferredAutoLogin: true)
            : new LoginWindow();
        MainWindow = first;
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        first.Show();
    }

    /// <summary>
    /// Whether the settings hold a sign-in the main window can complete without asking: a saved
    /// local user and password, a cloud token, or a gateway session not signed out.
    /// </summary>
    private static bool HasSavedSignIn(AppSettings s)
    {
        if (s.IsPamGatewayMode)
            return !s.PamGatewaySignedOut && s.GetPamGatewayToken() != null;
        if (s.IsBraromexCloudMode)
            return !string.IsNullOrWhiteSpace(s.GetBraromexCloudApiToken());
        return !string.IsNullOrWhiteSpace(s.SavedUsername) && !string.IsNullOrEmpty(s.SavedPassword);
    }
}
