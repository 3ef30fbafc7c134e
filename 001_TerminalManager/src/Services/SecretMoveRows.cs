using System.Security.Cryptography;
using System.Text;
using TerminalManager.Models;

namespace TerminalManager.Services;

/// <summary>
/// The rows a move left behind, as a person sees them (name, folder, whether they may edit
/// it), and the one action on such a row: clearing its saved value. A row is stamped when it
/// is listed, so a clear never wipes a value that changed since the window showed it.
/// </summary>
public static class SecretMoveRows
{
    /// <summary>The listed rows with their names and folders; a row that no longer exists is kept with Exists false.</summary>
    public static List<SecretRowInfo> Describe(DatabaseService db, AppUser? user,
        IEnumerable<(string Slot, int Id)> rows, Func<string, int, bool>? canEdit = null)
    {
        ArgumentNullException.ThrowIfNull(db);
        List<Client>? clients = null;
        List<Credential>? credentials = null;
        List<AiKey>? aiKeys = null;
        var result = new List<SecretRowInfo>();
        foreach (var (slot, id) in rows)
        {
            var table = LocalSecretMove.TableOf(slot);
            switch (table)
            {
                case "clients":
                {
                    clients ??= db.GetAll();
                    var c = clients.FirstOrDefault(x => x.Id == id);
                    var folder = c?.Group ?? "";
                    result.Add(new SecretRowInfo(slot, table, id, c?.Name ?? "#" + id, folder,
                        c != null && (canEdit?.Invoke(slot, id) ?? user?.CanEditConnection(folder) == true), c != null));
                    break;
                }
                case "credentials":
                {
                    credentials ??= db.GetAllCredentials();
                    var c = credentials.FirstOrDefault(x => x.Id == id);
                    var folder = c?.Group ?? "";
                    result.Add(new SecretRowInfo(slot, table, id, c?.Name ?? "#" + id, folder,
                        c != null && (canEdit?.Invoke(slot, id) ?? user?.CanEditCredential(folder) == true), c != null));
                    break;
                }
                default:
                {
                    aiKeys ??= user == null ? new List<AiKey>() : db.GetAiKeys(user.Id);
                    var k = aiKeys.FirstOrDefault(x => x.Id == id);
                    result.Add(new SecretRowInfo(slot, table, id, k?.Label ?? "#" + id, "",
                        k != null && (canEdit?.Invoke(slot, id) ?? true), k != null));
                    break;
                }
            }
        }
        return result;
    }

    /// <summary>The rows with the stamp of the value each holds now.</summary>
    public static List<SecretRowInfo> Stamped(DatabaseService db, List<SecretRowInfo> rows)
    {
        var blobs = db.GetAllSecrets().ToDictionary(s => (s.Slot, s.Id), s => s.Blob);
        return rows.Select(r => r with
        {
            Stamp = Stamp(db, r.Slot, r.Id, blobs.TryGetValue((r.Slot, r.Id), out var b) ? b : null),
        }).ToList();
    }

    /// <summary>
    /// Clears the saved value of one row, only when the person may edit it, it still cannot be
    /// read here, and it still holds the value the window was stamped with.
    /// </summary>
    public static SecretClearOutcome Clear(DatabaseService db, AppUser? user, string slot, int id, string? stamp)
    {
        var info = Describe(db, user, [(slot, id)]).Single();
        if (!info.Exists || !info.CanEdit) return SecretClearOutcome.NotAllowed;
        var current = Current(db, slot, id);
        if (!SameStamp(Stamp(db, slot, id, current), stamp)) return SecretClearOutcome.WindowOutOfDate;
        if (!StillUnreadable(db, slot, id)) return SecretClearOutcome.NoLongerUnreadable;
        if (current == null || !db.SetSecretIfUnchanged(slot, id, current, ""))
            return SecretClearOutcome.WindowOutOfDate;
        AppLog.Write("vault", $"an unreadable saved value was cleared ({slot} #{id})");
        return SecretClearOutcome.Cleared;
    }

    /// <summary>Whether the row's value still cannot be opened here (a row with no value any more is readable).</summary>
    public static bool StillUnreadable(DatabaseService db, string slot, int id)
    {
        var secret = db.GetAllSecrets().FirstOrDefault(s => s.Slot == slot && s.Id == id);
        if (string.IsNullOrEmpty(secret.Blob)) return false;
        return !CryptoService.TryUnprotect(secret.Blob, new SecretRef(slot, secret.Uid ?? ""), out _);
    }

    /// <summary>A stamp of the value a row holds: equal stamps mean the value did not change.</summary>
    public static string Stamp(DatabaseService db, string slot, int id, string? blob) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{db.DatabasePath}\n{slot}\n{id}\n{blob}")));

    public static bool SameStamp(string? a, string? b) =>
        a != null && b != null && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a), Encoding.ASCII.GetBytes(b));

    private static string? Current(DatabaseService db, string slot, int id) =>
        db.GetAllSecrets().FirstOrDefault(s => s.Slot == slot && s.Id == id).Blob;
}
