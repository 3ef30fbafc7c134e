/*
 * Holds one row of a remote file listing: read-only facts about an entry plus derived display
 * values for its glyph, icon and size columns. Static helpers turn SFTP permission flags or FTP
 * permission text into a nine-character rwx string. Byte counts are shown either as rounded-up
 * whole kilobytes or scaled to the largest fitting unit.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TerminalManager.Localization;
using TerminalManager.Services;
using TerminalManager.ViewModels;
using TerminalManager.Views;
using ManagedSha256 = System.Security.Cryptography.SHA256;

namespace TerminalManager.Controls
{
    public partial class SftpFilePanel : UserControl, IDisposable
    {
        public sealed partial class RemoteEntry : IFileListRow
        {
            public bool IsDirectory { get; }
            public bool IsSymbolicLink { get; }
            public bool IsParent { get; }
            public long Length { get; }
            public string Modified { get; }
            public DateTime ModifiedAt { get; }
            public string Permissions { get; }
            public string Owner { get; }
            string IFileListRow.TypeDisplay => "";
            public string Glyph => IsDirectory ? "folder" : "file";
            public Brush GlyphBrush => IsDirectory ? FolderBrush : FileBrush;
            public ImageSource? IconSource => Services.ShellFileIconService.Get(Name, IsDirectory);
            /// <summary>
            /// Directories leave the size column blank.
            /// </summary>
            public string SizeDisplay => IsDirectory ? "" : FormatCommanderSize(Length);

            static string BuildPermissions(Renci.SshNet.Sftp.ISftpFile f)
            {
                // Characters go in owner, group, others order, each as read, write, execute; any
                // exception while reading the flags gives an empty string.
                try { return string.Create(9, f, static (span, file) =>
                {
                    span[0] = file.OwnerCanRead ? 'r' : '-';
                    span[1] = file.OwnerCanWrite ? 'w' : '-';
                    span[2] = file.OwnerCanExecute ? 'x' : '-';
                    span[3] = file.GroupCanRead ? 'r' : '-';
                    span[4] = file.GroupCanWrite ? 'w' : '-';
                    span[5] = file.GroupCanExecute ? 'x' : '-';
                    span[6] = file.OthersCanRead ? 'r' : '-';
                    span[7] = file.OthersCanWrite ? 'w' : '-';
                    span[8] = file.OthersCanExecute ? 'x' : '-';
                }); } catch { return ""; }
            }

            /// <summary>
            /// FTP permissions with the optional directory/link marker removed for display.
            /// </summary>
            static string NormalizeFtpPermissions(string permissions)
            {
                if (string.IsNullOrWhiteSpace(permissions)) return "";
                permissions = permissions.Trim();
                // A ten-character listing such as "drwxr-xr-x" loses its leading type character to
                // become "rwxr-xr-x"; other lengths are kept as trimmed.
                return permissions.Length == 10 ? permissions[1..] : permissions;
            }

            static string FormatCommanderSize(long bytes)
            {
                // Partial kilobytes round up, so 1 byte gives 1 and 1025 bytes give 2; zero or
                // negative sizes give 0.
                long kilobytes = bytes <= 0 ? 0 : (long)Math.Ceiling(bytes / 1024.0);
                // Invariant grouping uses commas, which become spaces: 1234567 bytes gives 1206,
                // shown as "1 206 KB".
                return kilobytes.ToString("N0", CultureInfo.InvariantCulture).Replace(',', ' ') + " KB";
            }

            static string FormatSize(long bytes)
            {
                // Negative sizes display as blank.
                if (bytes < 0) return "";
                string[] units = { "B", "KB", "MB", "GB", "TB" };
                double value = bytes;
                int index = 0;
                // Dividing stops at TB, so larger values stay in TB; 1536 bytes ends as 1.5 KB.
                while (value >= 1024 && index < units.Length - 1)
                {
                    value /= 1024;
                    index++;
                }
                // Under 1024 the exact integer is printed without decimals.
                return index == 0
                    ? $"{bytes} B"
                    : $"{value.ToString("0.#", CultureInfo.InvariantCulture)} {units[index]}";
            }
        }
    }
}
