/*
 * Builds PowerShell scripts that run a change behind a file checkpoint, undo it, and delete the
 * checkpoint. Create picks a unique folder name under TEMP and numbered snapshot names. Wrap,
 * Rollback and Cleanup derive the same folder from that checkpoint, so they must all be given the
 * same one. Wrap snapshots the files, runs the change, prints per-file diffs and verifies in a
 * child process; Rollback restores the snapshots and verifies again.
 */
using System.Text.RegularExpressions;
namespace TerminalManager.Services.Ai;
internal static class RdpPowerShellTransaction {
 /// <summary>
 /// Besides read-only pipelines, this allows only a bare config test such as "nginx -t" or
 /// "sshd.exe -T"; any extra argument fails the anchored pattern.
 /// </summary>
 internal static bool IsSafeVerification(string command)=>!string.IsNullOrWhiteSpace(command)&&!command.Contains('\n')&&!command.Contains('\r')&&(RdpPowerShellPolicy.IsReadOnly(command.Trim())||Regex.IsMatch(command.Trim(),@"^(nginx|httpd|apachectl|sshd)(?:\.exe)?\s+-(t|T)$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant));
 static string Verify(string command)=>RdpPowerShellPolicy.WrapIsolatedReadOnly(command,true);
 /// <summary>
 /// Snapshot names come from list position: the first file becomes 00.original and the eleventh
 /// becomes 10.original.
 /// </summary>
 internal static RdpRollbackCheckpoint Create(ProposedRdpAction action)=>new(action,$"FenneNex-AI-{Guid.NewGuid():N}",action.AffectedFiles.Select((path,i)=>(path,$"{i:D2}.original")).ToArray(),action.VerificationCommand);
 /// <summary>
 /// If any snapshot fails, the partly filled folder is deleted and the error is rethrown before the
 /// change runs. The change counts as failed on a false $?, a nonzero exit code, or a single false
 /// boolean output.
 /// </summary>
 internal static string Wrap(string command,RdpRollbackCheckpoint cp)=>$"$ErrorActionPreference='Stop'; $b=Join-Path $env:TEMP {Q(cp.Directory)}; New-Item -ItemType Directory -Path $b -Force | Out-Null; try{{ {string.Join("; ",cp.Files.Select(x=>$"$__src=Get-Item -LiteralPath {Q(x.Path)} -Force; if($__src.PSIsContainer -or ($__src.Attributes -band [IO.FileAttributes]::ReparsePoint)){{throw 'FenneNex refuses to snapshot a directory or reparse point'}}; Copy-Item -LiteralPath {Q(x.Path)} -Destination (Join-Path $b {Q(x.Snapshot)}) -Force"))} }}catch{{Remove-Item -LiteralPath $b -Recurse -Force -ErrorAction SilentlyContinue; throw}}; Write-Host 'FenneNex checkpoint saved'; $global:LASTEXITCODE=$null; $__change=@(& {{ {command} }}); $__changeOk=$? -and ($null -eq $LASTEXITCODE -or $LASTEXITCODE -eq 0) -and -not ($__change.Count -eq 1 -and $__change[0] -is [bool] -and -not $__change[0]); $__change | Out-Host; if(-not $__changeOk){{throw 'FenneNex change command failed'}}; {string.Join("; ",cp.Files.Select(x=>$"$__cur=Get-Item -LiteralPath {Q(x.Path)} -Force; if($__cur.PSIsContainer -or ($__cur.Attributes -band [IO.FileAttributes]::ReparsePoint)){{throw 'FenneNex refuses to diff a directory or reparse point'}}; Write-Host '--- {Escape(x.Path)}'; Compare-Object @(Get-Content -LiteralPath (Join-Path $b {Q(x.Snapshot)})) @(Get-Content -LiteralPath {Q(x.Path)})"))}; Write-Host 'FenneNex verification'; {Verify(cp.VerificationCommand)}; Write-Host 'FenneNex verification success: True'";
 /// <summary>
 /// Each snapshot is copied to a sibling temp file first, so the target is removed only once its
 /// replacement exists. The checkpoint folder is deleted only after verification succeeds, because
 /// a failure throws first.
 /// </summary>
 internal static string Rollback(RdpRollbackCheckpoint cp)=>$"$ErrorActionPreference='Stop'; $b=Join-Path $env:TEMP {Q(cp.Directory)}; {string.Join("; ",cp.Files.Select(x=>{string tmp=$".fennenex-restore-{Guid.NewGuid():N}";return $"$__dst=Get-Item -LiteralPath {Q(x.Path)} -Force -ErrorAction SilentlyContinue; if($__dst -and $__dst.PSIsContainer -and -not ($__dst.Attributes -band [IO.FileAttributes]::ReparsePoint)){{throw 'FenneNex refuses to replace a directory'}}; $__tmp=Join-Path (Split-Path -LiteralPath {Q(x.Path)} -Parent) {Q(tmp)}; Copy-Item -LiteralPath (Join-Path $b {Q(x.Snapshot)}) -Destination $__tmp -Force; if($__dst){{Remove-Item -LiteralPath {Q(x.Path)} -Force}}; Move-Item -LiteralPath $__tmp -Destination {Q(x.Path)} -Force";}))}; Write-Host 'FenneNex rollback restored original files'; {Verify(cp.VerificationCommand)}; Remove-Item -LiteralPath $b -Recurse -Force; Write-Host 'FenneNex rollback verification success: True'";
 internal static string Cleanup(RdpRollbackCheckpoint cp)=>$"$b=Join-Path $env:TEMP {Q(cp.Directory)}; if(Test-Path -LiteralPath $b){{Remove-Item -LiteralPath $b -Recurse -Force}}; if(Test-Path -LiteralPath $b){{throw 'FenneNex checkpoint cleanup failed'}}; Write-Host 'FenneNex checkpoint removed'";
 internal static string Shutdown(IEnumerable<RdpRollbackCheckpoint> checkpoints)=>string.Join("; ",checkpoints.Select(Cleanup))+"; exit";
 /// <summary>
 /// Produces a single-quoted literal by doubling ASCII and typographic single quotes, which
 /// PowerShell also treats as quotes; O'Brien becomes 'O''Brien'.
 /// </summary>
 static string Q(string value)=>"'"+Escape(value)+"'"; static string Escape(string value)=>value.Replace("'","''").Replace("‘","‘‘").Replace("’","’’").Replace("‚","‚‚").Replace("‛","‛‛");
}
