/*
 * Nested helper types for the remote file panel: transfer jobs and the queue rows bound to them,
 * rows for remote listings, a rubber-band selection adorner, and exception and record types for
 * reporting failures. A Job bundles direction, paths and size with a QueueTransferItem for
 * display, an Id from a counter shared by all jobs, and its own cancellation source. A
 * QueueTransferItem goes through SetActive, then Update calls, then SetDone, SetFailed or
 * SetCancelled, raising change notifications for each bound value. RemoteEntry turns SFTP and FTP
 * listing items into one row shape.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using FluentFTP;
using Renci.SshNet.Sftp;
using TerminalManager.Localization;
using TerminalManager.Models;

namespace TerminalManager.Controls;

public partial class SftpFilePanel : UserControl, IDisposable
{
    /// <summary>
    /// Derives from IOException and keeps the inner exception, so handlers that catch IOException
    /// also receive it.
    /// </summary>
    private sealed class RemoteCopyStillRunningException : IOException
    {
        public RemoteCopyStillRunningException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// As a record it has value equality, so two snapshots compare field by field.
    /// </summary>
    private sealed record RemoteMetadata(long Size, DateTime ModifiedUtc, bool IsDirectory);

    /// <summary>
    /// Draws a translucent selection rectangle between the drag start and the latest pointer
    /// position; it is not hit-testable, so mouse events still reach the adorned element.
    /// </summary>
    private sealed class RubberBandAdorner : Adorner
    {
        private readonly Point _start;
        private Point _current;

        public RubberBandAdorner(UIElement adornedElement, Point start) : base(adornedElement)
        {
            // Both corners start at the press point, so the first render is a zero-size rectangle
            // until Update moves the corner.
            _start = _current = start;
            IsHitTestVisible = false;
        }

        public void Update(Point current)
        {
            _current = current;
            // Stores the new corner and requests another OnRender pass.
            InvalidateVisual();
        }

        /// <summary>
        /// Rect(Point, Point) normalizes the corners, so dragging up or to the left still gives a
        /// positive width and height.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
            => drawingContext.DrawRectangle(Fill, Stroke, new Rect(_start, _current));

        private static Brush CreateFill()
        {
            // Alpha 38 of 255 gives roughly 15% opacity in the stroke's color; freezing makes the
            // brush immutable so one instance is shared by every adorner.
            var brush = new SolidColorBrush(Color.FromArgb(38, 37, 120, 212));
            brush.Freeze();
            return brush;
        }

        private static Pen CreateStroke()
        {
            var brush = new SolidColorBrush(Color.FromRgb(37, 120, 212));
            brush.Freeze();
            var pen = new Pen(brush, 1d);
            pen.Freeze();
            return pen;
        }

        private static readonly Brush Fill = CreateFill();
        private static readonly Pen Stroke = CreateStroke();
    }

    internal sealed class MovedSourceLinkedException : IOException
    {
        public MovedSourceLinkedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Item shows the local path as the source for uploads and the remote path as the source for
    /// downloads, so the queue always reads source to destination.
    /// </summary>
    private sealed record Job(bool IsUpload, string LocalPath, string RemotePath, string Name, long Size, bool DeleteSource = false, int? MoveGroup = null)
    {
        public bool DirectoryReplacementConsented { get; init; }
        /// <summary>
        /// Interlocked.Increment hands each job a distinct id even when jobs are created on several
        /// threads.
        /// </summary>
        public long Id { get; } = Interlocked.Increment(ref _nextJobId);
        public QueueTransferItem Item { get; } = new QueueTransferItem(IsUpload, IsUpload ? LocalPath : RemotePath, IsUpload ? RemotePath : LocalPath, Size);
        /// <summary>
        /// A `with` copy of a record copies its backing fields, so a copy (for example one setting
        /// DirectoryReplacementConsented) keeps the same Id, Item and Cancellation.
        /// </summary>
        public CancellationTokenSource Cancellation { get; } = new CancellationTokenSource();
    }

    private sealed class QueueTransferItem : INotifyPropertyChanged
    {
        private double _progress;
        private bool _indeterminate;
        private string _progressText;

        public event PropertyChangedEventHandler? PropertyChanged;

        private void On(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));

        /// <summary>
        /// Picks a localized operation label and the glyph key "up" or "down" from the direction.
        /// </summary>
        public QueueTransferItem(bool isUpload, string source, string destination, long size)
            : this(isUpload ? LocalizationService.T("Upload") : LocalizationService.T("Download"), isUpload ? "up" : "down", source, destination, size)
        {
        }

        private string _transferred = "";
        private string _time = "";
        private string _speed = "";
        private string _detail = "";
        private readonly Stopwatch _elapsed = new Stopwatch();

        public QueueTransferItem(string operation, string glyph, string source, string destination, long size = 0L)
        {
            Operation = operation;
            OperationGlyph = glyph;
            Source = source;
            Destination = destination;
            Size = size;
            // Started holds the local time of creation as text, not the time the transfer actually
            // begins.
            Started = DateTime.Now.ToString("HH:mm:ss");
            _progressText = LocalizationService.T("Waiting...");
        }

        public string Operation { get; }
        public string OperationGlyph { get; }
        public string Source { get; }
        public string Destination { get; }
        public string Started { get; }
        public long Size { get; }
        public bool IsActive { get; private set; }
        public bool IsDone { get; private set; }
        public bool IsFailed { get; private set; }
        public bool IsCancelled { get; private set; }

        public double Progress { get => _progress; private set { _progress = value; On(nameof(Progress)); } }
        public bool Indeterminate { get => _indeterminate; private set { _indeterminate = value; On(nameof(Indeterminate)); } }
        public string Transferred { get => _transferred; private set { _transferred = value; On(nameof(Transferred)); } }
        public string Time { get => _time; private set { _time = value; On(nameof(Time)); } }
        public string Speed { get => _speed; private set { _speed = value; On(nameof(Speed)); } }
        public string ProgressText { get => _progressText; private set { _progressText = value; On(nameof(ProgressText)); } }
        public string Detail { get => _detail; private set { _detail = value; On(nameof(Detail)); } }

        private static Brush DarkText => ThemeResource.Brush("Brush.TextPrimary");
        private static Brush FailText => ThemeResource.Brush("Brush.Danger");
        private static Brush DoneText => ThemeResource.Brush("Brush.Success");

        /// <summary>
        /// Failed takes precedence over done; since this value is computed, each state method
        /// raises its change notification explicitly.
        /// </summary>
        public Brush ProgressTextBrush => IsFailed ? FailText : IsDone ? DoneText : DarkText;

        public void SetActive()
        {
            IsActive = true;
            _elapsed.Start();
            ProgressText = LocalizationService.T("Starting...");
        }

        /// <summary>
        /// When the total is unknown, Progress keeps its last value and the bar goes indeterminate;
        /// for a known 42.6 the text shows "43%", and a speed of 0 clears the speed column.
        /// </summary>
        public void Update(double pct, bool known, long transferred, long speed, TimeSpan? remaining)
        {
            Indeterminate = !known;
            if (known) Progress = pct;
            Transferred = FormatSize(transferred);
            Speed = speed > 0L ? FormatSize(speed) + "/s" : "";
            Time = remaining.HasValue ? FormatRemaining(remaining.Value) : "";
            ProgressText = known ? $"{pct:0}%" : LocalizationService.T("Transferring...");
        }

        public void SetDone()
        {
            _elapsed.Stop();
            IsActive = false;
            IsDone = true;
            Indeterminate = false;
            Progress = 100d;
            // With an unknown size of 0, the last reported transferred amount is kept rather than
            // overwritten.
            Transferred = Size > 0L ? FormatSize(Size) : Transferred;
            // After completion the Time column shows total elapsed time instead of time remaining.
            Time = FormatRemaining(_elapsed.Elapsed);
            Speed = "";
            ProgressText = LocalizationService.T("Completed");
            On(nameof(ProgressTextBrush));
        }

        public void SetFailed(string reason)
        {
            _elapsed.Stop();
            // The progress column gets a one-line version of the reason, while Detail keeps the
            // full multi-line text.
            var singleLine = reason.Replace('\r', ' ').Replace('\n', ' ').Trim();
            IsActive = false;
            IsFailed = true;
            Indeterminate = false;
            ProgressText = string.IsNullOrEmpty(singleLine) ? LocalizationService.T("Error") : LocalizationService.T("Error: {0}", singleLine);
            Detail = reason;
            Time = FormatRemaining(_elapsed.Elapsed);
            Speed = "";
            On(nameof(ProgressTextBrush));
        }

        public void SetCancelled()
        {
            _elapsed.Stop();
            IsActive = false;
            IsCancelled = true;
            Indeterminate = false;
            ProgressText = LocalizationService.T("Cancelled");
            Detail = ProgressText;
            Time = FormatRemaining(_elapsed.Elapsed);
            Speed = "";
            On(nameof(ProgressTextBrush));
        }

        public void SetQueuedForBackground()
        {
            // Reset stops and zeroes the stopwatch, so the next SetActive measures only the new
            // run.
            _elapsed.Reset();
            IsActive = false;
            IsDone = false;
            IsFailed = false;
            IsCancelled = false;
            Indeterminate = false;
            Progress = 0d;
            Transferred = "";
            Time = "";
            Speed = "";
            Detail = LocalizationService.T("Moved to background");
            ProgressText = LocalizationService.T("Waiting...");
            On(nameof(ProgressTextBrush));
        }

        /// <summary>
        /// Detail is set first because SetDone leaves Detail untouched.
        /// </summary>
        public void SetCompletedAction(string detail = "")
        {
            Detail = detail;
            SetDone();
        }

        /// <summary>
        /// Switches format at one hour: 75 seconds gives "1:15", 3725 seconds gives "1:02:05".
        /// </summary>
        private static string FormatRemaining(TimeSpan value)
            => value.TotalHours >= 1d ? value.ToString("h\\:mm\\:ss") : value.ToString("m\\:ss");
    }

    internal sealed record FileOperationFailure(string Operation, string Source, string Destination, string Error);

    public sealed partial class RemoteEntry : IFileListRow
    {
        /// <summary>
        /// Returning Name lets controls without a template display the entry's name.
        /// </summary>
        public override string ToString() => Name;

        /// <summary>
        /// Builds the ".." row: FullName holds the parent path to navigate to, and the text columns
        /// are empty.
        /// </summary>
        private RemoteEntry(string parentPath)
        {
            Name = "..";
            FullName = parentPath;
            IsDirectory = true;
            IsParent = true;
            Modified = "";
            Permissions = "";
            Owner = "";
        }

        public static RemoteEntry ForParent(string parentPath) => new RemoteEntry(parentPath);

        public RemoteEntry(ISftpFile f, IReadOnlyDictionary<int, string>? ownerNames = null)
        {
            Name = f.Name;
            FullName = f.FullName;
            IsDirectory = f.IsDirectory;
            IsSymbolicLink = f.IsSymbolicLink;
            Length = f.Length;
            // Any exception while reading the timestamp leaves Modified empty; a default timestamp
            // also yields empty text.
            try
            {
                ModifiedAt = f.LastWriteTime;
                Modified = f.LastWriteTime != default ? f.LastWriteTime.ToString("dd.MM.yyyy HH:mm:ss") : "";
            }
            catch
            {
                Modified = "";
            }
            Permissions = BuildPermissions(f);
            try
            {
                var userId = f.UserId;
                // Uses the resolved name when the map has the uid, otherwise the numeric uid in
                // invariant culture, e.g. "1000"; any exception gives an empty owner.
                Owner = ownerNames != null && ownerNames.TryGetValue(userId, out var ownerName)
                    ? ownerName
                    : userId.ToString(CultureInfo.InvariantCulture);
            }
            catch
            {
                Owner = "";
            }
        }

        /// <summary>
        /// Delegates to the general constructor, mapping a null raw owner to an empty string, then
        /// marks link entries as symbolic links.
        /// </summary>
        public RemoteEntry(FtpListItem f)
            : this(f.Name, f.FullName, f.Type == FtpObjectType.Directory, f.Size, f.Modified, NormalizeFtpPermissions(f.RawPermissions), f.RawOwner ?? "")
        {
            IsSymbolicLink = f.Type == FtpObjectType.Link;
        }

        public RemoteEntry(string name, string fullName, bool isDirectory, long length, DateTime modified, string permissions, string owner)
        {
            Name = name;
            FullName = fullName;
            IsDirectory = isDirectory;
            Length = length;
            // Converts a non-default timestamp to local time so ModifiedAt and the Modified text
            // agree; a default value stays default and the text is empty.
            ModifiedAt = modified != default ? modified.ToLocalTime() : default;
            Modified = modified != default ? ModifiedAt.ToString("dd.MM.yyyy HH:mm:ss") : "";
            Permissions = permissions;
            Owner = owner;
        }

        public string Name { get; }
        public string FullName { get; }
    }
}
