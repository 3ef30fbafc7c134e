/*
 * Puts text on the Windows clipboard with formats that ask clipboard monitors, clipboard history
 * and cloud clipboard to leave it out. It also exposes the clipboard sequence number so a caller
 * can later tell whether its entry is still the current one.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace TerminalManager.Services.PamWeb;

public sealed class PamClipboard : IPamClipboard
{
    internal static DataObject Build(string text)
    {
        var data = new DataObject();
        data.SetData(System.Windows.DataFormats.UnicodeText, text);
        data.SetData(
            "ExcludeClipboardContentFromMonitorProcessing",
            new MemoryStream(new byte[4]));
        data.SetData(
            "CanIncludeInClipboardHistory", new MemoryStream(new byte[4]));
        data.SetData(
            "CanUploadToCloudClipboard", new MemoryStream(new byte[4]));
        return data;
    }

    /// <summary>
    /// Passing false lets the entry leave the clipboard when the process exits.
    /// </summary>
    public void SetExcluded(string text) =>
        Clipboard.SetDataObject(Build(text), false);

    [DllImport("user32.dll", EntryPoint = "GetClipboardSequenceNumber")]
    private static extern uint GetClipboardSequenceNumber();

    public uint Sequence => GetClipboardSequenceNumber();

    public void Clear() => Clipboard.Clear();
}
