using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Tests.Views;

/// <summary>The folder name rules and the view-only folder rule the main view model joins.</summary>
public class FolderRulesTests
{
    [Fact]
    public void ATypedLevelIsTrimmedAndRefusedWhenEmptyNestedOrAWildcard()
    {
        // Spaces around a typed level are trimmed. Blank text, a backslash or a lone asterisk
        // gives a null name.
        Assert.Equal(("Ops", ""), FolderNameRules.TypedLevel("  Ops "));
        Assert.Null(FolderNameRules.TypedLevel("   ").Name);
        Assert.Null(FolderNameRules.TypedLevel(@"a\b").Name);
        Assert.Null(FolderNameRules.TypedLevel(" * ").Name);
        // Folder paths compare without case and ignore spaces around each level.
        Assert.True(FolderNameRules.SameFolder(@" ops \ Web ", @"OPS\web"));
        Assert.False(FolderNameRules.Usable(@"a\*\b"));
    }

    [Fact]
    public void AFolderIsViewOnlyOnlyWhenEverythingBelowItIsRefused()
    {
        // A stays usable because one entry below it is allowed. D's only entry has id 0 and does
        // not make it view-only. A folder with no entries is never view-only.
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

    [Fact]
    public void AFolderShowsTheBestDotOfTheSessionsBelowIt()
    {
        // Folded from None, as a folder heading folds the dots of its open tabs.
        Assert.Equal(SessionDot.Connected,
            new[] { SessionDot.Disconnected, SessionDot.Connected }.Aggregate(SessionDot.None, SessionDots.Best));
        // None is the lowest dot, so folding starts from it without outranking a real state.
        Assert.Equal(SessionDot.Disconnected, SessionDots.Best(SessionDot.None, SessionDot.Disconnected));
    }
}
