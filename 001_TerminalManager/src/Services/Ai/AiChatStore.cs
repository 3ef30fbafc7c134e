/*
 * Keeps each connection's AI chat history in one encrypted JSON file. The file is named by a hash
 * of the account key and connection id. LoadUnlocked tries the primary file and then its .bak,
 * decrypts it, and accepts either the versioned multi-chat collection or an older bare entry list.
 * SaveCollection re-reads the file under a per-path lock, merges newer remote chats and deletions
 * into the caller's collection, trims it, then writes a temp file and swaps it in. Load and Save
 * wrap this for the active chat, while NewChat, Update, Rename and DeleteChat set the timestamps
 * that the merge compares.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TerminalManager.Services.Ai;

/// <summary>
/// Persists AI chat history <b>locally only</b> (per-user, encrypted). Storage is keyed per
/// connection — <c>SHA256(accountKey | connUid)</c> → a protected file - so a
/// connection's chat survives reopening it. <c>accountKey</c>
/// identifies the current (local or account) store, and <c>connUid</c> the connection.
/// </summary>
public static class AiChatStore
{
    private static readonly string DefaultLegacyDirectory = Services.ProfileFiles.LegacyAiChatsDirectory;
    /// <summary>Test seams (default Protect/Unprotect).</summary>
    internal static Func<string, string> ProtectForStorage { get; set; } = CryptoService.ProtectForCurrentWindowsUser;
    internal static Func<string, string> UnprotectFromStorage { get; set; } = CryptoService.UnprotectLocal;
    /// <summary>
    /// One lock object per file path, shared by loads, saves and Clear so this process never reads
    /// a file while writing it. Keys compare case-insensitively, so paths that differ only in case
    /// share a gate. Other processes are not covered by this lock; the atomic replace and the .bak
    /// fallback handle them.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> FileGates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Upper bound on entries kept per chat, counted from the newest end.
    /// </summary>
    private const int MaxEntries = 400;
    /// <summary>
    /// Upper bound on chats kept per file, chosen by most recent UpdatedUtc at save time.
    /// </summary>
    private const int MaxChats = 100;

    /// <summary>Raised on the saving thread when the profile history cannot be persisted.</summary>
    public static event Action<string>? PersistenceFailed;

    /// <summary>
    /// When null, LoadLegacyCollection searches DefaultLegacyDirectory instead.
    /// </summary>
    internal static string? LegacyDirectory { get; set; }
    private static string? _storeDirectoryOverride;
    internal static string StoreDirectory
    {
        // Resolved on each read so switching profile roots cannot retain a previous
        // profile's history directory.
        get => _storeDirectoryOverride ?? Services.ProfilePaths.In("aichats");
        set => _storeDirectoryOverride = value;
    }

    /// <summary>
    /// The file name is the 64-character uppercase hex SHA-256 of "accountKey|connUid" plus ".dat",
    /// so neither id appears in the name.
    /// </summary>
    private static string FileFor(string accountKey, string connUid, string? directory = null)
    {
        var hash = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(accountKey + "|" + connUid)));
        return Path.Combine(directory ?? StoreDirectory, hash + ".dat");
    }

    /// <summary>Loads isolated multi-chat history for the active account/provider/connection.</summary>
    public static AiChatCollection LoadCollection(string accountKey, string connUid)
    {
        // An empty connUid has no file; SaveCollection and Save also skip it.
        if (string.IsNullOrEmpty(connUid)) return new AiChatCollection();
        var path = FileFor(accountKey, connUid);
        lock (FileGates.GetOrAdd(path, _ => new object()))
            return LoadUnlocked(path);
    }

    /// <summary>Reads the first non-empty archive from the current or legacy directory for upgrade.</summary>
    internal static AiChatCollection LoadLegacyCollection(string accountKey, string connUid)
    {
        if (string.IsNullOrEmpty(connUid)) return new AiChatCollection();
        // Distinct stops the same file being read twice when the legacy directory equals the
        // current one.
        foreach (var directory in new[] { StoreDirectory, LegacyDirectory ?? DefaultLegacyDirectory }
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var path = FileFor(accountKey, connUid, directory);
            lock (FileGates.GetOrAdd(path, _ => new object()))
            {
                var collection = LoadUnlocked(path);
                if (collection.Chats.Count > 0) return collection;
            }
        }
        return new AiChatCollection();
    }

    private static AiChatCollection LoadUnlocked(string path)
    {
        string? raw = null;
        // The first candidate that both exists and decrypts wins. A missing or undecryptable
        // primary moves on to .bak.
        foreach (var candidate in new[] { path, path + ".bak" })
        {
            try
            {
                if (!File.Exists(candidate)) continue;
                var blob = File.ReadAllText(candidate);
                // A null result from UnprotectFromStorage is turned into an exception so the catch
                // treats it like any other read failure.
                raw = UnprotectFromStorage(blob)
                      ?? throw new CryptographicException("The AI chat archive could not be decrypted.");
            }
            catch
            {
                // Another process can atomically replace the primary while it is read.
                // Fall back to the previous coherent generation.
                raw = null;
                continue;
            }
            break;
        }
        if (raw is null) return new AiChatCollection();

        try
        {
            var parsed = JsonSerializer.Deserialize<AiChatCollection>(raw);
            // Version 2 or higher marks the multi-chat format. Missing lists are filled and blank
            // ids replaced, so later lookups by Id and the merge in SaveCollection never meet
            // null. LoadedUtc records when this copy was read, so a save can tell remote changes
            // made afterwards.
            if (parsed?.Version >= 2)
            {
                parsed.Chats ??= [];
                parsed.DeletedChats ??= new Dictionary<string, DateTime>(StringComparer.Ordinal);
                foreach (var chat in parsed.Chats)
                {
                    if (string.IsNullOrWhiteSpace(chat.Id)) chat.Id = Guid.NewGuid().ToString("N");
                    chat.Entries ??= [];
                }
                parsed.LoadedUtc = DateTime.UtcNow;
                return parsed;
            }
        }
        catch { }
        try
        {
            // The older format is a bare JSON array of entries. It is wrapped as one new chat that
            // becomes the active chat.
            var old = JsonSerializer.Deserialize<List<ChatTranscriptEntry>>(raw) ?? [];
            if (old.Count == 0) return new AiChatCollection();
            var chat = NewChat(old);
            return new AiChatCollection { ActiveChatId = chat.Id, Chats = [chat], LoadedUtc = DateTime.UtcNow };
        }
        catch
        {
            // A truncated/corrupt primary remains available in its atomic-replace backup.
            if (!path.EndsWith(".bak", StringComparison.OrdinalIgnoreCase) && File.Exists(path + ".bak"))
                return LoadUnlocked(path + ".bak");
            return new AiChatCollection();
        }
    }

    /// <summary>Atomically replaces the archive while preserving the previous generation as .bak.</summary>
    public static bool SaveCollection(string accountKey, string connUid, AiChatCollection collection)
    {
        if (string.IsNullOrEmpty(connUid)) return true;
        var path = FileFor(accountKey, connUid);
        try
        {
            // This file can be used concurrently by app instances sharing an account.
            // Keep the latest remote changes and add this process's unseen/new chats.
            lock (FileGates.GetOrAdd(path, _ => new object()))
            {
            // Reads what is on disk now, which may include another instance's writes since this
            // collection was loaded.
            var remote = LoadUnlocked(path);
            foreach (var deleted in remote.DeletedChats)
            {
                // A remote deletion is adopted only if it happened after this collection was
                // loaded and is newer than any deletion already recorded here for that id.
                if (deleted.Value > collection.LoadedUtc &&
                    (!collection.DeletedChats.TryGetValue(deleted.Key, out var known) || deleted.Value > known))
                    collection.DeletedChats[deleted.Key] = deleted.Value;
            }
            foreach (var chat in remote.Chats)
            {
                // A chat is dropped when its deletion is at least as new as its last update. For
                // example, deleted at 10:05 and updated at 10:00 means dropped; updated at 10:06
                // means it survives.
                if (collection.DeletedChats.TryGetValue(chat.Id, out var deleted) && deleted >= chat.UpdatedUtc) continue;
                var existing = collection.Chats.FirstOrDefault(x => x.Id == chat.Id);
                // A remote chat missing locally is added only if it changed after the load. An
                // older one was already present at load time, so its absence here counts as a
                // local removal.
                if (existing is null && chat.UpdatedUtc > collection.LoadedUtc) collection.Chats.Add(chat);
                else if (existing is not null && chat.UpdatedUtc > existing.UpdatedUtc &&
                         chat.UpdatedUtc > collection.LoadedUtc)
                {
                    var index = collection.Chats.IndexOf(existing);
                    collection.Chats[index] = chat;
                }
            }
            collection.Chats.RemoveAll(chat => collection.DeletedChats.TryGetValue(chat.Id, out var deleted) && deleted >= chat.UpdatedUtc);
            // Keeps only the 500 newest deletion records so the list cannot grow without bound.
            collection.DeletedChats = collection.DeletedChats.OrderByDescending(x => x.Value)
                .Take(500).ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
            collection.Version = 3;
            collection.Chats = collection.Chats.OrderByDescending(c => c.UpdatedUtc).Take(MaxChats).ToList();
            foreach (var chat in collection.Chats)
                if (chat.Entries.Count > MaxEntries) chat.Entries = chat.Entries.Skip(chat.Entries.Count - MaxEntries).ToList();
            // With no chats and no deletions left, both files are removed instead of writing an
            // empty archive.
            if (collection.Chats.Count == 0 && collection.DeletedChats.Count == 0)
            {
                if (File.Exists(path)) File.Delete(path);
                if (File.Exists(path + ".bak")) File.Delete(path + ".bak");
                return true;
            }
            Directory.CreateDirectory(StoreDirectory);
            var plaintext = JsonSerializer.Serialize(collection);
            var sealedText = ProtectForStorage(plaintext)
                             ?? throw new CryptographicException("The operating system could not encrypt the AI chat archive.");
            // A random suffix keeps concurrent writers from sharing a temp file.
            var tmp = path + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllText(tmp, sealedText);
                // File.Replace keeps the previous generation as .bak. The first save has nothing
                // to replace, so it moves the file into place.
                if (File.Exists(path)) File.Replace(tmp, path, path + ".bak", true);
                else File.Move(tmp, path);
                // Refreshing LoadedUtc makes the next save treat only later remote changes as new.
                collection.LoadedUtc = DateTime.UtcNow;
            }
            finally
            {
                // Removes the temp file when writing or replacing failed partway.
                if (File.Exists(tmp)) File.Delete(tmp);
            }
            }
            return true;
        }
        catch (Exception ex)
        {
            // Failures are reported through the event and a false result, not thrown; Save ignores
            // that result.
            PersistenceFailed?.Invoke("AI chat history could not be saved: " + ex.Message);
            return false;
        }
    }

    public static AiSavedChat NewChat(IEnumerable<ChatTranscriptEntry>? entries = null)
    {
        var list = entries?.ToList() ?? [];
        return new AiSavedChat { Entries = list, Title = TitleFrom(list) };
    }

    public static void Update(AiSavedChat chat, IReadOnlyList<ChatTranscriptEntry> entries)
    {
        // Keeps only the newest entries. For example, 450 entries skip 50 and keep the last 400.
        chat.Entries = entries.Count <= MaxEntries ? entries.ToList() : entries.Skip(entries.Count - MaxEntries).ToList();
        var derived = TitleFrom(chat.Entries);
        // A user-set title is never overwritten. An empty derived title replaces the title only
        // when the title is itself empty.
        if (!chat.TitleIsCustom && (!string.IsNullOrEmpty(derived) || string.IsNullOrEmpty(chat.Title)))
            chat.Title = derived;
        chat.UpdatedUtc = DateTime.UtcNow;
    }

    public static void Rename(AiSavedChat chat, string name)
    {
        // Preserve grapheme clusters so an emoji is never cut into an orphaned surrogate.
        var normalized = name.Trim();
        // Limited to 80 text elements.
        chat.Title = PrefixTextElements(normalized, 80);
        chat.TitleIsCustom = true;
        chat.UpdatedUtc = DateTime.UtcNow;
    }

    public static void DeleteChat(AiChatCollection collection, AiSavedChat chat)
    {
        collection.Chats.Remove(chat);
        // The deletion time lets SaveCollection remove the chat even when another instance's file
        // still holds it.
        collection.DeletedChats[chat.Id] = DateTime.UtcNow;
    }

    private static string TitleFrom(IEnumerable<ChatTranscriptEntry> entries)
    {
        var first = entries.FirstOrDefault(e => e.Role == "user")?.Text;
        var t = first?.Replace('\r', ' ').Replace('\n', ' ').Trim() ?? "";
        var graphemes = StringInfo.ParseCombiningCharacters(t);
        // ParseCombiningCharacters returns the start index of each text element. Past 52 elements,
        // the text is cut at the start of the 50th, so 60 elements become the first 49 plus "…".
        return graphemes.Length > 52 ? t[..graphemes[49]] + "…" : t;
    }

    private static string PrefixTextElements(string value, int count)
    {
        var graphemes = StringInfo.ParseCombiningCharacters(value);
        // graphemes[count] is where element count+1 begins. With count 80, a 100-element name
        // keeps its first 80 elements.
        return graphemes.Length <= count ? value : value[..graphemes[count]];
    }

    /// <summary>Loads the chat transcript for the active chat.</summary>
    public static List<ChatTranscriptEntry> Load(string accountKey, string connUid)
    {
        var all = LoadCollection(accountKey, connUid);
        // If the active id matches no chat, the first non-archived chat is used instead.
        return all.Chats.FirstOrDefault(c => c.Id == all.ActiveChatId)?.Entries
               ?? all.Chats.FirstOrDefault(c => !c.IsArchived)?.Entries ?? [];
    }

    /// <summary>Saves the given transcript (truncated to the most recent entries) encrypted locally.</summary>
    public static void Save(string accountKey, string connUid, IReadOnlyList<ChatTranscriptEntry> entries)
    {
        if (string.IsNullOrEmpty(connUid)) return;
        var all = LoadCollection(accountKey, connUid);
        var active = all.Chats.FirstOrDefault(c => c.Id == all.ActiveChatId);
        // Creates and activates a chat when no active one exists, so the entries always have
        // somewhere to go.
        if (active is null) { active = NewChat(); all.Chats.Add(active); all.ActiveChatId = active.Id; }
        Update(active, entries);
        SaveCollection(accountKey, connUid, all);
    }

    /// <summary>
    /// Deletes both generations under the path's lock. Any exception is swallowed, so a failed
    /// clear is silent.
    /// </summary>
    public static void Clear(string accountKey, string connUid)
    {
        try
        {
            var path = FileFor(accountKey, connUid);
            lock (FileGates.GetOrAdd(path, _ => new object()))
            {
                if (File.Exists(path)) File.Delete(path);
                if (File.Exists(path + ".bak")) File.Delete(path + ".bak");
            }
        }
        catch { }
    }
}
