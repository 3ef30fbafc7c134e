using System.Text.RegularExpressions;

namespace TerminalManager.Services.Ai;

/// <summary>
/// The PowerShell counterpart of <see cref="AiCommandGuard.Why"/>: null when a command is a
/// one-line pipeline of classified inspection cmdlets, otherwise the reason it needs approval.
/// Assess and NeverReturns read the reason text, so reasons about secrets name "secret", device
/// access "device", and commands that wait or never end say so.
/// </summary>
public static class PowerShellCommandGuard
{
    /// <summary>
    /// PowerShell matches cmdlets, parameters and paths without regard to case, so every pattern
    /// ignores case too.
    /// </summary>
    private const RegexOptions Options = RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase;

    // Inspection cmdlets whose usual arguments neither change nor start anything.
    private static readonly HashSet<string> ReadOnlyCmdlets = new(StringComparer.OrdinalIgnoreCase)
    {
        "Compare-Object", "ConvertTo-Csv", "ConvertTo-Json", "ConvertTo-Html", "ConvertTo-Xml", "Format-Custom",
        "Format-List", "Format-Table", "Format-Wide", "Get-Acl", "Get-Alias", "Get-ChildItem", "Get-CimInstance",
        "Get-Command", "Get-ComputerInfo", "Get-Content", "Get-Counter", "Get-Culture", "Get-Date", "Get-Disk",
        "Get-DnsClientServerAddress", "Get-EventLog", "Get-ExecutionPolicy", "Get-FileHash", "Get-Help", "Get-HotFix",
        "Get-Host", "Get-Item", "Get-ItemProperty", "Get-ItemPropertyValue", "Get-LocalGroup", "Get-LocalGroupMember",
        "Get-LocalUser", "Get-Location", "Get-Member", "Get-Module", "Get-NetAdapter", "Get-NetFirewallRule",
        "Get-NetIPAddress", "Get-NetIPConfiguration", "Get-NetRoute", "Get-NetTCPConnection", "Get-Partition",
        "Get-PhysicalDisk", "Get-Process", "Get-PSDrive", "Get-ScheduledTask", "Get-Service", "Get-SmbShare",
        "Get-TimeZone", "Get-Uptime", "Get-Volume", "Get-WinEvent", "Get-WindowsFeature", "Group-Object",
        "Measure-Object", "Out-String", "Resolve-DnsName", "Resolve-Path", "Select-Object", "Select-String",
        "Sort-Object", "Split-Path", "Join-Path", "Test-Connection", "Test-NetConnection", "Test-Path",
        "Where-Object", "Write-Output",
    };

