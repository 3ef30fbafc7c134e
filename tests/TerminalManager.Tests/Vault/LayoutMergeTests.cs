using System.Text.Json.Nodes;
using TerminalManager.Services;

namespace TerminalManager.Tests.Vault;

public class LayoutMergeTests
{
    [Fact]
    public void AnOfflineLayoutEditKeepsWhatTheServerChangedMeanwhile()
    {
        const string seen = """{"conn":{"A":[1,2],"B":[3]},"cred":{}}""";
        const string mine = """{"conn":{"A":[2,1],"B":[3]},"cred":{}}""";        // reordered A offline
        const string theirs = """{"conn":{"A":[1,2],"B":[4,3]},"cred":{"K":[9]}}"""; // B and K changed on the server

        var merged = JsonNode.Parse(LayoutBlob.MergeWithBase(seen, mine, theirs, isFolderState: false))!;

        Assert.Equal("[2,1]", merged["conn"]!["A"]!.ToJsonString());
        Assert.Equal("[4,3]", merged["conn"]!["B"]!.ToJsonString());
        Assert.Equal("[9]", merged["cred"]!["K"]!.ToJsonString());
        // A folder removed on the server and left alone here stays removed.
        var dropped = JsonNode.Parse(LayoutBlob.MergeWithBase("""{"X":1,"Y":2}""", """{"X":1,"Y":2}""", """{"Y":2}""", true))!;
        Assert.Null(dropped["X"]);
        Assert.True(LayoutBlob.SameContent("""{"a":1,"b":2}""", """{ "b":2, "a":1 }""", true));
        Assert.True(LayoutBlob.SameContent(null, "{}", true));
    }
}
