# STAND-IN (stubs/StandIn) action (high risk, so the program asks for consent first): deletes the stand-in's whole
# folder in the temp folder.
$folder = Join-Path ([System.IO.Path]::GetTempPath()) 'lannetec-standin'
$found = Test-Path -LiteralPath $folder
if ($found) { Remove-Item -LiteralPath $folder -Recurse -Force }

[ordered]@{
    scriptId = 'reset-standin-folder'
    Success  = -not (Test-Path -LiteralPath $folder)
    Message  = "Reset the stand-in folder $folder."
    Details  = [ordered]@{ IssuesFound = @(); FixesApplied = @(if ($found) { 'Deleted ' + $folder }) }
} | ConvertTo-Json -Compress -Depth 5
