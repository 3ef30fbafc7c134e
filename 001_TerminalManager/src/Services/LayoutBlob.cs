using System.Text.Json;
using System.Text.Json.Nodes;

namespace TerminalManager.Services;

/// <summary>
/// The folder layout blobs (folder_state: which folders are folded; item_order: the order of
/// items per folder) are JSON objects. Two copies are compared by content, and an edit made
/// offline is merged with what the server holds now, key by key.
/// </summary>
public static class LayoutBlob
{
    /// <summary>Same content, ignoring formatting and key order; null, blank and "{}" are the same.</summary>
    public static bool SameContent(string? a, string? b, bool isFolderState) =>
        JsonNode.DeepEquals(Parse(a), Parse(b));

    /// <summary>
    /// Three-way merge: a key the offline edit left as it was in <paramref name="baseJson"/>
    /// takes the server's value; a key the edit changed keeps the edit, also where the server
    /// changed it too. Nested objects are merged the same way; lists are taken whole.
    /// </summary>
    public static string MergeWithBase(string? baseJson, string? mine, string? theirs, bool isFolderState)
    {
        var merged = Merge(Parse(baseJson), Parse(mine), Parse(theirs));
        return merged?.ToJsonString() ?? "{}";
    }

    private static JsonNode? Merge(JsonNode? b, JsonNode? mine, JsonNode? theirs)
    {
        if (JsonNode.DeepEquals(mine, b)) return theirs?.DeepClone();
        if (JsonNode.DeepEquals(theirs, b)) return mine?.DeepClone();
        if (mine is not JsonObject m || theirs is not JsonObject t) return mine?.DeepClone();
        var baseObj = b as JsonObject;
        var result = new JsonObject();
        foreach (var key in m.Select(p => p.Key).Union(t.Select(p => p.Key)).Union(baseObj?.Select(p => p.Key) ?? []))
        {
            m.TryGetPropertyValue(key, out var mv);
            t.TryGetPropertyValue(key, out var tv);
            JsonNode? bv = null;
            baseObj?.TryGetPropertyValue(key, out bv);
            bool inMine = m.ContainsKey(key), inTheirs = t.ContainsKey(key), inBase = baseObj?.ContainsKey(key) == true;
            // A key removed on one side and left alone on the other stays removed.
            if ((!inMine && inBase && JsonNode.DeepEquals(tv, bv)) || (!inTheirs && inBase && JsonNode.DeepEquals(mv, bv)))
                continue;
            if (!inMine && !inTheirs) continue;
            var value = !inMine ? tv?.DeepClone() : !inTheirs ? mv?.DeepClone() : Merge(bv, mv, tv);
            result[key] = value;
        }
        return result;
    }

    private static JsonNode? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new JsonObject();
        try { return JsonNode.Parse(json) ?? new JsonObject(); }
        catch (JsonException) { return JsonValue.Create(json); }
    }
}
