/*
 * Edits a copy of a SerialOptions through four combo boxes whose items carry tags equal to the
 * stored option strings. The constructor selects the item whose tag matches each current value. OK
 * writes the selected tags back into Result, with a fixed fallback when a tag is empty or
 * unparsable. Cancel returns false and leaves Result as the unedited copy.
 */
using System.Windows;
using System.Windows.Controls;
using TerminalManager.Localization;
using TerminalManager.Models;

namespace TerminalManager.Views;

/// <summary>The four framing values of a serial connection that are not part of the
/// connection entry itself (port, baud rate — those live where the user expects to find
/// the port and the rate). Defaults are the universal 8N1.</summary>
public partial class SerialSettingsDialog
{
    public SerialOptions Result { get; private set; }

    public SerialSettingsDialog(SerialOptions options)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        // Working on a clone means the caller's options object is never modified; the caller
        // decides whether to take Result.
        Result = options.Clone();
        Localize();
        // Data bits are matched as text, so a value of 7 selects the item tagged "7".
        SelectByTag(DataBitsBox, Result.DataBits.ToString());
        SelectByTag(ParityBox, Result.Parity);
        SelectByTag(StopBitsBox, Result.StopBits);
        SelectByTag(FlowBox, Result.FlowControl);
    }

    private void Localize()
    {
        Title = LocalizationService.T("Serial options");
        TitleText.Text = LocalizationService.T("Serial options");
        SubtitleText.Text = LocalizationService.T(
            "Framing for the serial line. Port and baud rate are set on the connection.");
        DataBitsLabel.Text = LocalizationService.T("Data bits");
        ParityLabel.Text = LocalizationService.T("Parity");
        StopBitsLabel.Text = LocalizationService.T("Stop bits");
        FlowLabel.Text = LocalizationService.T("Flow control");
        ParityNone.Content = LocalizationService.T("None");
        ParityOdd.Content = LocalizationService.T("Odd");
        ParityEven.Content = LocalizationService.T("Even");
        ParityMark.Content = LocalizationService.T("Mark");
        ParitySpace.Content = LocalizationService.T("Space");
        FlowNone.Content = LocalizationService.T("None");
        CancelBtn.Content = LocalizationService.T("Cancel");
        OkBtn.Content = LocalizationService.T("OK");
    }

    /// <summary>
    /// The first item whose tag text equals the value wins. If none matches and nothing is selected
    /// yet, the first item is chosen, so an unknown parity like "foo" shows item 0. An item already
    /// selected from the markup is kept.
    /// </summary>
    private static void SelectByTag(ComboBox box, string tag)
    {
        foreach (ComboBoxItem item in box.Items)
            if (item.Tag?.ToString() == tag)
            {
                box.SelectedItem = item;
                return;
            }
        if (box.SelectedItem == null) box.SelectedIndex = 0;
    }

    /// <summary>
    /// This yields an empty string when nothing is selected or the selected item has no tag, which
    /// Ok_Click treats as missing.
    /// </summary>
    private static string TagOf(ComboBox box) =>
        (box.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The fallbacks are 8 data bits, parity "none", stop bits "one" and flow "none". For
        // example, a tag "x" fails to parse, so 8 is stored.
        Result.DataBits = int.TryParse(TagOf(DataBitsBox), out var bits) ? bits : 8;
        Result.Parity = TagOf(ParityBox) is { Length: > 0 } parity ? parity : "none";
        Result.StopBits = TagOf(StopBitsBox) is { Length: > 0 } stop ? stop : "one";
        Result.FlowControl = TagOf(FlowBox) is { Length: > 0 } flow ? flow : "none";
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
