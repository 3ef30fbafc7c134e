using TerminalManager.Services;
using static TerminalManager.Services.WebTabRules;

namespace TerminalManager.Tests.Controls;

public class WebTabRulesTests
{
    [Fact]
    public void PadlockTakesTheEngineReadingOnlyToLowerIt()
    {
        const string https = "https://router.local/";
        Assert.Equal(Security.Secure, SecurityOf(https, false, EngineCertState.Unobserved));
        Assert.Equal(Security.Secure, SecurityOf(https, false, EngineCertState.Clean));
        Assert.Equal(Security.NotSecure, SecurityOf(https, false, EngineCertState.ErrorPage));
        Assert.Equal(Security.CertificateException, SecurityOf(https, false, EngineCertState.Passed));
        Assert.Equal(Security.NotSecure, SecurityOf("http://router.local/", false, EngineCertState.Passed));
        Assert.Equal(EngineCertState.ErrorPage, EngineCertStateOf(
            """{"visibleSecurityState":{"certificateSecurityState":{"certificateNetworkError":"net::ERR_CERT_AUTHORITY_INVALID"},"securityStateIssueIds":["is-error-page"]}}"""));
        Assert.Equal(EngineCertState.Clean, EngineCertStateOf("not json"));
    }

    [Fact]
    public void PopupsWithASizeOpenAsWindowsAndEnterReloadsAHiddenLogin()
    {
        Assert.Equal(PopupKind.Tab, DecidePopup("https://example.test/help", false, false));
        Assert.Equal(PopupKind.Window, DecidePopup("https://example.test/help", true, false));
        Assert.Equal(PopupKind.Window, DecidePopup("about:blank", false, false));

        // The address bar shows the page without its login; Enter on that text reloads it.
        var page = ShownAddressOf("https://admin:secret@nas.local/ui");
        Assert.Equal(new ShownAddress("https://nas.local/ui", true), page);
        Assert.Equal(EnterKind.Reload, EnterAction(page.Text, null, page));
        Assert.Equal(EnterKind.Go, EnterAction("https://nas.local/other", null, page));
    }

    [Fact]
    public void AFullAddressStartsWithASchemeAndAPortMarksAHost()
    {
        Assert.True(IsSchemeNotHost("https://example.test/"));
        Assert.True(IsSchemeNotHost("ftp://files.example.test/"));
        Assert.False(IsSchemeNotHost("localhost:8080/x"));
    }

    [Fact]
    public void ShortcutsAreLeftToTheFieldTheyAreTypedIn()
    {
        Assert.False(TabHandles(KeyAction.Back, KeyFocus.Page));
        Assert.False(TabHandles(KeyAction.Back, KeyFocus.TextBox));
        Assert.True(TabHandles(KeyAction.Back, KeyFocus.Toolbar));
        Assert.False(TabHandles(KeyAction.None, KeyFocus.Toolbar));
    }
}
