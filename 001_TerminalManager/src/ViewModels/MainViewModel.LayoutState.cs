/*
 * Loads this view model's data and layout, and keeps that layout and the current user's rights in
 * step with the database. Settings are read first; then a background task opens the database and
 * reads clients, credentials, folder credentials and folder colors, and the results fill the
 * observable collections the view binds to. Folder order and collapsed folders (kept in _settings)
 * and per-folder item order (kept in two dictionaries) come from JSON stored in the database, and
 * are written back either at once or through a coalescing writer. Rights are re-read on demand,
 * and any change to their six-flag signature bumps CurrentUserRightsVersion and re-announces the
 * password-related properties. Every load path reads folder state before item order and before
 * rebuilding groups, so each rebuild sees the stored layout.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Filled by the out parameter of SettingsService.Load and handed back to
        /// SettingsService.Save, so settings are written to the same profile they were read from.
        /// </summary>
        private string _settingsProfile = "";
        /// <summary>
        /// Folder path to credential id, read with GetFolderCredentials; ConnectionPickerSource
        /// also uses its keys as a source of folder paths.
        /// </summary>
        private Dictionary<string, int> _folderCredentials = new();
        /// <summary>
        /// Connection-tree folder colors, keyed without regard to case; InitializeAsync replaces
        /// this with the result of ViewableFolderColors.
        /// </summary>
        private Dictionary<string, string> _folderColors = new(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> _credFolderColors = new(StringComparer.OrdinalIgnoreCase);

        public bool ShowConnectionMarks { get; private set; } = true;

        /// <summary>
        /// Holds every credential the database returned, keyed by Id, including those
        /// CanViewCredential keeps out of Credentials; ToDictionary throws if two credentials share
        /// an Id.
        /// </summary>
        private Dictionary<int, Credential> _credentialsById = new();
        /// <summary>
        /// Starts true and is cleared at the end of InitializeAsync, after all collections are
        /// filled.
        /// </summary>
        private bool _isLoading = true;

        public ObservableCollection<Client> Clients { get; } = new();
        public ObservableCollection<ClientGroup> GroupedClients { get; } = new();
        public ObservableCollection<Credential> Credentials { get; } = new();
        public ObservableCollection<CredentialGroup> GroupedCredentials { get; } = new();

        public string SelectedEffectiveUsername { get; private set; } = "";
        public string SelectedEffectivePassword { get; private set; } = "";

        private string _searchQuery = "";
        private string _clientFilter = "all";

        // 폴더별 항목 순서(이동형 뷰) — persist.item_order. {"conn": {"folder": [clientIds]}, "cred": {...}}.
        // 목록에 없는 항목은 뒤로 밀림.
        private Dictionary<string, List<int>> _connItemOrder = new(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, List<int>> _credItemOrder = new(StringComparer.OrdinalIgnoreCase);

        private Dictionary<int, SessionDot> _openDots = new();

        private IReadOnlyDictionary<string, string> _tagColors = new Dictionary<string, string>();

        private readonly HashSet<int> _favoriteWrites = new();
        private readonly Dictionary<int, int> _duplicateOf = new();
        private Task _lastRecord = Task.CompletedTask;

        /// <summary>
        /// Reads settings and wires up the folder-state writer, but opens no database; _db is set
        /// later by InitializeAsync or ReloadDatabase.
        /// </summary>
        public MainViewModel(AppUser? currentUser = null)
        {
            _currentUser = currentUser;
            _settings = SettingsService.Load(out _settingsProfile);
            // A null TagColors becomes an empty dictionary so later lookups never meet null.
            _tagColors = _settings.TagColors ?? new Dictionary<string, string>();
            ShowConnectionMarks = _settings.ShowConnectionMarks;
            // Each queued item carries its own DatabaseService, so a save posted before
            // ReloadDatabase still goes to the database it was taken from; a failed write is
            // logged and reported as a refused folder save.
            _folderStateWriter = new CoalescingWriter<(DatabaseService Db, string Json)>(
                item => item.Db.SetFolderState(item.Json),
                ex =>
                {
                    AppLog.Write("state", $"save folder state failed: {ex.Message}");
                    LayoutSaveNotice.Refused(LayoutSaveNotice.Kind.Folders, ex);
                },
                item => item.Db);
        }

        /// <summary>
        /// Only swaps the user reference; it neither re-reads grants nor bumps
        /// CurrentUserRightsVersion.
        /// </summary>
        public void SetCurrentUser(AppUser? user)
        {
            _currentUser = user;
        }

        /// <summary>내가 실제로 가진 권한 세트가 달라졌을 때 한 번 올라간다. 화면은
        /// 이 값으로 "목록 다시 그리기"를 스스로 결정하므로, 목록 재조회와 분리되어 있어야 한다.</summary>
        public int CurrentUserRightsVersion { get; private set; }

        /// <summary>
        /// C# tuple equality compares these six flags one by one, so NoteRightsChanged sees a
        /// change in any single flag.
        /// </summary>
        internal static (bool Admin, bool CanEdit, bool CanReveal, bool CanSnippets, bool Ai, bool CloudOwner)
            RightsSignature(AppUser u) =>
            (u.IsAdmin, u.EffectiveCanEdit, u.EffectiveCanReveal, u.EffectiveCanManageSnippets,
             u.AiEnabled, u.IsCloudOwner);

        /// <summary>
        /// Called before a secret is shown; with no database, a cloud or gateway backend, or no
        /// user it returns at once, and otherwise a failed refresh throws so no password is
        /// revealed on rights that could not be checked.
        /// </summary>
        public void RefreshGrantsBeforeSecret()
        {
            if (_db == null || _db.IsBraromexCloud || _db.IsPamGateway || _currentUser == null)
                return;
            if (!RefreshCurrentUserGrants())
                throw new InvalidOperationException(LocalizationService.T(
                    "Your permissions could not be checked just now, so the password was not revealed. Try again."));
        }

        /// <summary>
        /// Returns true when there is nothing to refresh or the refresh worked, and false only when
        /// the lookup or cloud call threw.
        /// </summary>
        private bool RefreshCurrentUserGrants()
        {
            if (_db == null || _currentUser == null)
            {
                return true;
            }
            if (_db.IsPamGateway)
            {
                return true;
            }

            if (_db.IsBraromexCloud)
            {
                try
                {
                    var cloudBefore = RightsSignature(_currentUser);
                    // Cloud rights are applied onto _currentUser by the database service itself
                    // instead of being copied from a user row.
                    _db.ApplyCloudAccessTo(_currentUser);
                    NoteRightsChanged(cloudBefore);
                }
                catch { return false; }
                return true;
            }

            var before = RightsSignature(_currentUser);
            try
            {
                // Looks the user up by name each time; an exception falls through to the catch
                // below and yields false.
                var refreshed = _db.GetUserByUsername(_currentUser.Username);
                if (refreshed == null)
                {
                    if (_db.IsBraromexCloud)
                    {
                        return true;
                    }
                    // The user no longer exists in the database, so every grant is switched off
                    // and each list is replaced by an empty one; the session stays, but it holds
                    // no rights.
                    _currentUser.IsAdmin = false;
                    _currentUser.CanEdit = false;
                    _currentUser.CanRevealPasswords = false;
                    _currentUser.CanManageSnippets = false;
                    _currentUser.AllowedGroups = new();
                    _currentUser.Permissions = new();
                    _currentUser.GroupIds = new();
                    _currentUser.GroupPermissions = new();
                    _currentUser.GroupCanManageSnippets = false;
                    _currentUser.AiEnabled = false;
                    NoteRightsChanged(before);
                    return true;
                }
                // Fields are copied onto the existing object rather than swapping it, so any code
                // holding the same _currentUser instance sees the new rights.
                _currentUser.IsAdmin = refreshed.IsAdmin;
                _currentUser.AllowedGroups = refreshed.AllowedGroups;
                _currentUser.Permissions = refreshed.Permissions;
                _currentUser.CanEdit = refreshed.CanEdit;
                _currentUser.CanRevealPasswords = refreshed.CanRevealPasswords;
                _currentUser.CanManageSnippets = refreshed.CanManageSnippets;
                _currentUser.GroupIds = refreshed.GroupIds;
                _currentUser.GroupPermissions = refreshed.GroupPermissions;
                _currentUser.GroupCanManageSnippets = refreshed.GroupCanManageSnippets;
                _currentUser.AiEnabled = refreshed.AiEnabled;
                NoteRightsChanged(before);
                return true;
            }
            catch
            {
                // 조회 실패 시 DB 함수가 최종 관문
                return false;
            }
        }

        /// <summary>조회가 방금 실제로 달라뜨린 권한 세트가 있으면 화면에 알린다.</summary>
        private void NoteRightsChanged((bool Admin, bool CanEdit, bool CanReveal, bool CanSnippets,
            bool Ai, bool CloudOwner) before)
        {
            // No change in the signature means no version bump and no notices; for example, a
            // CanReveal that goes from true to false makes the tuples differ.
            if (before == RightsSignature(_currentUser!))
                return;
            CurrentUserRightsVersion++;
            OnPropertyChanged(nameof(CurrentUserRightsVersion));
            // Re-announces the computed password properties, so a reveal or copy that has just
            // lost its permission is read again at once.
            NotifySelectedSecretRights();
        }

        /// <summary>선택된 항목의 열람 권한을 읽는 계산 프로퍼티들에 다시 읽으라는 변경 통보를 낸다.</summary>
        private void NotifySelectedSecretRights()
        {
            OnPropertyChanged(nameof(SelectedCanCopyPassword));
            OnPropertyChanged(nameof(RevealSelectedPassword));
            OnPropertyChanged(nameof(SelectedPasswordDisplay));
            OnPropertyChanged(nameof(SelectedCredentialCanCopyPassword));
            OnPropertyChanged(nameof(RevealSelectedCredentialPassword));
            OnPropertyChanged(nameof(SelectedCredentialPasswordDisplay));
        }

        /// <summary>
        /// Settings are read again here, because the database service is built from them.
        /// </summary>
        public async Task InitializeAsync(DatabaseService? prebuiltDb = null)
        {
            _settings = SettingsService.Load(out _settingsProfile);

            var settings = _settings;
            // The database is opened and queried off the caller's thread; if a folder-color query
            // fails, it leaves an empty dictionary instead of stopping the load.
            var (db, folderCreds, clients, allCreds, connDjColors, credDjColors) = await Task.Run(() =>
            {
                var d = prebuiltDb ?? new DatabaseService(settings);
                var creds = d.GetFolderCredentials();
                var cls = d.GetAll();
                var credsList = d.GetAllCredentials();
                var connDj = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var credDj = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try { connDj = d.GetFolderColors(FolderTreeKind.Connections); } catch { }
                try { credDj = d.GetFolderColors(FolderTreeKind.Credentials); } catch { }
                return (d, creds, cls, credsList, connDj, credDj);
            });

            _db = db;
            if (_db.IsBraromexCloud)
            {
                // Cloud rights are applied before any filtering below, so CanViewCredential works
                // on fresh grants; the result is not checked.
                RefreshCurrentUserGrants();
            }

            // DB 폴더 상태를 메모리에 로드 후 화면 적용
            LoadFolderStateFromDb();
            // Item order is loaded before RebuildGroups and RebuildCredentialGroups so the first
            // drawing already uses the saved order.
            LoadItemOrderFromDb();

            _folderCredentials = folderCreds;
            _folderColors = ViewableFolderColors(db, FolderTreeKind.Connections, connDjColors);
            _credFolderColors = ViewableFolderColors(db, FolderTreeKind.Credentials, credDjColors);
            _credentialsById = allCreds.ToDictionary(c => c.Id);

            Clients.Clear();
            foreach (var c in clients) Clients.Add(c);
            // Groups is announced before RebuildGroups runs, after Clients has been refilled.
            OnPropertyChanged(nameof(Groups));
            RebuildGroups();

            Credentials.Clear();
            // Only credentials the user may view go into the bound list; hidden ones stay
            // reachable through _credentialsById.
            foreach (var c in allCreds.Where(CanViewCredential)) Credentials.Add(c);
            RebuildCredentialGroups();

            OnPropertyChanged(nameof(OpenableCredentialCount));
            OnPropertyChanged(nameof(CredentialGroups));

            // Loaded is raised only after IsLoading turns false and all collections are filled.
            IsLoading = false;
            Loaded?.Invoke();
        }

        public event Action? Loaded;
        public event Action? DatabaseReplaced;

        /// <summary>
        /// Re-reads settings, then overwrites their folder state from the database, so what the
        /// database holds wins over the file.
        /// </summary>
        public void RefreshSettingsFromDisk()
        {
            _settings = SettingsService.Load(out _settingsProfile);
            LoadFolderStateFromDb();
            LoadItemOrderFromDb();
        }

        // ── 폴더 순서/접힘 상태: 설정 파일 대신 DB(persist 테이블)에 저장 → 사용자 전부 공유 ──

        private void LoadFolderStateFromDb()
        {
            // With no database open, nothing is loaded and _settings keeps its current folder
            // state.
            if (_db == null) return;
            try
            {
                var json = _db.GetFolderState();
                // Empty database state: folder state is taken once from the old settings file, and
                // after a successful save the database is no longer empty, so this path is not
                // taken again.
                if (string.IsNullOrWhiteSpace(json))
                {
                    // DB가 비어 있을 때 마이그레이션
                    var legacy = SettingsService.ReadLegacyFolderState();
                    if (legacy != null)
                    {
                        var (conn, cred, connCol, credCol) = legacy.Value;
                        _settings.ClientGroupOrder = conn;
                        _settings.CredentialGroupOrder = cred;
                        _settings.CollapsedGroups = new HashSet<string>(connCol);
                        _settings.CollapsedCredentialGroups = new HashSet<string>(credCol);
                        // Writes to the database at once rather than queuing, then saves the
                        // settings file with the migrated values.
                        SaveFolderState();
                        PersistSettingsFile();
                    }
                    else
                    {
                        // Neither database nor file has folder state, so all four collections
                        // start empty.
                        _settings.ClientGroupOrder = new();
                        _settings.CredentialGroupOrder = new();
                        _settings.CollapsedGroups = new();
                        _settings.CollapsedCredentialGroups = new();
                    }
                    return;
                }

                // Missing JSON fields, or a null result, fall back to empty lists.
                var dto = System.Text.Json.JsonSerializer.Deserialize<FolderStateDto>(json);
                _settings.ClientGroupOrder = dto?.ConnOrder ?? new();
                _settings.CredentialGroupOrder = dto?.CredOrder ?? new();
                _settings.CollapsedGroups = new HashSet<string>(dto?.ConnCollapsed ?? new());
                _settings.CollapsedCredentialGroups = new HashSet<string>(dto?.CredCollapsed ?? new());
            }
            catch (Exception ex)
            {
                // On a read or parse failure the error is only logged, and _settings keeps
                // whatever folder state it had.
                AppLog.Write("state", $"load folder state failed: {ex.Message}");
            }
        }

        private void PersistSettingsFile() =>
            SettingsService.Save(_settings, _settingsProfile);

        private bool SeesEveryFolder => _currentUser == null || _currentUser.IsAdmin;

        /// <summary>
        /// Returns whether anything was removed; for example, collapsed {"A","A/B",""} with
        /// visibleKeys ["A"] removes "A/B" and keeps the empty root path.
        /// </summary>
        private bool PruneStaleCollapsed(HashSet<string> collapsed, List<string> visibleKeys)
        {
            // 전체를 보는 계정만 정리하고, 제한 계정은 빠진 목록으로 공유 값을 깎지 않는다.
            if (!SeesEveryFolder)
                return false;
            var stale = collapsed
                .Where(path => path.Length > 0 && !visibleKeys.Contains(path, StringComparer.OrdinalIgnoreCase))
                .ToList();
            foreach (var path in stale)
                collapsed.Remove(path);
            return stale.Count > 0;
        }

        /// <summary>
        /// With mayPrune the visible order wins as is. Otherwise stored keys the caller cannot see
        /// are kept: stored [X,A,B], visible order [B,A,C], visible keys {A,B,C} gives [X,A,B,C],
        /// with hidden X still first and new C appended. Duplicates are dropped without regard to
        /// case.
        /// </summary>
        private static List<string> MergeSharedFolderOrder(
            List<string> stored,
            List<string> visibleOrder,
            ICollection<string> visibleKeys,
            bool mayPrune)
        {
            if (mayPrune)
                return visibleOrder;
            if (stored.Where(k => !visibleKeys.Contains(k)).ToList().Count == 0)
                return visibleOrder;
            var result = new List<string>(stored.Count + visibleOrder.Count);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in stored)
                if (seen.Add(key))
                    result.Add(key);
            foreach (var key in visibleOrder)
                if (seen.Add(key))
                    result.Add(key);
            return result;
        }

        /// <summary>폴더 상태를 DTO 직렬화.</summary>
        private string FolderStateJson() => System.Text.Json.JsonSerializer.Serialize(new FolderStateDto
        {
            ConnOrder     = _settings.ClientGroupOrder,
            CredOrder     = _settings.CredentialGroupOrder,
            ConnCollapsed = _settings.CollapsedGroups.ToList(),
            CredCollapsed = _settings.CollapsedCredentialGroups.ToList(),
        });

        /// <summary>메모리에 이미 반영된 폴더 상태를 짧은 합치기 구간 뒤 DB에 저장.</summary>
        private void QueueFolderStateSave()
        {
            // The current database is captured, so the write targets it even if _db is replaced
            // before the writer runs.
            var db = _db;
            if (db == null) return;
            // The JSON is built now, from state already changed in memory; later edits in the
            // coalescing window post newer snapshots.
            _folderStateWriter.Post((db, FolderStateJson()));
        }

        /// <summary>앱 종료 직전에 대기 중인 저장만 기다린다.</summary>
        public void FlushFolderState(TimeSpan timeout)
        {
            // Any exception from waiting is ignored so shutdown goes on.
            try { _folderStateWriter.WaitIdle(timeout); } catch { }
        }

        /// <summary>폴더 상태를 DB에 저장</summary>
        private void SaveFolderState()
        {
            var db = _db;
            if (db == null) return;
            try
            {
                // Writes at once through the same writer, so this save takes the same path as
                // queued saves.
                _folderStateWriter.WriteNow((db, FolderStateJson()));
            }
            catch (Exception ex)
            {
                AppLog.Write("state", $"save folder state failed: {ex.Message}");
                LayoutSaveNotice.Refused(LayoutSaveNotice.Kind.Folders, ex);
            }
        }

        /// <summary>
        /// Reloads both kinds of layout state and sets the two expansion flags to true; of the two
        /// trees, only the credential groups are rebuilt here.
        /// </summary>
        public void ReloadSharedLayout()
        {
            if (_db == null) return;
            LoadFolderStateFromDb();
            LoadItemOrderFromDb();
            _drawSavedExpansion = true;
            _drawSavedCredentialExpansion = true;
            RebuildCredentialGroups();
        }

        // ── 폴더별 항목 순서(이동형 뷰) 저장: persist 테이블(키 item_order) ──
        private void LoadItemOrderFromDb()
        {
            // Both orders are reset first, so a missing, empty or unreadable value leaves empty
            // orders rather than old ones.
            _connItemOrder = new(StringComparer.OrdinalIgnoreCase);
            _credItemOrder = new(StringComparer.OrdinalIgnoreCase);
            if (_db == null) return;
            try
            {
                var json = _db.GetItemOrder();
                if (string.IsNullOrWhiteSpace(json)) return;
                var dto = System.Text.Json.JsonSerializer.Deserialize<ItemOrderDto>(json);
                // A folder whose list is null in the JSON gets an empty list.
                foreach (var kv in dto?.Conn ?? new()) _connItemOrder[kv.Key] = kv.Value ?? new();
                foreach (var kv in dto?.Cred ?? new()) _credItemOrder[kv.Key] = kv.Value ?? new();
            }
            catch (Exception ex)
            {
                AppLog.Write("state", $"load item order failed: {ex.Message}");
            }
        }

        private void SaveItemOrder()
        {
            if (_db == null) return;
            try
            {
                // Both dictionaries are serialized whole under the keys Conn and Cred; a failure
                // is logged and reported as a refused order save.
                var dto = new ItemOrderDto { Conn = _connItemOrder, Cred = _credItemOrder };
                _db.SetItemOrder(System.Text.Json.JsonSerializer.Serialize(dto));
            }
            catch (Exception ex)
            {
                AppLog.Write("state", $"save item order failed: {ex.Message}");
                LayoutSaveNotice.Refused(LayoutSaveNotice.Kind.Order, ex);
            }
        }

        /// <summary>
        /// Items missing from a folder's list, or in a folder with no list, get int.MaxValue, so
        /// they sort after ordered items and fall back to name order.
        /// </summary>
        private static int ItemOrderIndex(Dictionary<string, List<int>> order, string folder, int id)
        {
            if (!order.TryGetValue(folder, out var l)) return int.MaxValue;
            var i = l.IndexOf(id);
            return i >= 0 ? i : int.MaxValue;
        }

        // ▲ ▼ 버튼: 폴더 안 항목의 순서를 인접 항목과 바꾼다 (폴더별).
        public void MoveClientUp(Client c) => MoveClient(c, delta: -1);
        public void MoveClientDown(Client c) => MoveClient(c, delta: +1);

        /// <summary>
        /// Builds the folder's current display order, swaps the item with its neighbour and saves
        /// the whole list; for example, [5,9,2] with 9 moved up becomes [9,5,2]. Items that had no
        /// saved position are fixed in place from then on.
        /// </summary>
        private void MoveClient(Client c, int delta)
        {
            var folder = NormalizeFolderPath(c.Group);
            // Reordering is allowed only where the user may reorder in the connection tree.
            if (!CanReorderIn(FolderTreeKind.Connections, folder)) return; // 속한 트리의 권한
            var ids = Clients
                .Where(x => string.Equals(NormalizeFolderPath(x.Group), folder, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => ItemOrderIndex(_connItemOrder, folder, x.Id))
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.Id).ToList();
            // A move past either end, or an id not in the list, changes nothing and saves nothing.
            if (!SwapInList(ids, c.Id, delta)) return;
            _connItemOrder[folder] = ids;
            SaveItemOrder();
            RebuildGroups();
        }

        public void MoveCredentialUp(Credential c) => MoveCredential(c, delta: -1);
        public void MoveCredentialDown(Credential c) => MoveCredential(c, delta: +1);

        private void MoveCredential(Credential c, int delta)
        {
            var folder = NormalizeFolderPath(c.Group);
            // Same steps as MoveClient, but checked against the credential tree and using only the
            // credentials in the bound list.
            if (!CanReorderIn(FolderTreeKind.Credentials, folder)) return;
            var ids = Credentials
                .Where(x => string.Equals(NormalizeFolderPath(x.Group), folder, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => ItemOrderIndex(_credItemOrder, folder, x.Id))
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.Id).ToList();
            if (!SwapInList(ids, c.Id, delta)) return;
            _credItemOrder[folder] = ids;
            SaveItemOrder();
            RebuildCredentialGroups();
        }

        /// <summary>
        /// Swaps positions i and i+delta; for example, ids [4,7,1], id 7, delta +1 gives [4,1,7],
        /// while id 4 with delta -1 gives j = -1 and returns false.
        /// </summary>
        private static bool SwapInList(List<int> ids, int id, int delta)
        {
            var i = ids.IndexOf(id);
            var j = i + delta;
            if (i < 0 || j < 0 || j >= ids.Count) return false;
            (ids[i], ids[j]) = (ids[j], ids[i]);
            return true;
        }

        // ViewModel의 DB 인스턴스와 캐시된 구조 상태를 모두 새 DB 기준으로 갱신하고, DB 내용으로 재조회
        public void ReloadDatabase(string? path = null)
        {
            // Settings are re-read before the new database is built, so the new instance picks up
            // the current profile.
            _settings = SettingsService.Load(out _settingsProfile);
            // 클라우드는 저장 경로가 없다 — 구 경로로 분기해 '저장할 수 없다'로 막지 않는다.
            if (!string.IsNullOrWhiteSpace(path) && !_settings.IsCloudMode)
                _settings.DatabasePath = path;
            _db = new DatabaseService(_settings);

            // persist 상태로 접힘·순서 반영
            LoadFolderStateFromDb();
            LoadItemOrderFromDb();

            _folderCredentials = _db.GetFolderCredentials();
            // Selection is cleared before the lists are reloaded, so no selected item is left over
            // from the old database.
            SelectedClient = null;
            SelectedCredential = null;
            LoadClients();
            LoadCredentials();
            // DatabaseReplaced is raised only after clients and credentials have been reloaded
            // from the new database.
            DatabaseReplaced?.Invoke();
        }
        /// <summary>
        /// Each step is wrapped on its own, so one failing step does not stop the later ones.
        /// </summary>
        private void ReloadAfterFailedCascade()
        {
            try { LoadFolderStateFromDb(); } catch { /* 추가 실패는 원래의 실패를 가리지 않는다 */ }
            try { LoadItemOrderFromDb(); } catch { }
            // This assumes _db is set; an exception here, including a null _db, is swallowed like
            // the other steps.
            try { _folderCredentials = _db!.GetFolderCredentials(); } catch { }
            try { LoadClients(); } catch { }
            try { LoadCredentials(); } catch { }
        }

        /// <summary>
        /// Builds a snapshot for the connection picker from copied collections, so the picker never
        /// changes this view model's state.
        /// </summary>
        public Services.ConnectionPickerRows.Source ConnectionPickerSource()
        {
            var folderPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in GetDbConnectionFolderPaths())
                AddFolderPathWithAncestors(folderPaths, NormalizeFolderPath(folder));
            foreach (var folder in _folderCredentials.Keys)
                AddFolderPathWithAncestors(folderPaths, NormalizeFolderPath(folder));
            // Folders the user cannot see are dropped after the ancestor expansion, so a hidden
            // parent is removed too.
            folderPaths.RemoveWhere(p => !IsConnectionFolderVisible(p));

            var orderCopy = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            // Each list is copied, so changes made by the picker do not reach _connItemOrder.
            foreach (var kv in _connItemOrder) orderCopy[kv.Key] = kv.Value.ToList();

            return new Services.ConnectionPickerRows.Source(
                VisibleClients.ToList(),
                folderPaths.ToList(),
                _settings.ClientGroupOrder.ToList(),
                orderCopy,
                new Dictionary<string, string>(ConnectionMarkResolver.DrawnFolderColors(_folderColors, ShowConnectionMarks), StringComparer.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Returns a new case-insensitive set, so a caller can change it without touching
        /// _settings.
        /// </summary>
        public HashSet<string> CollapsedClientFolders()
            => new(_settings.CollapsedGroups, StringComparer.OrdinalIgnoreCase);

        public void RefreshSearch()
        {
            // A query that is empty or only whitespace schedules no rebuild.
            if (_searchQuery.Trim().Length > 0) ScheduleSearchRebuild();
        }

        /// <summary>
        /// Matches the query anywhere in the name, host, user name, tags, folder or link agent
        /// name, ignoring case; a null Tags, Group or LinkAgentName counts as no match.
        /// </summary>
        public static bool MatchesSearch(Client c, string q)
        {
            return c.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                   c.Host.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                   c.Username.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                   (c.Tags?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                   (c.Group?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                   (c.LinkAgentName?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false);
        }
    }
}