    // Common aliases of the cmdlets above; any other bare word is an unclassified program.
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["dir"] = "Get-ChildItem", ["ls"] = "Get-ChildItem", ["gci"] = "Get-ChildItem", ["cat"] = "Get-Content",
        ["gc"] = "Get-Content", ["type"] = "Get-Content", ["ps"] = "Get-Process", ["gps"] = "Get-Process",
        ["gsv"] = "Get-Service", ["gi"] = "Get-Item", ["gp"] = "Get-ItemProperty", ["pwd"] = "Get-Location",
        ["gl"] = "Get-Location", ["select"] = "Select-Object", ["where"] = "Where-Object", ["?"] = "Where-Object",
        ["sort"] = "Sort-Object", ["ft"] = "Format-Table", ["fl"] = "Format-List", ["fw"] = "Format-Wide",
        ["measure"] = "Measure-Object", ["group"] = "Group-Object", ["sls"] = "Select-String", ["gcm"] = "Get-Command",
        ["gm"] = "Get-Member", ["echo"] = "Write-Output", ["write"] = "Write-Output", ["hostname"] = "hostname",
        ["whoami"] = "whoami", ["ipconfig"] = "ipconfig", ["systeminfo"] = "systeminfo",
    };

    // Native programs that only report.
    private static readonly HashSet<string> ReadOnlyPrograms = new(StringComparer.OrdinalIgnoreCase)
    {
        "hostname", "whoami", "ipconfig", "systeminfo", "tasklist", "ver", "nslookup", "tracert", "route",
    };

    private static readonly Regex Secrets = new(
        @"Get-Credential|ConvertFrom-SecureString|Export-PfxCertificate|Export-Certificate|Get-Secret\b|Unprotect-CmsMessage|" +
        @"\\config\\(SAM|SECURITY|SYSTEM)\b|\.ssh[\\/]|id_(rsa|ed25519|ecdsa|dsa)\b|\.pfx\b|\.p12\b|\.pem\b|\.key\b|" +
        @"web\.config|unattend\.xml|sysprep\.xml|ConsoleHost_history|\.git-credentials|\.aws[\\/]|\.kube[\\/]|" +
        @"Cert:\\|HKLM:\\SECURITY|HKLM:\\SAM|Microsoft\\Protect|Microsoft\\Credentials|\$env:\w*(KEY|TOKEN|SECRET|PASS)",
        Options);

    private static readonly Regex Devices = new(@"\\\\\.\\|PhysicalDrive|\bRaw\b.*\bDisk\b|\\Device\\", Options);

    private static readonly Regex Interactive = new(
        @"\b(Read-Host|Enter-PSSession|Start-Transcript|Wait-Event|Wait-Process|Wait-Job|Pause|Out-GridView|Get-Credential|Show-Command|Invoke-Item)\b|" +
        @"^\s*(powershell|pwsh|cmd|notepad|ssh|telnet|ftp|diskpart|netsh|wmic)(\.exe)?\s*$",
        Options);

    private static readonly Regex Forever = new(
        @"\bGet-Content\b.*\s-(Wait|Tail\s+\S+\s+-Wait)\b|\bTest-Connection\b.*\s-(Continuous|Repeat)\b|\bping(\.exe)?\b.*\s-t\b|\bGet-Counter\b.*\s-Continuous\b|\bwhile\s*\(\s*\$true\s*\)|\bfor\s*\(\s*;\s*;\s*\)",
        Options);

    /// <summary>
    /// This takes the first token of a stage and skips one leading "(", so "(Get-Date)" yields
    /// "Get-Date". The token ends at whitespace, a paren, a brace or a pipe.
    /// </summary>
    private static readonly Regex Word = new(@"^\s*\(?\s*([^\s(){}|]+)", Options);

    // Arguments that turn a reading cmdlet into a writing or executing one.
    private static readonly Regex WritingArgs = new(
        @"\s-(OutFile|OutVariable|PipelineVariable|Credential|ComputerName|Session|CimSession|Invoke|ScriptBlock|Stream)\b|\bInvoke-|\bStart-Process\b|\.(Invoke|Kill|Delete|Stop|Start|Set\w*)\s*\(",
        Options);

    public static string? Why(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) return "empty command";
        var trimmed = command.Trim();
        if (trimmed.Contains('\n') || trimmed.Contains('\r')) return "more than one line";
        if (AiCommandGuard.ContainsTerminalControlCharacter(trimmed)) return "contains a terminal control character";
        // Secrets and devices come first so Assess rates them by their nature, not by their form.
        if (Secrets.IsMatch(trimmed)) return "reads a location that may hold secrets";
        if (Devices.IsMatch(trimmed)) return "touches a raw device";
        // This runs before Interactive so that a command matching both gets the reason that says
        // it never returns, which is the text NeverReturns reads.
        if (Forever.IsMatch(trimmed)) return "loops forever or never returns on its own";
        if (Interactive.IsMatch(trimmed)) return "opens an interactive prompt or session that waits for the user";
        // Statement separators, redirection, script blocks, sub-expressions, call and dot-source
        // operators, static .NET calls and the backtick escape can hide a second command.
        if (trimmed.Contains(';') || trimmed.Contains('&') || trimmed.Contains('`')) return "chains more than one command";
        if (trimmed.Contains('>') || trimmed.Contains('<')) return "redirects output to a file";
        if (trimmed.Contains('{') || trimmed.Contains('}')) return "uses a script block, so what runs is not what is written here";
        if (trimmed.Contains("$(", StringComparison.Ordinal) || trimmed.Contains("@(", StringComparison.Ordinal))
            return "uses a sub-expression, so what runs is not what is written here";
        if (trimmed.Contains("::", StringComparison.Ordinal)) return "calls .NET directly";
        // ". " dot-sources a script into the session, and ".\" runs a script from the current
        // folder.
        if (trimmed.StartsWith(". ", StringComparison.Ordinal) || trimmed.StartsWith(".\\", StringComparison.Ordinal))
            return "runs a script";
        // This runs after the structural checks, so it judges only flat pipelines that contain no
        // blocks or sub-expressions.
        if (WritingArgs.IsMatch(trimmed)) return "an argument here can write, run code or reach another computer";
        foreach (var stage in SplitPipeline(trimmed))
        {
            // A leading, trailing or doubled '|' leaves an empty stage here.
            if (stage.Length == 0) return "empty pipeline segment";
            var first = Word.Match(stage);
            // This fails when a stage has no token at all, for example a stage that is only "(".
            if (!first.Success) return "empty pipeline segment";
            // A quoted command name such as 'whoami' still runs that command, so quotes are
            // stripped before the lookup.
            var name = first.Groups[1].Value.Trim('\'', '"');
            if (name.StartsWith('$')) return "uses a variable as a command";
            // This removes the four characters of ".exe", so "whoami.exe" is looked up as
            // "whoami".
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
            // Native programs map to themselves here, so only cmdlets change name; either kind
            // must then be in one of the two read-only sets.
            if (Aliases.TryGetValue(name, out var full)) name = full;
            if (!ReadOnlyCmdlets.Contains(name) && !ReadOnlyPrograms.Contains(name))
                return "'" + name + "' is not a classified read-only PowerShell command";
        }
        // Null means every stage names a classified command, so the command needs no approval.
        return null;
    }

    // Splits at '|' outside quotes; "||" leaves an empty stage, which Why refuses.
    private static IEnumerable<string> SplitPipeline(string command)
    {
        var start = 0;
        var quote = '\0';
        for (var i = 0; i < command.Length; i++)
        {
            var ch = command[i];
            // Backticks were already refused, so no escape can end a quote early. A doubled quote
            // such as 'it''s' closes and reopens, and the quote state still comes out right.
            if (quote != '\0')
            {
                if (ch == quote) quote = '\0';
                continue;
            }
            if (ch is '"' or '\'') quote = ch;
            else if (ch == '|')
            {
                // For example, "Get-Process | Select-String 'a|b'" gives two stages, because the
                // quoted '|' does not split.
                yield return command[start..i].Trim();
                start = i + 1;
            }
        }
        // An unclosed quote keeps the rest of the text in this last stage.
        yield return command[start..].Trim();
    }
}
