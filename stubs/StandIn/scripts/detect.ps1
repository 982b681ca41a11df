# Stand-in detection script: one check, "standin-marker", which finds the marker file that
# set-standin-marker leaves in the temp folder and points at clear-standin-marker to fix it.
# Prints one JSON object: schemaVersion, scannedAt, durationMs, findings[], partialFailures[].
param([string]$EnabledCheckIds = '', [string]$ExcludedScriptIds = '')

$started = Get-Date
$enabled = @($EnabledCheckIds -split ',' | Where-Object { $_ })
$excluded = @($ExcludedScriptIds -split ',' | Where-Object { $_ })
$marker = Join-Path (Join-Path ([System.IO.Path]::GetTempPath()) 'lannetec-standin') 'issue.flag'
$findings = [System.Collections.Generic.List[object]]::new()
$failures = [System.Collections.Generic.List[object]]::new()

foreach ($checkId in $enabled) {
    if ($checkId -ne 'standin-marker') {
        $failures.Add([ordered]@{ checkId = $checkId; error = 'This check is not known to the stand-in bundle.' })
        continue
    }
    if ($excluded -notcontains 'clear-standin-marker' -and (Test-Path -LiteralPath $marker)) {
        $findings.Add([ordered]@{
            checkId  = 'standin-marker'
            scriptId = 'clear-standin-marker'
            severity = 'low'
            title    = 'A stand-in issue marker is present'
            evidence = [ordered]@{ path = $marker; note = [string](Get-Content -LiteralPath $marker -Raw) }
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
