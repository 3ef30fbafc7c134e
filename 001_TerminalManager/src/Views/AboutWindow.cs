using System.Windows;
using System.Windows.Controls;
using TerminalManager.Localization;
using TerminalManager.Services;

namespace TerminalManager.Views;

/// <summary>The program's name, version and build, and where its settings and logs are kept.</summary>
public sealed class AboutWindow : Window
{
    public AboutWindow()
    {
        Title = LocalizationService.T("About");
        Icon = AppIcon.Default;
        Width = 420;
        // The width is fixed at 420 and only the height follows the content, so long settings and
        // log paths wrap instead of widening the window.
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Resource references rather than fixed brushes, so a theme change while the window is
        // open is picked up.
        SetResourceReference(BackgroundProperty, "Brush.Bg");
        SetResourceReference(ForegroundProperty, "Brush.TextPrimary");

        var panel = new StackPanel { Margin = new Thickness(20) };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        head.Children.Add(new Image { Source = AppIcon.Default, Width = 32, Height = 32, Margin = new Thickness(0, 0, 12, 0) });
        head.Children.Add(new TextBlock
        {
            Text = SupportReport.ProductDisplay(SupportReport.Product),
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        panel.Children.Add(head);
        panel.Children.Add(Line(LocalizationService.T("Version {0}", SupportReport.AppVersion())));
        panel.Children.Add(Line(LocalizationService.T("Build {0}", SupportReport.BuildId())));
        panel.Children.Add(Line(LocalizationService.T("Settings: {0}", ProfileFiles.Root), muted: true));
        panel.Children.Add(Line(LocalizationService.T("Logs: {0}", AppLog.Directory), muted: true));

        // The button is both IsDefault and IsCancel, so Enter and Esc both close the window.
        var ok = new Button { Content = LocalizationService.T("OK"), IsDefault = true, IsCancel = true, MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        // Without an application or without a "PrimaryBtn" style, the button keeps the default
        // style.
        if (Application.Current?.TryFindResource("PrimaryBtn") is Style primary) ok.Style = primary;
        ok.Click += (_, _) => Close();
        panel.Children.Add(ok);
        Content = panel;
    }

    private static TextBlock Line(string text, bool muted = false)
    {
        var line = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
        if (muted)
            line.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");
        return line;
    }
}
