using TerminalManager.Services.Ai;

namespace TerminalManager.Tests.Ai;

public class CommandGuardTests
{
    /// <summary>
    /// The verdict and the risk level are separate: a read-only verdict can still carry a raised
    /// risk, and reading a secret file is Critical without any change.
    /// </summary>
    [Theory]
    [InlineData("ls -la /var/log", false, CommandVerdict.ReadOnly, CommandRiskLevel.ReadOnly, true)]
    [InlineData("rm -rf /var/www", true, CommandVerdict.NeedsApproval, CommandRiskLevel.Critical, false)]
    [InlineData("cat /etc/shadow", false, CommandVerdict.NeedsApproval, CommandRiskLevel.Critical, false)]
    [InlineData("systemctl restart nginx", true, CommandVerdict.NeedsApproval, CommandRiskLevel.Elevated, false)]
    // A read-only command the model calls a change is not run on its own either.
    [InlineData("df -h", true, CommandVerdict.ReadOnly, CommandRiskLevel.Elevated, false)]
    public void ShellCommandsGetTheirVerdict(string command, bool modelSaysMutates, CommandVerdict verdict,
        CommandRiskLevel risk, bool autoRun)
    {
        // Auto-run is switched on, so AutoRun is false only where the guard withholds it.
        var p = new ProposedCommand(command, "why", modelSaysMutates, autoRunSetting: true);
        Assert.Equal(verdict, p.Verdict);
        Assert.Equal(risk, p.Risk.Level);
        Assert.Equal(autoRun, p.AutoRun);
    }

    [Fact]
    public void AShellWithAShortOptionNeedsApprovalButItsVersionDoesNot()
    {
        // A shell or interpreter with a single-dash option needs approval, while its long
        // --version option stays read-only.
        Assert.Equal(CommandVerdict.NeedsApproval, AiCommandGuard.Classify("bash -v"));
        Assert.Equal(CommandVerdict.NeedsApproval, AiCommandGuard.Classify("python3 -h"));
        Assert.Equal(CommandVerdict.ReadOnly, AiCommandGuard.Classify("bash --version"));
    }

    [Theory]
    [InlineData("Get-Process | Sort-Object CPU -Descending | Select-Object -First 5", null)]
    [InlineData("Remove-Item C:\\inetpub\\wwwroot\\web.config", "secret")]
    [InlineData("Stop-Service W32Time", "not a classified")]
    [InlineData("Get-ChildItem; Remove-Item C:\\temp\\x", "chains")]
    [InlineData("Get-Process > C:\\temp\\p.txt", "redirects")]
    [InlineData("Get-Content C:\\logs\\app.log -Wait", "never returns")]
    [InlineData("Read-Host 'Name'", "interactive")]
    [InlineData("Get-Content $(Get-Item x)", "sub-expression")]
    public void PowerShellCommandsGetTheirReason(string command, string? reasonHas)
    {
        // Why gives null for a command that may run unasked, otherwise a reason; only a fragment
        // of that reason is checked.
        var why = PowerShellCommandGuard.Why(command);
        if (reasonHas == null) Assert.Null(why);
        else Assert.Contains(reasonHas, why);
    }

    [Fact]
    public void PowerShellVerdictsFeedTheRiskAndTheWait()
    {
        var forever = new ProposedCommand("Get-Content C:\\logs\\app.log -Wait", "follow", false, true, powerShell: true);
        Assert.True(forever.Interactive);
        Assert.Equal(CommandRiskLevel.Elevated, forever.Risk.Level);
        Assert.False(forever.AutoRun);
        var secret = new ProposedCommand("Get-Content $env:USERPROFILE\\.ssh\\id_rsa", "read", false, true, powerShell: true);
        Assert.Equal(CommandRiskLevel.Critical, secret.Risk.Level);
        var inspect = new ProposedCommand("Get-Service", "list", false, true, powerShell: true);
        Assert.True(inspect.AutoRun);
        // A read-only PowerShell command is prepared unchanged.
        Assert.Equal("Get-Service", AiCommandGuard.PrepareReadOnlyExecution("Get-Service", powerShell: true));
    }

    [Fact]
    public void RollbackPlanNeedsValidFilesAndASafeVerification()
    {
        // A change with one absolute file and a read-only verification has a rollback plan.
        Assert.True(new ProposedCommand("sed -i s/a/b/ /etc/app.conf", "edit", true, false,
            ["/etc/app.conf"], "nginx -t").HasRollbackPlan);
        // A relative path, a path with "..", and more than eight files give no checkpoint.
        Assert.Empty(AiChangeTransaction.ValidateFiles(["etc/app.conf", "/etc/../etc/passwd"]));
        // Nine files is one more than the limit of eight.
        Assert.Empty(AiChangeTransaction.ValidateFiles(Enumerable.Range(0, 9).Select(i => $"/etc/f{i}")));
        // A verification that changes something is dropped, and with it the plan.
        var unsafeCheck = new ProposedCommand("sed -i s/a/b/ /etc/app.conf", "edit", true, false,
            ["/etc/app.conf"], "systemctl restart nginx");
        // The restart is rejected as a verification, so VerificationCommand is null and there is
        // no plan.
        Assert.Null(unsafeCheck.VerificationCommand);
        Assert.False(unsafeCheck.HasRollbackPlan);
        Assert.False(AiChangeTransaction.IsSafeVerification("Restart-Service W3SVC", powerShell: true));
        Assert.True(AiChangeTransaction.IsSafeVerification("Test-Path C:\\inetpub\\wwwroot\\index.html", powerShell: true));
    }
}
