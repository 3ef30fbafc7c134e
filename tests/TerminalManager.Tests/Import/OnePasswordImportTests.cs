using System.Text.Json;
using TerminalManager.Services.VaultImport;

namespace TerminalManager.Tests.Import;

public class OnePasswordImportTests
{
    private static Services.KeePass.KeePassEntry Item(string json)
    {
        using var doc = JsonDocument.Parse(json);
        return OnePasswordImport.ReadItem(doc.RootElement, "Vault");
    }

    [Fact]
    public void LeftoverConcealedSectionFieldKeepsItsValue()
    {
        var entry = Item("""
            {"categoryUuid":"001","overview":{"title":"Bank"},
             "details":{"loginFields":[{"designation":"password","value":"main"}],
              "sections":[{"fields":[{"id":"q1","title":"Security answer","value":{"concealed":"blue"}}]}]}}
            """);
        Assert.Equal("main", entry.Password);
        Assert.Contains(new KeyValuePair<string, string>("Security answer", "blue"), entry.CustomFields);
        Assert.Equal("Security answer", Assert.Single(entry.ProtectedFieldNames));
    }
}
