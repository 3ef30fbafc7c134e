using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Tests.Data;
using TerminalManager.ViewModels;

namespace TerminalManager.Tests.Views;

/// <summary>The search rule the connection tree filters with, over rows as the store reads them.</summary>
public class ConnectionSearchTests
{
    [Fact]
    public void AConnectionInNoFolderAndWithoutTagsIsSearchedByItsOtherFields()
    {
        var db = new DatabaseService(DataRoot.LocalStore());
        var client = new Client { Name = "web1", Host = "127.0.0.1", Tags = null, Group = null };
        db.Insert(client);
        var row = db.GetAll().Single(c => c.Id == client.Id);

        Assert.True(MainViewModel.MatchesSearch(row, "WEB"));
        Assert.False(MainViewModel.MatchesSearch(row, "prod"));
    }
}
