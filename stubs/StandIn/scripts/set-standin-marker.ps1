# STAND-IN (stubs/StandIn) action (takes a parameter): writes the given note into the marker file in
# the temp folder, and a leftover file beside it: the issues that detect.ps1's "standin-marker" and
# "standin-leftover" checks then find.
param([string]$Note = '')

$folder = Join-Path ([System.IO.Path]::GetTempPath()) 'lannetec-standin'
$marker = Join-Path $folder 'issue.flag'
New-Item -ItemType Directory -Force -Path $folder | Out-Null
$leftover = Join-Path $folder 'leftover.tmp'
Set-Content -LiteralPath $marker -Value $Note -NoNewline
Set-Content -LiteralPath $leftover -Value $Note -NoNewline

[ordered]@{
    scriptId = 'set-standin-marker'
    Success  = $true
    Message  = "Wrote the stand-in issue marker with the note '$Note'."
    Details  = [ordered]@{ IssuesFound = @(); FixesApplied = @('Wrote ' + $marker, 'Wrote ' + $leftover) }
} | ConvertTo-Json -Compress -Depth 5
