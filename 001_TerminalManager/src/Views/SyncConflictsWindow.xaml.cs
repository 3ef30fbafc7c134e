/*
 * Lists the outbox conflicts recorded for the database's offline identity and lets the user settle
 * each one. Rebuild reads the conflict snapshot, drops rows the optional visibility callback
 * rejects, and builds one card per conflict. Each card sets the op's own payload beside the values
 * from the local catalog, or from the cached ordering blobs for layout entries, with both reduced
 * to the same display keys so differing fields can be bolded. Both buttons call Resolve, which
 * hands the choice to the sync service and rebuilds. Once the window is loaded, a rebuild that
 * shows nothing closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Views
{
    /// <summary>
    /// Shows every sync op the server rejected (recorded as a conflict in the outbox) and lets
    /// the user decide each one: keep their local version, or accept the server's.
    /// Auto-closes when the last conflict is resolved.
    /// </summary>
    public partial class SyncConflictsWindow : Window
    {
        private readonly DatabaseService _db;
        /// <summary>
        /// Called with the entity prefix ("conn" or "cred") and a group name. When null, every
        /// conflict is shown.
        /// </summary>
        private readonly Func<string, string?, bool>? _visible;
        /// <summary>
        /// Called with the entity prefix, the catalog group and the payload group. When null, every
        /// conflict can be resolved.
        /// </summary>
        private readonly Func<string, string?, string?, bool>? _canResolve;

        public SyncConflictsWindow(DatabaseService db, Func<string, string?, bool>? visible = null, Func<string, string?, string?, bool>? canResolve = null)
        {
            _db = db;
            _visible = visible;
            _canResolve = canResolve;
            // Must run before the named XAML elements below are touched, since they are null until
            // then.
            InitializeComponent();
            Icon = AppIcon.Default;
            Title = LocalizationService.T("Sync conflicts");
            TitleText.Text = LocalizationService.T("Sync conflicts");
            SubtitleText.Text = LocalizationService.T("These items were changed both on this device and on the server. Pick which version to keep.");
            CloseBtn.Content = LocalizationService.T("Close");
            // IsLoaded is still false here, so an empty first build leaves the window open; the
            // caller can read HasVisibleConflicts to decide whether to show it.
            Rebuild();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>Set by Rebuild: whether at least one conflict is shown.</summary>
        public bool HasVisibleConflicts { get; private set; }

        private void Rebuild()
        {
            // Each rebuild clears the whole list and rebuilds it from a fresh snapshot, so
            // resolved conflicts drop out without any per-row bookkeeping.
            ConflictsList.Items.Clear();
            var cache = OfflineCacheStore.For(_db.OfflineIdentity);
            int shown = 0;
            foreach (var item in cache.SnapshotConflicts())
            {
                // Only conflicts about a connection and/or credential in a visible group (or
                // not about one at all).
                if (!ConflictVisible(item)) continue;
                ConflictsList.Items.Add(BuildRow(item));
                shown++;
            }
            HasVisibleConflicts = shown > 0;
            // Only closes after the window has loaded, so the auto-close applies to rebuilds
            // triggered by Resolve and not to the constructor's build.
            if (shown == 0 && IsLoaded) Close();
        }

        private bool ConflictVisible(SyncConflictItem item)
        {
            if (_visible == null) return true;
            // The text before the first dot is the entity, e.g. "conn.delete" gives "conn". A kind
            // with no dot is used whole.
            var entity = item.Op.Kind.Split('.')[0];
            // Any exception during the catalog lookups hides the row rather than showing it.
            try
            {
                switch (entity)
                {
                    case "conn":
                        var conn = _db.GetAll().FirstOrDefault(x => x.Id == item.Op.EntityId);
                        // A connection found in the catalog supplies its Group, even when that is
                        // null. The payload's group is used only when no catalog entry has this
                        // id.
                        return _visible("conn", conn != null ? conn.Group : PayloadGroup(item.Op));
                    case "cred":
                        var cred = _db.GetAllCredentials().FirstOrDefault(x => x.Id == item.Op.EntityId);
                        return _visible("cred", cred != null ? cred.Group : PayloadGroup(item.Op));
                    default:
                        // Entities other than connections and credentials, such as layout or
                        // snippet ops, are always visible.
                        return true;
                }
            }
            catch { return false; }
        }

        /// <summary>True when the current user may act on this conflict's underlying connection
        /// or credential. Orthogonal to visibility: a row can be visible yet not resolvable.</summary>
        private bool CanResolve(SyncConflictItem item)
        {
            if (_canResolve == null) return true;
            var entity = item.Op.Kind.Split('.')[0];
            try
            {
                string? catalogGroup;
                switch (entity)
                {
                    case "conn":
                        var conn = _db.GetAll().FirstOrDefault(x => x.Id == item.Op.EntityId);
                        // Unlike ConflictVisible, a catalog entry whose Group is null also falls
                        // back to the payload group here.
                        catalogGroup = conn?.Group ?? PayloadGroup(item.Op);
                        break;
                    case "cred":
                        var cred = _db.GetAllCredentials().FirstOrDefault(x => x.Id == item.Op.EntityId);
                        catalogGroup = cred?.Group ?? PayloadGroup(item.Op);
                        break;
                    default:
                        catalogGroup = null;
                        break;
                }
                // The payload group is passed separately from the catalog group, so the callback
                // sees both the group the item is in now and the group the local op carries.
                var payloadGroup = string.IsNullOrEmpty(item.Op.PayloadJson) ? null : PayloadGroup(item.Op);
                // The raw prefix is passed on. For entities other than conn and cred the catalog
                // group is null.
                return _canResolve(entity, catalogGroup, payloadGroup);
            }
            catch { return false; }
        }

        /// <summary>The "Group" field of the op's payload JSON.</summary>
        private static string? PayloadGroup(OutboxOp op)
        {
            try
            {
                // Tries "Group", then "group", then "group_name", and the first present key wins.
                // A payload that is not a JSON object, or a group value that is not a string,
                // throws and yields null.
                if (string.IsNullOrEmpty(op.PayloadJson)) return null;
                var obj = JsonNode.Parse(op.PayloadJson)?.AsObject();
                return (string?)(obj?["Group"] ?? obj?["group"] ?? obj?["group_name"]);
            }
            catch { return null; }
        }

        private UIElement BuildRow(SyncConflictItem item)
        {
            var entity = item.Op.Kind.Split('.')[0];
            // Ordinal suffix match, e.g. "cred.delete" marks a local delete.
            var localIsDelete = item.Op.Kind.EndsWith(".delete", StringComparison.Ordinal);
            // The local side always comes from the op's payload. A null payload gives an empty
            // dictionary.
            var local = SideFromPayload(entity, item.Op.PayloadJson);
            // Null when the server deleted the item, and also when the catalog has no matching
            // entry.
            var server = item.DeletedOnServer ? null : SideFromCatalog(entity, item.Op.EntityId);

            var card = new Border
            {
                BorderBrush = ThemeResource.Brush("Brush.Border"),
                BorderThickness = new Thickness(1),
                CornerRadius = ThemeResource.ControlRadius,
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 10)
            };
            var stack = new StackPanel();
            card.Child = stack;

            // Fallback chain: local name, then server name, then fixed labels for the two layout
            // entities, then the sequence number, e.g. "#42".
            var title = local.TryGetValue("name", out var n) ? n
                : server != null && server.TryGetValue("name", out var n2) ? n2
                : entity == "folderstate" ? LocalizationService.T("Folder layout (order and collapsed folders)")
                : entity == "itemorder" ? LocalizationService.T("Manual item order")
                : $"#{item.Seq}";
            stack.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeResource.Brush("Brush.Text"),
                Margin = new Thickness(0, 0, 0, 8)
            });

            // The server's own refusal, when the ack carried one.
            if (!string.IsNullOrWhiteSpace(item.RejectionReason))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = LocalizationService.T("This change was not applied: {0}", item.RejectionReason!),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = ThemeResource.Brush("Brush.DangerTonalFg"),
                    Margin = new Thickness(0, 0, 0, 8)
                });
            }

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            // A local delete has no fields to compare, so it gets a notice instead.
            var left = localIsDelete ? BuildNoticeCard(LocalizationService.T("This device"), LocalizationService.T("Deleted on this device"))
                                     : BuildCard(LocalizationService.T("This device"), local, server);
            Grid.SetColumn(left, 0);
            grid.Children.Add(left);

            // If the catalog lookup found nothing, `server ?? new()` yields an empty card. The
            // comparison side is null for a local delete, so nothing on the server card is bolded.
            var right = item.DeletedOnServer ? BuildNoticeCard(LocalizationService.T("Server"), LocalizationService.T("Deleted on the server"))
                        : BuildCard(LocalizationService.T("Server"), server ?? new(), localIsDelete ? null : local);
            Grid.SetColumn(right, 2);
            grid.Children.Add(right);
            stack.Children.Add(grid);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };
            // When the server deleted the item, "Restore my version" publishes the local one back.
            var resolveMineButton = new Button
            {
                Content = item.DeletedOnServer ? LocalizationService.T("Restore my version")
                          : localIsDelete ? LocalizationService.T("Delete it anyway") : LocalizationService.T("Keep my version"),
                MinWidth = 130,
                Margin = new Thickness(0, 0, 8, 0),
                Style = ThemeResource.Style("PrimaryBtn")
            };
            // Only the keep-mine button is gated by CanResolve; the keep-server button stays
            // enabled.
            resolveMineButton.IsEnabled = CanResolve(item);
            resolveMineButton.Click += (_, _) =>
            {
                // Asks only when a local delete would remove an item the server still has.
                // Answering anything but Yes returns without resolving.
                if (localIsDelete && !item.DeletedOnServer
                    && MessageBox.Show(this, LocalizationService.T("This will delete \"{0}\" on the server, discarding the newer version shown on the right. Continue?", title),
                        LocalizationService.T("Sync conflicts"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
                Resolve(item.Seq, keepMine: true);
            };
            var keepServerButton = new Button
            {
                Content = item.DeletedOnServer ? LocalizationService.T("Accept deletion")
                          : localIsDelete ? LocalizationService.T("Keep it (cancel my deletion)") : LocalizationService.T("Keep server version"),
                MinWidth = 130,
                Style = ThemeResource.Style("SecondaryBtn")
            };
            keepServerButton.Click += (_, _) => Resolve(item.Seq, keepMine: false);
            actions.Children.Add(resolveMineButton);
            actions.Children.Add(keepServerButton);
            stack.Children.Add(actions);

            return card;
        }

        private void Resolve(long seq, bool keepMine)
        {
            // The callback lets the sync service ask the database for the current stamp of an op.
            // With no sync service the call is skipped, but the list is still rebuilt.
            _db.Sync?.ResolveConflict(seq, keepMine, op => _db.CurrentStampForOp(op));
            Rebuild();
        }

        /// <summary>
        /// Renders one side's fields in dictionary insertion order. The other side is used only to
        /// find differences.
        /// </summary>
        private UIElement BuildCard(string title, Dictionary<string, string> side, Dictionary<string, string>? other)
        {
            var border = new Border
            {
                Background = ThemeResource.Brush("Brush.Surface"),
                BorderBrush = ThemeResource.Brush("Brush.Border"),
                BorderThickness = new Thickness(1),
                CornerRadius = ThemeResource.ControlRadius,
                Padding = new Thickness(10, 8, 10, 8)
            };
            var stack = new StackPanel();
            border.Child = stack;

            stack.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeResource.Brush("Brush.TextMuted"),
                Margin = new Thickness(0, 0, 0, 6)
            });

            foreach (var kv in side)
            {
                if (kv.Key == "name") continue; // header already shows it
                // A field differs when the other side lacks the key or holds a different string.
                // E.g. local port "22" against catalog port "2222" bolds the value on both cards,
                // since each compares against the other. Keys present only on the other side are
                // not listed here.
                var differs = other != null && (!other.TryGetValue(kv.Key, out var otherVal) || otherVal != kv.Value);
                var row = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 1, 0, 1) };
                row.Children.Add(new TextBlock
                {
                    Text = LocalizationService.T(FieldLabel(kv.Key)),
                    Foreground = ThemeResource.Brush("Brush.TextMuted"),
                    Margin = new Thickness(0, 0, 10, 0)
                });
                // Docked right and added after the label. Its text is right-aligned and cut off
                // with an ellipsis when it is too long.
                var value = new TextBlock
                {
                    Text = kv.Value,
                    TextAlignment = TextAlignment.Right,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = ThemeResource.Brush("Brush.Text")
                };
                if (differs) value.FontWeight = FontWeights.Bold; // visually distinguish the difference
                DockPanel.SetDock(value, Dock.Right);
                row.Children.Add(value);
                stack.Children.Add(row);
            }

            return border;
        }

        /// <summary>
        /// Same frame as BuildCard, but holding a single muted message in place of field rows.
        /// </summary>
        private UIElement BuildNoticeCard(string title, string text)
        {
            var border = new Border
            {
                Background = ThemeResource.Brush("Brush.Surface"),
                BorderBrush = ThemeResource.Brush("Brush.Border"),
                BorderThickness = new Thickness(1),
                CornerRadius = ThemeResource.ControlRadius,
                Padding = new Thickness(10, 8, 10, 8)
            };
            var stack = new StackPanel();
            border.Child = stack;
            stack.Children.Add(new TextBlock
            {
                Text = title, FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = ThemeResource.Brush("Brush.TextMuted"), Margin = new Thickness(0, 0, 0, 6)
            });
            stack.Children.Add(new TextBlock
            {
                Text = text, TextWrapping = TextWrapping.Wrap,
                Foreground = ThemeResource.Brush("Brush.TextMuted")
            });
            return border;
        }

        /// <summary>
        /// Maps display keys to English labels, which the caller then passes through
        /// LocalizationService.T. An unknown key is shown as-is.
        /// </summary>
        private static string FieldLabel(string key) => key switch
        {
            "type" => "Type",
            "host" => "Host",
            "port" => "Port",
            "username" => "Username",
            "group" => "Folder",
            "notes" => "Notes",
            "tags" => "Tags",
            "command" => "Command",
            "passwordSet" => "Password",
            "keySet" => "Private key",
            "connOrder" => "Connection folders in order",
            "credOrder" => "Credential folders in order",
            "connCollapsed" => "Collapsed connection folders",
            "credCollapsed" => "Collapsed credential folders",
            "connOrdered" => "Folders with manual connection order",
            "credOrdered" => "Folders with manual credential order",
            _ => key
        };

        /// <summary>
        /// Turns an op payload into the display keys BuildCard compares. A null payload, a
        /// non-object root or invalid JSON all give an empty dictionary.
        /// </summary>
        internal static Dictionary<string, string> SideFromPayload(string entity, string? payloadJson)
        {
            var side = new Dictionary<string, string>();
            if (payloadJson == null) return side;
            try
            {
                var node = JsonNode.Parse(payloadJson);

                void Add(string key, string prop)
                {
                    // For a string value ToString returns the text, and for a number its digits.
                    // Missing or empty values are left out, so they count as absent when the sides
                    // are compared.
                    var val = node?[prop]?.ToString();
                    if (!string.IsNullOrEmpty(val)) side[key] = val;
                }
                void CountNode(string key, string prop)
                {
                    // A folder-order array or pinned-set object: count its members. Anything
                    // else (missing or not a collection) adds nothing.
                    var count = node?[prop] is JsonArray a ? a.Count
                              : node?[prop] is JsonObject o ? o.Count
                              : 0;
                    // E.g. an array of three entries gives "3". A zero count is omitted, like a
                    // missing property.
                    if (count > 0) side[key] = count.ToString();
                }

                // The typed object is needed by the secret checks below. A valid JSON array or
                // scalar root stops here with an empty result.
                if (node is not JsonObject obj) return side;
                Add("name", "Name");
                switch (entity)
                {
                    case "conn":
                        Add("type", "Type");
                        Add("host", "Host");
                        Add("port", "Port");
                        Add("username", "Username");
                        Add("group", "Group");
                        Add("notes", "Notes");
                        Add("tags", "Tags");
                        // Secrets are never displayed; only a marker shows whether either the
                        // plain or the protected field is filled.
                        side["passwordSet"] = HasSecret(obj) ? "•••" : "—";
                        break;
                    case "cred":
                        Add("username", "Username");
                        Add("group", "Group");
                        // Key credentials report the key fields; every other credential reports
                        // the password fields.
                        if (IsKeyRecord(obj))
                            side["keySet"] = HasKey(obj) ? "•••" : "—";
                        else
                            side["passwordSet"] = HasSecret(obj) ? "•••" : "—";
                        break;
                    case "snippet":
                        Add("command", "Command");
                        Add("group", "Group");
                        break;
                    case "folderstate":
                        // Counts only, never the folder ids themselves.
                        CountNode("connOrder", "ConnOrder");
                        CountNode("credOrder", "CredOrder");
                        CountNode("connCollapsed", "ConnCollapsed");
                        CountNode("credCollapsed", "CredCollapsed");
                        break;
                    case "itemorder":
                        // Just the two sets' sizes.
                        CountNode("connOrdered", "Conn");
                        CountNode("credOrdered", "Cred");
                        break;
                }
            }
            catch { /* payload not valid JSON — show nothing */ }
            return side;
        }

        private static bool HasSecret(JsonObject node) =>
            !string.IsNullOrEmpty((string?)node["Password"]) || !string.IsNullOrEmpty((string?)node["ProtectedPassword"]);

        private static bool HasKey(JsonObject node) =>
            !string.IsNullOrEmpty((string?)node["PrivateKey"]) || !string.IsNullOrEmpty((string?)node["ProtectedPrivateKey"]);

        /// <summary>
        /// Kind may be stored as a number or as a string. A numeric 1 counts, and otherwise the
        /// string form must parse to SshKey. A string Kind fails the int check and falls through to
        /// the string check.
        /// </summary>
        private static bool IsKeyRecord(JsonObject node) =>
            node["Kind"] is JsonValue v && (
                (v.TryGetValue<int>(out var k) && k == 1) ||
                (v.TryGetValue<string>(out var s) && CredentialKinds.Parse(s) == CredentialKind.SshKey));

        /// <summary>
        /// Builds the right-hand card from the local catalog entry with this id, or from the cached
        /// ordering blobs for layout entities. It uses the same keys as SideFromPayload so
        /// BuildCard can compare the two sides.
        /// </summary>
        private Dictionary<string, string>? SideFromCatalog(string entity, int id)
        {
            try
            {
                switch (entity)
                {
                    case "folderstate":
                    {
                        // The server's current folder layout from the cached blob.
                        var (layout, _) = _db.CachedOrderingBlobs();
                        return SideFromPayload(entity, layout);
                    }
                    case "itemorder":
                    {
                        // The same for a manual item order.
                        var (_, manual) = _db.CachedOrderingBlobs();
                        return SideFromPayload(entity, manual);
                    }
                    case "conn":
                    {
                        var c = _db.GetAll().FirstOrDefault(x => x.Id == id);
                        // A missing entry gives null, which BuildRow turns into an empty server
                        // card.
                        if (c == null) return null;
                        var side = new Dictionary<string, string>
                        {
                            ["name"] = c.Name
                        };
                        if (!string.IsNullOrEmpty(c.Type)) side["type"] = c.Type;
                        if (!string.IsNullOrEmpty(c.Host)) side["host"] = c.Host;
                        // Port is always listed, even when zero, whereas the payload side lists it
                        // only when present and non-empty.
                        side["port"] = c.Port.ToString();
                        if (!string.IsNullOrEmpty(c.Username)) side["username"] = c.Username;
                        if (!string.IsNullOrEmpty(c.Group)) side["group"] = c.Group;
                        if (!string.IsNullOrEmpty(c.Notes)) side["notes"] = c.Notes;
                        if (!string.IsNullOrEmpty(c.Tags)) side["tags"] = c.Tags;
                        side["passwordSet"] = !string.IsNullOrEmpty(c.Password) || !string.IsNullOrEmpty(c.ProtectedPassword) ? "•••" : "—";
                        return side;
                    }
                    case "cred":
                    {
                        var cr = _db.GetAllCredentials().FirstOrDefault(x => x.Id == id);
                        if (cr == null) return null;
                        var side = new Dictionary<string, string>
                        {
                            ["name"] = cr.Name
                        };
                        if (!string.IsNullOrEmpty(cr.Username)) side["username"] = cr.Username;
                        if (!string.IsNullOrEmpty(cr.Group)) side["group"] = cr.Group;
                        if (cr.IsSshKey)
                            side["keySet"] = !string.IsNullOrEmpty(cr.PrivateKey) || !string.IsNullOrEmpty(cr.ProtectedPrivateKey) ? "•••" : "—";
                        else
                            side["passwordSet"] = !string.IsNullOrEmpty(cr.Password) || !string.IsNullOrEmpty(cr.ProtectedPassword) ? "•••" : "—";
                        return side;
                    }
                    case "snippet":
                    {
                        var sn = _db.GetAllSnippets().FirstOrDefault(x => x.Id == id);
                        if (sn == null) return null;
                        // Name and command are always set; the group only when it is non-empty.
                        var side = new Dictionary<string, string> { ["name"] = sn.Name, ["command"] = sn.Command };
                        if (!string.IsNullOrEmpty(sn.Group)) side["group"] = sn.Group;
                        return side;
                    }
                }
            }
            catch { }
            // Reached for unknown entities and after any exception from the lookups.
            return null;
        }
    }
}
