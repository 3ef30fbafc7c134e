using TerminalManager.Services;

namespace TerminalManager.Tests.Views;

/// <summary>The folder name rules and the view-only folder rule the main view model joins.</summary>
public class FolderRulesTests
{
    [Fact]
    public void A_typed_level_is_trimmed_and_refused_when_empty_nested_or_a_wildcard()
    {
        Assert.Equal(("Ops", ""), FolderNameRules.TypedLevel("  Ops "));
        Assert.Null(FolderNameRules.TypedLevel("   ").Name);
        Assert.Null(FolderNameRules.TypedLevel(@"a\b").Name);
        Assert.Null(FolderNameRules.TypedLevel(" * ").Name);
        Assert.True(FolderNameRules.SameFolder(@" ops \ Web ", @"OPS\web"));
        Assert.False(FolderNameRules.Usable(@"a\*\b"));
    }

    [Fact]
    public void A_folder_is_view_only_only_when_everything_below_it_is_refused()
    {
        var rights = FolderViewOnly.RightsOf(new (int, string?, bool?)[]
        {
            (1, @"A\B", false), (2, @"A", true), (3, @"C", false), (0, @"D", false),
        });
        Assert.True(rights.ViewOnly(@"a\b"));
        Assert.False(rights.ViewOnly("A"));
        Assert.True(rights.ViewOnly("C"));
        Assert.False(rights.ViewOnly("D"));
        Assert.False(rights.ViewOnly("Empty"));
    }
}
