using System.Text.RegularExpressions;

namespace TerminalManager.Services.Ai;

/// <summary>
/// The scripts around a change the terminal agent makes to declared files: a snapshot of each file
/// into a private folder on the host before the change, a diff after it, a restore on rollback and
/// the removal of the folder. Each is one line for bash, or for PowerShell on a WinRM shell. The
/// markers they print are split in the script text, so the shell's echo of a script never looks
/// like its result.
/// </summary>
public static class AiChangeTransaction
{
    internal const string SavedMarker = "AI checkpoint saved";
    internal const string RestoredMarker = "AI checkpoint restored";
    internal const string RemovedMarker = "AI checkpoint removed";
    internal const string DiffBegin = "AI diff begin";
    internal const string DiffEnd = "AI diff end";
    private const int MaxFiles = 8;

    // Checks that only test a configuration and change nothing, though the command guard cannot
    // classify the tool.
    private static readonly Regex ConfigCheck = new(
        @"^(?:sudo\s+-n\s+)?(?:(?:nginx|httpd|apachectl|apache2ctl|sshd|haproxy)(?:\.exe)?\s+-(?:t|T)|(?:apachectl|apache2ctl)\s+configtest|visudo\s+-c|named-checkconf|postfix\s+check|nginx\s+-t\s+-c\s+/[\w./\-]+)$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Keeps the absolute paths (POSIX, or a Windows drive path) without "." or ".." segments,
    /// line breaks or control characters, without repeats. More than eight paths give an empty list,
    /// so no checkpoint is made.
    /// </summary>
    public static IReadOnlyList<string> ValidateFiles(IEnumerable<string>? paths)
    {
        if (paths == null) return [];
        string[] validated = [.. paths.Where(x => x != null).Select(x => x.Trim())
            .Where(x => x.Length > 1 && x.Length <= 1024 &&
                        (x[0] == '/' || (x.Length > 2 && char.IsAsciiLetter(x[0]) && x[1] == ':' && x[2] is '\\' or '/')) &&
                        !x.EndsWith('/') && !x.EndsWith('\\') &&
                        !AiCommandGuard.ContainsTerminalControlCharacter(x) &&
                        !x.Any(char.IsControl) &&
                        !x.Split('/', '\\').Any(segment => segment is "." or ".."))
            .Distinct(StringComparer.Ordinal)];
        return validated.Length is > 0 and <= MaxFiles ? validated : [];
    }

    /// <summary>
    /// A verification must be one line that the guard of the shell finds read-only, or a plain
    /// configuration test such as <c>nginx -t</c>.
    /// </summary>
    public static bool IsSafeVerification(string? command, bool powerShell)
    {
        if (string.IsNullOrWhiteSpace(command)) return false;
        var trimmed = command.Trim();
        if (trimmed.Contains('\n') || trimmed.Contains('\r')) return false;
        if (powerShell ? PowerShellCommandGuard.Why(trimmed) == null : AiCommandGuard.Why(trimmed) == null) return true;
        return ConfigCheck.IsMatch(trimmed);
    }

    /// <summary>A checkpoint for a proposal with a rollback plan; nothing is saved until <see cref="Snapshot"/> runs.</summary>
    internal static AiRollbackCheckpoint Create(ProposedCommand proposal, bool powerShell) =>
        new(proposal, $"tm-ai-{Guid.NewGuid():N}",
            proposal.AffectedFiles.Select((path, i) => (path, $"{i:D2}")).ToArray(),
            proposal.VerificationCommand ?? throw new InvalidOperationException("The change has no verification command."),
            powerShell);

    /// <summary>
    /// Copies each declared file into the new folder, or notes that it does not exist yet. A
    /// directory or symbolic link is refused, and a failed snapshot removes the folder again.
    /// </summary>
    internal static string Snapshot(AiRollbackCheckpoint cp) => cp.PowerShell
        ? $"$b=Join-Path $env:TEMP {PsQ(cp.Directory)}; New-Item -ItemType Directory -Path $b -ErrorAction Stop | Out-Null; try {{ " +
          string.Join("; ", cp.Files.Select(f =>
              $"$s=Get-Item -LiteralPath {PsQ(f.Path)} -Force -ErrorAction SilentlyContinue; " +
              $"if($s -and ($s.PSIsContainer -or ($s.Attributes -band [IO.FileAttributes]::ReparsePoint))){{throw 'not a plain file: {PsEscape(f.Path)}'}}; " +
              $"if($s){{Copy-Item -LiteralPath {PsQ(f.Path)} -Destination (Join-Path $b '{f.Snapshot}.original') -ErrorAction Stop}}" +
              $"else{{New-Item -ItemType File -Path (Join-Path $b '{f.Snapshot}.absent') -ErrorAction Stop | Out-Null}}")) +
          $" }} catch {{ Remove-Item -LiteralPath $b -Recurse -Force -ErrorAction SilentlyContinue; throw }}; {PsSay(SavedMarker)}"
        : $"d={Q("/tmp/" + cp.Directory)}; mkdir -m 700 -- \"$d\" && {{ " +
          string.Join(" && ", cp.Files.Select(f =>
              $"if [ -L {Q(f.Path)} ] || [ -d {Q(f.Path)} ]; then false; " +
              $"elif [ -e {Q(f.Path)} ]; then cp -p -- {Q(f.Path)} \"$d/{f.Snapshot}.original\"; " +
              $"else : > \"$d/{f.Snapshot}.absent\"; fi")) +
          $"; }} && {Say(SavedMarker)} || {{ rm -rf -- \"$d\"; false; }}";

    /// <summary>Prints a unified diff of each declared file against its snapshot between two markers.</summary>
    internal static string Diff(AiRollbackCheckpoint cp) => cp.PowerShell
        ? $"$b=Join-Path $env:TEMP {PsQ(cp.Directory)}; {PsSay(DiffBegin)}; " +
          string.Join("; ", cp.Files.Select(f =>
              $"Write-Output '--- {PsEscape(f.Path)}'; $o=Join-Path $b '{f.Snapshot}.original'; " +
              $"$old=if(Test-Path -LiteralPath $o){{@(Get-Content -LiteralPath $o)}}else{{@()}}; " +
              $"$new=if(Test-Path -LiteralPath {PsQ(f.Path)}){{@(Get-Content -LiteralPath {PsQ(f.Path)})}}else{{@()}}; " +
              "Compare-Object $old $new | ForEach-Object { $(if($_.SideIndicator -eq '=>'){'+'}else{'-'}) + $_.InputObject }")) +
          $"; {PsSay(DiffEnd)}"
        : $"d={Q("/tmp/" + cp.Directory)}; {Say(DiffBegin)}; " +
          string.Join("; ", cp.Files.Select(f =>
              $"if [ -e \"$d/{f.Snapshot}.original\" ]; then diff -u -- \"$d/{f.Snapshot}.original\" {Q(f.Path)}; " +
              $"elif [ -e {Q(f.Path)} ]; then diff -u -- /dev/null {Q(f.Path)}; fi")) +
          $"; {Say(DiffEnd)}";

    /// <summary>
    /// Puts each snapshot back by copying it beside the target and moving it over, and removes a
    /// file that did not exist before the change.
    /// </summary>
    internal static string Restore(AiRollbackCheckpoint cp) => cp.PowerShell
        ? $"$ErrorActionPreference='Stop'; $b=Join-Path $env:TEMP {PsQ(cp.Directory)}; " +
          string.Join("; ", cp.Files.Select(f =>
              $"$o=Join-Path $b '{f.Snapshot}.original'; if(Test-Path -LiteralPath $o){{" +
              $"$t=Join-Path (Split-Path -LiteralPath {PsQ(f.Path)} -Parent) '.tm-ai-restore-{Guid.NewGuid():N}'; " +
              $"Copy-Item -LiteralPath $o -Destination $t -Force; Move-Item -LiteralPath $t -Destination {PsQ(f.Path)} -Force}}" +
              $"elseif(Test-Path -LiteralPath (Join-Path $b '{f.Snapshot}.absent')){{Remove-Item -LiteralPath {PsQ(f.Path)} -Force -ErrorAction SilentlyContinue}}" +
              "else{throw 'the checkpoint is incomplete'}")) +
          $"; {PsSay(RestoredMarker)}"
        : $"d={Q("/tmp/" + cp.Directory)}; [ -d \"$d\" ] && " +
          string.Join(" && ", cp.Files.Select(f =>
              $"if [ -e \"$d/{f.Snapshot}.original\" ]; then " +
              $"t=\"$(dirname -- {Q(f.Path)})/.tm-ai-restore-{Guid.NewGuid():N}\" && cp -p -- \"$d/{f.Snapshot}.original\" \"$t\" && mv -f -- \"$t\" {Q(f.Path)}; " +
              $"elif [ -e \"$d/{f.Snapshot}.absent\" ]; then rm -f -- {Q(f.Path)}; else false; fi")) +
          $" && {Say(RestoredMarker)}";

    /// <summary>Removes the checkpoint folders and checks that they are gone.</summary>
    internal static string Cleanup(IReadOnlyCollection<AiRollbackCheckpoint> checkpoints, bool powerShell) => powerShell
        ? string.Join("; ", checkpoints.Select(cp =>
              $"$b=Join-Path $env:TEMP {PsQ(cp.Directory)}; if(Test-Path -LiteralPath $b){{Remove-Item -LiteralPath $b -Recurse -Force}}")) +
          $"; {PsSay(RemovedMarker)}"
        : $"rm -rf -- {string.Join(" ", checkpoints.Select(cp => Q("/tmp/" + cp.Directory)))} && {Say(RemovedMarker)}";

    /// <summary>The text between the diff markers of a <see cref="Diff"/> run's output.</summary>
    internal static string DiffText(string output)
    {
        var begin = output.LastIndexOf(DiffBegin, StringComparison.Ordinal);
        if (begin < 0) return "";
        begin += DiffBegin.Length;
        var end = output.IndexOf(DiffEnd, begin, StringComparison.Ordinal);
        return (end < 0 ? output[begin..] : output[begin..end]).Trim('\r', '\n');
    }

    // A marker is printed from two quoted halves, so the echoed script never holds it whole.
    private static string Say(string marker)
    {
        var cut = marker.LastIndexOf(' ');
        return $"echo '{marker[..cut]}''{marker[cut..]}'";
    }

    private static string PsSay(string marker)
    {
        var cut = marker.LastIndexOf(' ');
        return $"Write-Output ('{marker[..cut]}'+'{marker[cut..]}')";
    }

    // POSIX single quotes: each embedded quote closes, adds an escaped quote and reopens.
    private static string Q(string value) => "'" + value.Replace("'", "'\"'\"'") + "'";

    private static string PsQ(string value) => "'" + PsEscape(value) + "'";

    private static string PsEscape(string value) =>
        value.Replace("'", "''").Replace("‘", "‘‘").Replace("’", "’’").Replace("‚", "‚‚").Replace("‛", "‛‛");
}
