# Stand-in action (takes a parameter): writes the given note into the marker file in the temp
# folder, which is the issue that detect.ps1's "standin-marker" check then finds.
param([string]$Note = '')

$folder = Join-Path ([System.IO.Path]::GetTempPath()) 'lannetec-standin'
$marker = Join-Path $folder 'issue.flag'
New-Item -ItemType Directory -Force -Path $folder | Out-Null
Set-Content -LiteralPath $marker -Value $Note -NoNewline

[ordered]@{
    scriptId = 'set-standin-marker'
    Success  = $true
    Message  = "Wrote the stand-in issue marker with the note '$Note'."
    Details  = [ordered]@{ IssuesFound = @(); FixesApplied = @('Wrote ' + $marker) }
} | ConvertTo-Json -Compress -Depth 5
