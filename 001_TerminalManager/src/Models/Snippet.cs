namespace TerminalManager.Models;

using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;

public class Snippet
{
    public int Id { get; set; }

    [JsonIgnore]
    public string? RowVersion { get; set; }
    public string Name { get; set; } = "";
    public string Command { get; set; } = "";
    public string? Description { get; set; }
    public string? Group { get; set; }

    public string? ItemUid { get; set; }

    /// <summary>The account that created the snippet on a cloud database, as the server reports it.</summary>
    public int? CreatedBy { get; set; }
    public string? CreatedByName { get; set; }
    public bool CreatedByExists { get; set; } = true;

    // Distinct "{name}" placeholder names in order of first appearance.
    public IReadOnlyList<string> Placeholders()
    {
        List<string> tokens = [];
        // Nested braces do not match, so "{{x}}" yields the token "x".
        foreach (Match m in Regex.Matches(Command, @"\{([^{}]+)\}"))
        {
            var name = m.Groups[1].Value.Trim();
            // Matching is case-sensitive, so "Host" and "host" are two distinct placeholders.
            if (name.Length > 0 && !tokens.Contains(name))
            {
                tokens.Add(name);
            }
        }

        return tokens;
    }

    // Unknown tokens stay visible in the expanded text.
    public string Expand(IReadOnlyDictionary<string, string> values) =>
        Regex.Replace(Command, @"\{([^{}]+)\}", m =>
            values.TryGetValue(m.Groups[1].Value.Trim(), out var value) ? value : m.Value);

    public override string ToString() => Name;
}
