using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Tests.Data;
using TerminalManager.ViewModels;

namespace TerminalManager.Tests.Views;

/// <summary>The credential tree the main view model builds, reloaded as an import reloads it.</summary>
public class CredentialTreeTests
{
    [Fact]
    public async Task TheTreeIsBuiltAgainWithSubfoldersOnlyUnderTheirParent()
    {
        var db = new DatabaseService(DataRoot.LocalStore());
        db.InsertCredential(new Credential { Name = "deploy key", Username = "deploy", Group = @"Ops\Keys" });
        var vm = new MainViewModel();
        // The store is taken first; the connection tree's rebuild after it loads WPF, which Linux lacks.
        try { await vm.InitializeAsync(db); }
        catch (FileNotFoundException) { }

        vm.LoadCredentials();
        vm.LoadCredentials();

        Assert.Equal([("Ops", 0), (@"Ops\Keys", 1)], vm.GroupedCredentials
            .Where(g => g.ShowHeader && g.Name!.StartsWith("Ops", StringComparison.Ordinal))
            .Select(g => (g.Name, g.Level)));
    }
}
