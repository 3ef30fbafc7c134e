using TerminalManager.Services;

namespace TerminalManager.Tests.Views;

/// <summary>Which connections "open all in this folder" leaves out, and when it asks first.</summary>
public class FolderOpenAllTests
{
    [Fact]
    public void TheFirstReasonWinsAndOnlyALargeBatchIsConfirmed()
    {
        // Classify takes three refusal flags in priority order. When several hold, the first one
        // wins, so missing access hides both password reasons.
        Assert.Equal(OpenAllRefusal.NoAccess, FolderOpenAll.Classify(true, true, true));
        Assert.Equal(OpenAllRefusal.PasswordUnavailable, FolderOpenAll.Classify(false, true, true));
        Assert.Equal(OpenAllRefusal.NoPassword, FolderOpenAll.Classify(false, false, true));
        Assert.Equal(OpenAllRefusal.None, FolderOpenAll.Classify(false, false, false));
        // A batch of exactly ConfirmAbove opens without asking. Only larger ones ask first.
        Assert.False(FolderOpenAll.NeedsConfirm(FolderOpenAll.ConfirmAbove));
        Assert.True(FolderOpenAll.NeedsConfirm(FolderOpenAll.ConfirmAbove + 1));
    }
}
