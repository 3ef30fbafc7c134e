/*
 * Decides whether a proposed PowerShell action may run without confirmation, and wraps read-only
 * commands to run in a child process. CanAutoRun combines the action's own flags with IsReadOnly.
 * IsReadOnly rejects risky syntax, checks every pipeline stage against an allowlist of cmdlets,
 * then defers to the shared command guard. WrapIsolatedReadOnly passes the command as UTF-16
 * Base64 through -EncodedCommand and throws in the outer session when the child exits nonzero.
 */
using System.Text;
using System.Text.RegularExpressions;
namespace TerminalManager.Services.Ai;
internal static class RdpPowerShellPolicy {
 static readonly HashSet<string> ReadOnlyCmdlets=new(StringComparer.OrdinalIgnoreCase){"Compare-Object","ConvertTo-Csv","ConvertTo-Json","Format-Custom","Format-List","Format-Table","Format-Wide","Get-Acl","Get-ChildItem","Get-CimInstance","Get-Command","Get-ComputerInfo","Get-Content","Get-Counter","Get-Culture","Get-Date","Get-EventLog","Get-Item","Get-ItemProperty","Get-LocalGroup","Get-LocalUser","Get-Location","Get-NetIPAddress","Get-NetIPConfiguration","Get-NetRoute","Get-Process","Get-Service","Get-WinEvent","Group-Object","Measure-Command","Measure-Object","Resolve-Path","Select-Object","Sort-Object","Test-Connection","Test-NetConnection","Test-Path","Where-Object","Write-Output"};
 /// <summary>
 /// Matches Verb-Noun tokens that are not preceded by a word character or hyphen, so a parameter
 /// like -Name never matches, while a hyphenated argument such as my-file does and must then be
 /// allowlisted too.
 /// </summary>
 static readonly Regex Cmdlet=new(@"(?<![\w-])([A-Za-z]+-[A-Za-z][A-Za-z0-9-]*)\b",RegexOptions.Compiled|RegexOptions.CultureInvariant);
 internal static bool CanAutoRun(ProposedRdpAction action)=>action.Kind==RdpAiActionKind.PowerShell&&!action.Mutates&&!AiSecretRedactor.IsSensitiveSource(action.Text)&&IsReadOnly(action.Text);

 // The command runs in a separate child PowerShell process.
 internal static string WrapIsolatedReadOnly(string command,bool verification=false)=>$"$__braromexPs=Join-Path $env:SystemRoot 'System32\\WindowsPowerShell\\v1.0\\powershell.exe'; & $__braromexPs -NoLogo -NoProfile -NonInteractive -EncodedCommand '{Convert.ToBase64String(Encoding.Unicode.GetBytes(verification?$"$ErrorActionPreference='Stop'; $global:LASTEXITCODE=$null; $__v=@(& {{ {command} }}); $__ok=$? -and ($null -eq $LASTEXITCODE -or $LASTEXITCODE -eq 0) -and -not ($__v.Count -eq 1 -and $__v[0] -is [bool] -and -not $__v[0]); $__v | Out-Host; if(-not $__ok){{exit 1}}":$"$ErrorActionPreference='Stop'; & {{ {command} }}; if(-not $? -or ($null -ne $LASTEXITCODE -and $LASTEXITCODE -ne 0)){{exit 1}}"))}'; if($LASTEXITCODE -ne 0){{throw 'FenneNex isolated read-only command failed'}}";
 internal static bool IsReadOnly(string command) {
  // Rejects statement separators, redirection, escapes, static member access, dot-sourcing,
  // subexpressions and any grouping, so only plain pipelines reach the cmdlet scan.
  if(string.IsNullOrWhiteSpace(command)||command.Contains('\n')||command.Contains('\r')||command.Contains(';')||command.Contains('>')||command.Contains('<')||command.Contains('&')||command.Contains('`')||command.Contains("::",StringComparison.Ordinal)||command.Contains(". ",StringComparison.Ordinal)||command.Contains("$(",StringComparison.Ordinal)||command.Contains("@(",StringComparison.Ordinal)||command.IndexOfAny(['(',')','{','}'])>=0)return false;
  // Token, not substring: "get-childitem" must never ride inside "Get-ChildItemX".
  foreach(string stage in command.Split('|')) {
   // "Get-Process | Sort-Object CPU" passes both stages, but "Get-Process | Stop-Process" fails on
   // the second; a stage with no cmdlet, such as a bare path, also fails.
   var matches=Cmdlet.Matches(stage); if(matches.Count==0||!matches.All(m=>ReadOnlyCmdlets.Contains(m.Groups[1].Value)))return false;
   // Parentheses were already rejected above, so any non-blank text before the first cmdlet fails
   // the stage.
   string prefix=stage[..matches[0].Index].Trim(); if(prefix.Length>0&&prefix.Any(ch=>ch!='('))return false;
  }
  return PowerShellCommandGuard.Why(command)==null;
 }
}
