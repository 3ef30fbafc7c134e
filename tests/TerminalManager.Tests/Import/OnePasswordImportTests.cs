/*
 * Checks that OnePasswordImport.ReadItem turns one item's JSON into a KeePassEntry without losing
 * concealed values. A concealed field left over in a section, or an extra login field beyond
 * username and password, is kept in CustomFields and named in ProtectedFieldNames.
 */
using System.Text.Json;
using TerminalManager.Services.VaultImport;

namespace TerminalManager.Tests.Import;

public class OnePasswordImportTests
{
    /// <summary>
    /// Parses one item's JSON and passes its root element to ReadItem, with Vault as the vault
    /// name.
    /// </summary>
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
        // The loginFields entry designated password fills Password, while the section's concealed
        // value is kept under its title and marked protected.
        Assert.Equal("main", entry.Password);
        Assert.Contains(new KeyValuePair<string, string>("Security answer", "blue"), entry.CustomFields);
        Assert.Equal("Security answer", Assert.Single(entry.ProtectedFieldNames));
    }

    [Fact]
    public void ExtraConcealedLoginFieldKeepsItsValue()
    {
        var entry = Item("""
            {"categoryUuid":"001","overview":{"title":"Portal"},
             "details":{"loginFields":[{"designation":"username","value":"ann"},
              {"designation":"password","value":"main"},
              {"designation":"","name":"pin","fieldType":"P","value":"4321"}]}}
            """);
        // The username and password designations fill UserName and Password; the third field has
        // an empty designation and fieldType P, so it is kept under its name pin and marked
        // protected.
        Assert.Equal(("ann", "main"), (entry.UserName, entry.Password));
        Assert.Contains(new KeyValuePair<string, string>("pin", "4321"), entry.CustomFields);
        Assert.Equal("pin", Assert.Single(entry.ProtectedFieldNames));
    }
}
