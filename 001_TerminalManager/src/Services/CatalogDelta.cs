using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TerminalManager.Services;

/// <summary>Applies a change-only catalog pull onto the local copy.
///
/// A server that answers with the full catalog sends a body without the delta marker: <c>IsDelta</c> is then
/// false and the caller keeps the body as it is.</summary>
public static class CatalogDelta
{
    /// <summary>The row kinds the delta buckets, in their fixed order.</summary>
    public static readonly IReadOnlyList<string> RowKinds = ["connections", "credentials", "snippets"];

    /// <summary>The number of buckets rows are spread over by id.</summary>
    public const int BucketCount = 64;

    private const string Marker = "delta", RemovedKeys = "removed_keys", ChangedBuckets = "buckets", Order = "order";

    /// <summary>True when the body is a change-only delta.</summary>
    public static bool IsDelta(JsonObject body) => body.ContainsKey(Marker);

    /// <summary>Folds a change-only delta onto the stored catalog and returns the composed catalog.
    ///
    /// Rows the delta names replace the stored ones wholesale; unchanged rows are copied from the stored
    /// catalog. Top-level properties the delta does not name ride along unchanged.
    ///
    /// Anything that does not reconcile throws <see cref="CatalogDeltaException"/>, and the caller then asks for
    /// the full catalog. <paramref name="stored"/> is not modified — the folded result is a detached copy.</summary>
    public static JsonObject Merge(JsonObject stored, JsonObject delta)
    {
        // The marker carries the format version; any value other than whole 1 is refused so the
        // caller falls back to the full catalog.
        if (!TryWhole(delta[Marker], out var version) || version != 1)
            throw new CatalogDeltaException("not a version-1 delta");

        var buckets = new HashSet<long>();
        foreach (var node in List(delta[ChangedBuckets], ChangedBuckets))
        {
            // Bucket numbers lie in 0..63; duplicates collapse in the set.
            if (!TryWhole(node, out var index) || index is < 0 or >= BucketCount)
                throw new CatalogDeltaException("bucket number out of shape");
            buckets.Add(index);
        }
        // The order is the one entry the delta always carries.
        if (delta[Order] is not JsonObject order)
            throw new CatalogDeltaException("order missing");

        // Work on a deep clone so a throw part way through leaves the stored catalog as it was.
        var folded = (JsonObject)stored.DeepClone();
        foreach (var (key, node) in delta)
        {
            // Control entries and row lists are handled below; every other top-level property of
            // the delta overwrites the stored one.
            if (key is Marker or RemovedKeys or ChangedBuckets or Order || IsRowKind(key)) continue;
            folded[key] = node?.DeepClone();
        }
        if (delta.TryGetPropertyValue(RemovedKeys, out var removed) && removed is not null)
            foreach (var node in List(removed, RemovedKeys))
            {
                // A name that is not a string, names a row kind or names server_time is refused; an unknown
                // name is a no-op.
                if (node is not JsonValue { } value || value.GetValueKind() != JsonValueKind.String)
                    throw new CatalogDeltaException("removed key not a name");
                var name = value.GetValue<string>();
                // Row lists are rebuilt from the order, and server_time must survive, so neither
                // may be deleted here.
                if (IsRowKind(name) || name == "server_time") throw new CatalogDeltaException("removed key names a row kind");
                folded.Remove(name);
            }

        foreach (var kind in RowKinds)
        {
            // Stored rows in a changed bucket (id % BucketCount) are dropped whole; the delta's rows for those
            // buckets take their place, and the order decides the final list.
            var local = new Dictionary<long, JsonNode>();
            // A stored catalog without this row kind starts empty.
            if (stored[kind] is { } storedRows)
                foreach (var item in List(storedRows, kind))
                    if (!local.TryAdd(RowId(item), item)) throw new CatalogDeltaException("stored id repeats");
            // Ids are never negative, so id % 64 is always a valid bucket; for example id 130
            // falls in bucket 2.
            foreach (var id in local.Keys.Where(id => buckets.Contains(id % BucketCount)).ToList())
                local.Remove(id);

            var delivered = new Dictionary<long, JsonNode>();
            if (delta[kind] is { } served)
                foreach (var item in List(served, kind))
                {
                    var id = RowId(item);
                    // A row outside the changed buckets would silently replace an unchanged stored
                    // row, so it is rejected.
                    if (!buckets.Contains(id % BucketCount)) throw new CatalogDeltaException("delta row outside the changed buckets");
                    if (!delivered.TryAdd(id, item)) throw new CatalogDeltaException("delta id repeats");
                }

            // Every row kind needs an order entry, even if empty; without it the list could not be
            // rebuilt.
            if (!order.TryGetPropertyValue(kind, out var placed) || placed is null)
                throw new CatalogDeltaException("order missing for " + kind);
            var composed = new JsonArray();
            var seen = new HashSet<long>();
            foreach (var node in List(placed, Order))
            {
                if (!TryWhole(node, out var id) || id < 0) throw new CatalogDeltaException("order id out of shape");
                if (!seen.Add(id)) throw new CatalogDeltaException("order id repeats");
                JsonNode? row;
                // A delivered row wins over a stored row with the same id.
                if (delivered.TryGetValue(id, out row)) composed.Add(row.DeepClone());
                else if (local.TryGetValue(id, out row)) composed.Add(row.DeepClone());
                else throw new CatalogDeltaException("order names a row neither side has");
            }
            // Every delivered row and every surviving stored row must be placed exactly once;
            // otherwise the lists would drift apart.
            if (delivered.Keys.Any(id => !seen.Contains(id)))
                throw new CatalogDeltaException("delta row the order does not place");
            if (local.Keys.Any(id => !seen.Contains(id)))
                throw new CatalogDeltaException("stored row of an unchanged bucket the order does not place");
            folded[kind] = composed;
        }
        return folded;
    }

    private static bool IsRowKind(string key) => key is "connections" or "credentials" or "snippets";

    private static JsonArray List(JsonNode node, string what) => node as JsonArray
        ?? throw new CatalogDeltaException(what + " is not a list");

    private static long RowId(JsonNode row)
    {
        if (row is not JsonObject obj || !TryWhole(obj["id"], out var id) || id < 0)
            throw new CatalogDeltaException("row without a whole id >= 0");
        return id;
    }

    /// <summary>A JSON number that reads as a whole <see cref="long"/>.</summary>
    private static bool TryWhole(JsonNode? node, out long value)
    {
        value = 0;
        if (node is not JsonValue jsonValue || jsonValue.GetValueKind() != JsonValueKind.Number) return false;
        // Values built in code rather than parsed do not hold a JsonElement, so they are
        // serialized to one first; fractions or out-of-range numbers fail TryGetInt64.
        var number = jsonValue.TryGetValue<JsonElement>(out var raw) ? raw : JsonSerializer.SerializeToElement(jsonValue);
        return number.TryGetInt64(out value);
    }
}

/// <summary>A delta that does not reconcile with the stored catalog.</summary>
public sealed class CatalogDeltaException : Exception
{
    public CatalogDeltaException(string message) : base(message) { }
}
