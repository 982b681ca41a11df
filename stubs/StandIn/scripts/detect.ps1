# STAND-IN (stubs/StandIn) detection script: two checks, each finding a file that set-standin-marker
# leaves in the temp folder and pointing at the action that fixes it: "standin-marker" (issue.flag,
# clear-standin-marker) and "standin-leftover" (leftover.tmp, clear-standin-leftover).
# Prints one JSON object: schemaVersion, scannedAt, durationMs, findings[], partialFailures[].
param([string]$EnabledCheckIds = '', [string]$ExcludedScriptIds = '')

$started = Get-Date
$enabled = @($EnabledCheckIds -split ',' | Where-Object { $_ })
$excluded = @($ExcludedScriptIds -split ',' | Where-Object { $_ })
$folder = Join-Path ([System.IO.Path]::GetTempPath()) 'lannetec-standin'
$checks = @{
    'standin-marker'   = @{ file = 'issue.flag'; scriptId = 'clear-standin-marker'; title = 'A stand-in issue marker is present' }
    'standin-leftover' = @{ file = 'leftover.tmp'; scriptId = 'clear-standin-leftover'; title = 'A stand-in leftover file is present' }
}
$findings = [System.Collections.Generic.List[object]]::new()
$failures = [System.Collections.Generic.List[object]]::new()

foreach ($checkId in $enabled) {
    $check = $checks[$checkId]
    if (-not $check) {
        $failures.Add([ordered]@{ checkId = $checkId; error = 'This check is not known to the stand-in bundle.' })
        continue
    }
    $path = Join-Path $folder $check.file
    if ($excluded -notcontains $check.scriptId -and (Test-Path -LiteralPath $path)) {
        $findings.Add([ordered]@{
            checkId  = $checkId
            scriptId = $check.scriptId
            severity = 'low'
            title    = $check.title
            evidence = [ordered]@{ path = $path; note = [string](Get-Content -LiteralPath $path -Raw) }
        })
    }
}

[ordered]@{
    schemaVersion   = '1.0'
    scannedAt       = (Get-Date).ToUniversalTime().ToString('o')
    durationMs      = [int]((Get-Date) - $started).TotalMilliseconds
    findings        = $findings
    partialFailures = $failures
} | ConvertTo-Json -Compress -Depth 5
