/*
 * A modal message window that takes MessageBox-style arguments. The constructor sets the caption,
 * message and icon, builds the buttons, then applies the default button; it goes in that order
 * because ApplyDefault scans the buttons already built. Each button stores its MessageBoxResult in
 * Tag. Clicking, closing and Relabel all find buttons by that tag. Result holds the outcome that
 * callers read once ShowDialog returns.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TerminalManager.Controls;
using TerminalManager.Localization;

namespace TerminalManager.Views;

/// <summary>Кастомний messagebox — drop-in replacement для System.Windows.MessageBox.Show.</summary>
public partial class MessageDialog : Window
{
    public MessageBoxResult Result { get; private set; }

    public MessageDialog(string message, string caption,
                         MessageBoxButton buttons, MessageBoxImage image)
        : this(message, caption, buttons, image, MessageBoxResult.None)
    {
    }

    public MessageDialog(string message, string caption,
                         MessageBoxButton buttons, MessageBoxImage image,
                         MessageBoxResult defaultResult)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        Services.MonitorWorkAreas.CapHeightToMonitor(this);
        // An empty or null caption becomes the localized "Message" in both the title bar and the
        // header.
        var cap = string.IsNullOrEmpty(caption) ? "Message".T() : caption;
        Title = cap;
        CaptionText.Text = cap;
        MessageText.Text = message;

        ApplyIcon(image);

        BuildButtons(buttons);
        ApplyDefault(defaultResult);

        // Закриття без кнопки (Esc, хрестик) дає результат кнопки-Cancel.
        Closing += (_, _) =>
        {
            // A button click sets Result before closing, so only a close without a button press
            // continues past here.
            if (Result != MessageBoxResult.None) return;
            // Example: closing a YesNo dialog with Esc gives No, and closing an OK-only dialog
            // gives OK, because OK is also its Cancel button.
            foreach (var child in ButtonsPanel.Children)
                if (child is Button b && b.IsCancel && b.Tag is MessageBoxResult r)
                { Result = r; return; }
        };
    }

    /// <summary>
    /// Робить кнопку з вказаним результатом кнопкою за замовчуванням і дає їй фокус.
    /// </summary>
    private void ApplyDefault(MessageBoxResult defaultResult)
    {
        if (defaultResult == MessageBoxResult.None) return;
        Button? chosen = null;
        foreach (var child in ButtonsPanel.Children)
            if (child is Button b && b.Tag is MessageBoxResult r)
            {
                // Overrides the default chosen in BuildButtons. If defaultResult matches no
                // button, for example Cancel on a YesNo dialog, every button loses IsDefault and
                // Enter presses none of them.
                b.IsDefault = r == defaultResult;
                if (r == defaultResult) chosen = b;
            }
        // Focus is deferred to Loaded because the buttons cannot take focus before the window is
        // shown.
        if (chosen != null)
            Loaded += (_, _) => chosen.Focus();
    }

    private void ApplyIcon(MessageBoxImage image)
    {
        switch (image)
        {
            // Error and Warning use the same glyph and differ only in colour; Question and
            // Information share colours and differ in glyph.
            case MessageBoxImage.Error:
                SetGlyph("Icon.warning");
                SetChip(bgKey: "Brush.DangerTonalBg", fgKey: "Brush.DangerTonalFg");
                break;
            case MessageBoxImage.Warning:
                SetGlyph("Icon.warning");
                SetChip(bgKey: "Brush.WarningTonalBg", fgKey: "Brush.WarningTonalFg");
                break;
            case MessageBoxImage.Question:
                SetGlyph("Icon.help");
                SetChip(bgKey: "Brush.PrimaryTint", fgKey: "Brush.Primary");
                break;
            case MessageBoxImage.None:
                IconChip.Visibility = Visibility.Collapsed;
                break;
            // Also catches Asterisk, which has the same value as Information, and any other value
            // not listed above.
            default: // Information
                SetGlyph("Icon.info");
                SetChip(bgKey: "Brush.PrimaryTint", fgKey: "Brush.Primary");
                break;
        }
    }

    private void SetGlyph(string iconKey)
    {
        // A resource reference, unlike a one-time lookup, keeps following the key if the resource
        // dictionaries change.
        IconGlyph.SetResourceReference(TerminalManager.Controls.Icon.DataProperty, iconKey);
    }

    private void SetChip(string bgKey, string fgKey)
    {
        IconChip.SetResourceReference(Border.BackgroundProperty, bgKey);
        IconGlyph.SetResourceReference(TerminalManager.Controls.Icon.ForegroundProperty, fgKey);
    }

    private void BuildButtons(MessageBoxButton buttons)
    {
        switch (buttons)
        {
            case MessageBoxButton.OK:
                // The single OK button is both default and cancel, so Enter and Esc both give OK.
                Add("OK".T(), MessageBoxResult.OK, primary: true, isDefault: true, isCancel: true);
                break;
            case MessageBoxButton.OKCancel:
                // Buttons are added in panel order, with the Cancel-role button first and the
                // primary button last.
                Add("Cancel".T(), MessageBoxResult.Cancel, primary: false, isCancel: true);
                Add("OK".T(), MessageBoxResult.OK, primary: true, isDefault: true);
                break;
            case MessageBoxButton.YesNo:
                Add("No".T(), MessageBoxResult.No, primary: false, isCancel: true);
                Add("Yes".T(), MessageBoxResult.Yes, primary: true, isDefault: true);
                break;
            case MessageBoxButton.YesNoCancel:
                Add("Cancel".T(), MessageBoxResult.Cancel, primary: false, isCancel: true);
                Add("No".T(), MessageBoxResult.No, primary: false);
                Add("Yes".T(), MessageBoxResult.Yes, primary: true, isDefault: true);
                break;
        }
    }

    /// <summary>Змінює підпис кнопки з вказаним результатом.</summary>
    internal void Relabel(MessageBoxResult result, string text)
    {
        foreach (var child in ButtonsPanel.Children)
            if (child is Button b && b.Tag is MessageBoxResult r && r == result)
                b.Content = text;
    }

    private void Add(string text, MessageBoxResult result, bool primary,
                     bool isDefault = false, bool isCancel = false)
    {
        // FindResource throws when the style key is missing from the application resources.
        var btn = new Button
        {
            Content = text,
            Style = (Style)System.Windows.Application.Current.FindResource(
                primary ? "PrimaryBtn" : "SecondaryBtn"),
            Padding = new Thickness(18, 7, 18, 7),
            Margin = new Thickness(8, 0, 0, 0),
            MinWidth = 84,
            IsDefault = isDefault,
            IsCancel = isCancel,
            Tag = result,
        };
        btn.Click += (_, _) =>
        {
            // Set before DialogResult, so the Closing handler sees a result and keeps it.
            Result = result;
            // ShowDialog returns true for every button, including No and Cancel, so callers must
            // read Result to tell them apart.
            DialogResult = true;
            Close();
        };
        ButtonsPanel.Children.Add(btn);
    }
}
