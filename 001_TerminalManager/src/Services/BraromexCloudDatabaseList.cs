using System.Text.Json.Serialization;

namespace TerminalManager.Services;

/// <summary>
/// The portal's list of the account's hosted databases, and whether the account has a second
/// factor on.
/// </summary>
public sealed record BraromexCloudDatabaseList(
    [property: JsonPropertyName("databases")] List<BraromexCloudDatabaseInfo> Databases,
    [property: JsonPropertyName("two_factor")] bool? TwoFactor = null);
