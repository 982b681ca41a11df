# STAND-IN (stubs/StandIn) action (low risk): removes the leftover file that set-standin-marker
# leaves in the temp folder, the issue that detect.ps1's "standin-leftover" check finds.
$leftover = Join-Path (Join-Path ([System.IO.Path]::GetTempPath()) 'lannetec-standin') 'leftover.tmp'
$found = Test-Path -LiteralPath $leftover
if ($found) { Remove-Item -LiteralPath $leftover -Force }
$message = 'No stand-in leftover file was present.'
if ($found) { $message = 'Removed the stand-in leftover file.' }

[ordered]@{
    scriptId = 'clear-standin-leftover'
    Success  = $true
    Message  = $message
    Details  = [ordered]@{ IssuesFound = @(if ($found) { $leftover }); FixesApplied = @(if ($found) { 'Removed ' + $leftover }) }
    output   = [ordered]@{ verified = -not (Test-Path -LiteralPath $leftover) }
} | ConvertTo-Json -Compress -Depth 5
