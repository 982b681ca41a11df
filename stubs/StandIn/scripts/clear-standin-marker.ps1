# STAND-IN (stubs/StandIn) action (low risk): removes the marker file that set-standin-marker leaves in the temp
# folder, the issue that detect.ps1's "standin-marker" check finds.
$marker = Join-Path (Join-Path ([System.IO.Path]::GetTempPath()) 'lannetec-standin') 'issue.flag'
$found = Test-Path -LiteralPath $marker
if ($found) { Remove-Item -LiteralPath $marker -Force }
$message = 'No stand-in issue marker was present.'
if ($found) { $message = 'Removed the stand-in issue marker.' }

[ordered]@{
    scriptId = 'clear-standin-marker'
    Success  = $true
    Message  = $message
    Details  = [ordered]@{ IssuesFound = @(if ($found) { $marker }); FixesApplied = @(if ($found) { 'Removed ' + $marker }) }
    output   = [ordered]@{ verified = -not (Test-Path -LiteralPath $marker) }
} | ConvertTo-Json -Compress -Depth 5
