/*
 * Two JSON shapes: an owner with an id and a name, and a result holding an owner list plus a
 * nullable self id.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TerminalManager.Services;

public sealed record BraromexCloudOwner(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] string Name);

internal sealed record OwnerCandidatesResult(
    [property: JsonPropertyName("owners")] List<BraromexCloudOwner> Owners,
    [property: JsonPropertyName("self")] int? Self);
