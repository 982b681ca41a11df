using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuataLix.Models;

namespace QuataLix.Services
{
    /// <summary>
    /// Runs the bundle's scanner script as the launcher's post-fix
    /// re-diagnose step and parses its findings.
    /// </summary>
    public class DetectionService
    {
        private readonly LauncherBundleService _bundleService;
        private readonly PowerShellService _powerShellService;

        public DetectionService(
            LauncherBundleService bundleService,
            PowerShellService powerShellService)
        {
            _bundleService = bundleService;
            _powerShellService = powerShellService;
        }

        /// <summary>
        /// Invokes the scanner with the enabled check IDs and the script IDs
        /// to exclude, both passed as comma-joined parameters.
        ///
        /// When <paramref name="preFetchedScannerScript"/> is non-empty it is
        /// used as-is; otherwise the loaded bundle's detection script is used.
        ///
        /// Returns null when there's nothing sensible to scan with — no checks
        /// selected, no scanner script available, the run was cancelled, it
        /// produced no output, or its output could not be parsed. Callers
        /// treat null as "skip the post-fix scan" rather than an error.
        /// </summary>
        public async Task<DetectionResult?> ScanAsync(
            System.Collections.Generic.IReadOnlyCollection<string> enabledCheckIds,
            System.Collections.Generic.IReadOnlyCollection<string>? excludedActionIds = null,
            CancellationToken cancellationToken = default,
            string? preFetchedScannerScript = null)
        {
            // A null collection is treated the same as an empty one. With no checks, the scanner
            // has nothing to run, so no process is started.
            if (enabledCheckIds == null || enabledCheckIds.Count == 0)
            {
                PostFixScanLog.Write("DetectionService.ScanAsync: enabledCheckIds is empty -> null");
                return null;
            }

            // A caller-provided script takes precedence. A null or empty string falls through to
            // the bundle's detection script instead.
            var scannerSource = preFetchedScannerScript;
            if (string.IsNullOrEmpty(scannerSource))
            {
                scannerSource = _bundleService.DetectionScript;
                if (string.IsNullOrEmpty(scannerSource))
                {
                    PostFixScanLog.Write("DetectionService.ScanAsync: no verified bundle / empty detection script — skipping post-fix scan");
                    return null;
                }
                PostFixScanLog.Write($"DetectionService.ScanAsync: using bundle scanner ({scannerSource.Length} chars)");
            }
            else
            {
                PostFixScanLog.Write($"DetectionService.ScanAsync: using caller-provided scanner script ({scannerSource.Length} chars)");
            }

            // Comma-joined IDs, not a List<string>.
            var joinedEnabledCheckIds = string.Join(",", enabledCheckIds.Where(id => !string.IsNullOrWhiteSpace(id)));
            // A null exclusion list still becomes an empty string, so the scanner always receives
            // both parameters. Blank IDs are filtered out, so for example ["a", " ", "b"] joins to
            // "a,b".
            var joinedExcludedActionIds = excludedActionIds == null
                ? string.Empty
                : string.Join(",", excludedActionIds.Where(id => !string.IsNullOrWhiteSpace(id)));

            // If every enabled ID is blank, the joined value is empty but the scanner still runs,
            // because only the collection's count was checked above.
            PostFixScanLog.Write($"DetectionService.ScanAsync: executing scanner with EnabledCheckIds='{joinedEnabledCheckIds}' ExcludedScriptIds='{joinedExcludedActionIds}'");

            var result = await _powerShellService.ExecuteScriptAsync(
                scannerSource,
                cancellationToken,
                validateScannerJsonSchema: true,
                new System.Collections.Generic.Dictionary<string, object>
                {
                    ["EnabledCheckIds"] = joinedEnabledCheckIds,
                    ["ExcludedScriptIds"] = joinedExcludedActionIds
                });

            // Cancellation is checked before output, so the partial output of a cancelled run is
            // never parsed.
            if (result.WasCancelled)
            {
                PostFixScanLog.Write("DetectionService.ScanAsync: cancelled");
                return null;
            }

            // Output is what matters here, not the success flag. A run that reports failure but
            // still wrote output continues to parsing, and its errors are only logged.
            if (string.IsNullOrWhiteSpace(result.Output))
            {
                PostFixScanLog.Write($"DetectionService.ScanAsync: scanner produced no output. PS success={result.Success}, errors=[{string.Join("; ", result.Errors)}]");
                return null;
            }

            PostFixScanLog.Write($"DetectionService.ScanAsync: scanner returned ({result.Output.Length} chars output, psSuccess={result.Success}, errorCount={result.Errors.Count})");

            // Log the first 400 chars of scanner stdout for diagnostic purposes.
            var scannerOutputHead = result.Output.Length > 400 ? result.Output.Substring(0, 400) + "..." : result.Output;
            PostFixScanLog.Write($"DetectionService.ScanAsync: output head: {scannerOutputHead}");

            // Parse failure also yields null, which callers treat as "skip the post-fix scan".
            var parsed = TryParseDetectionResult(result.Output);
            PostFixScanLog.Write($"DetectionService.ScanAsync: parsed={(parsed == null ? "null" : $"{parsed.Findings.Count} findings, {parsed.PartialFailures.Count} partialFailures")}");
            return parsed;
        }

        /// <summary>
        /// Parses the scanner's single-JSON-object stdout into a
        /// <see cref="DetectionResult"/> using JsonDocument / TryGetProperty.
        ///
        /// If the output is wrapped in an envelope with an "output" object,
        /// the envelope is peeled and the inner payload is read; an envelope
        /// reporting success=false yields null.
        ///
        /// Returns null on any shape/parse failure rather than throwing.
        /// </summary>
        private static DetectionResult? TryParseDetectionResult(string raw)
        {
            // Skip any text before the payload; the scanner outputs a single
            // JSON object starting with '{'.
            int firstBrace = raw.IndexOf('{');
            PostFixScanLog.Write($"TryParseDetectionResult: rawLen={raw.Length}, firstBraceIdx={firstBrace}");
            // Without a '{' there can be no JSON object, so parsing is not attempted.
            if (firstBrace < 0)
            {
                PostFixScanLog.Write("TryParseDetectionResult: no '{' found -> null");
                return null;
            }

            try
            {
                // Parsing starts at the first brace. Non-whitespace text after the object makes
                // JsonDocument.Parse throw JsonException, which is caught below and turned into
                // null.
                using var document = JsonDocument.Parse(raw.AsSpan(firstBrace).ToString());
                var root = document.RootElement;
                
                // An array or scalar root cannot carry the expected properties.
                if (root.ValueKind != JsonValueKind.Object)
                    return null;

                // Peel the wrapper envelope if present (and validate success=true)
                var inner = root;
                // Any root whose "output" property is an object is treated as an envelope. A
                // non-object "output" leaves the root as the payload.
                if (root.TryGetProperty("output", out var outProp) && outProp.ValueKind == JsonValueKind.Object)
                {
                    // Only a literal false rejects the envelope. A missing or true "success" is
                    // accepted.
                    if (root.TryGetProperty("success", out var successProp) && successProp.ValueKind == JsonValueKind.False)
                    {
                        PostFixScanLog.Write("TryParseDetectionResult: envelope reports success=false -> null");
                        return null;
                    }
                    inner = outProp;
                }

                PostFixScanLog.Write($"TryParseDetectionResult: enveloped={!inner.Equals(root)}, hasFindings={inner.TryGetProperty("findings", out _)}");
                var result = new DetectionResult
                {
                    SchemaVersion = inner.TryGetProperty("schemaVersion", out var sv) ? sv.GetString() ?? string.Empty : string.Empty,
                    DurationMs = (inner.TryGetProperty("durationMs", out var dm) && dm.ValueKind == JsonValueKind.Number) ? dm.GetInt32() : 0
                };

                // RoundtripKind keeps the offset or 'Z' kind of the timestamp. An absent or
                // unparseable value leaves ScannedAt at its default.
                if (inner.TryGetProperty("scannedAt", out var scannedAt) &&
                    scannedAt.ValueKind == JsonValueKind.String &&
                    DateTime.TryParse(scannedAt.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsedAt))
                {
                    result.ScannedAt = parsedAt;
                }

                if (inner.TryGetProperty("findings", out var findingsEl) && findingsEl.ValueKind == JsonValueKind.Array)
                {
                    PostFixScanLog.Write($"TryParseDetectionResult: findings array length={findingsEl.GetArrayLength()}");
                    foreach (var el in findingsEl.EnumerateArray())
                    {
                        if (el.ValueKind != JsonValueKind.Object) 
                        {
                            PostFixScanLog.Write($"TryParseDetectionResult: skipping non-object item kind={el.ValueKind}");
                            continue;
                        }

                        // The JSON "scriptId" is mapped to ActionId; the two names refer to the
                        // same ID.
                        var item = new Finding
                        {
                            CheckId = el.TryGetProperty("checkId", out var c) ? c.GetString() ?? string.Empty : string.Empty,
                            ActionId = el.TryGetProperty("scriptId", out var a) ? a.GetString() ?? string.Empty : string.Empty,
                            Severity = el.TryGetProperty("severity", out var s) ? s.GetString() ?? "medium" : "medium",
                            Title = el.TryGetProperty("title", out var t) ? t.GetString() ?? string.Empty : string.Empty,
                            Evidence = el.TryGetProperty("evidence", out var e) ? e.Clone() : default
                        };

                        // An item with no owning check/action id cannot be
                        // attributed — drop it rather than show an empty,
                        // unactionable finding row in the UI.
                        if (!string.IsNullOrEmpty(item.CheckId) && !string.IsNullOrEmpty(item.ActionId))
                        {
                            result.Findings.Add(item);
                        }
                        else
                        {
                            PostFixScanLog.Write($"TryParseDetectionResult: dropping item with empty checkId/actionId (checkId='{item.CheckId}', actionId='{item.ActionId}')");
                        }
                    }
                }
                else
                {
                    PostFixScanLog.Write($"TryParseDetectionResult: 'findings' property missing or not array (found={inner.TryGetProperty("findings", out _)}, kind={(inner.TryGetProperty("findings", out var fe) ? fe.ValueKind.ToString() : "n/a")})");
                }

                // Unlike findings, partial failures are kept even when their IDs are empty, so
                // errors not tied to a check are still reported. Non-object items are skipped.
                if (inner.TryGetProperty("partialFailures", out var pfEl) && pfEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in pfEl.EnumerateArray())
                    {
                        if (el.ValueKind != JsonValueKind.Object) continue;
                        // A missing or null error text becomes an empty string.
                        result.PartialFailures.Add(new DetectionPartialFailure
                        {
                            CheckId = el.TryGetProperty("checkId", out var c) ? c.GetString() ?? string.Empty : string.Empty,
                            ActionId = el.TryGetProperty("scriptId", out var a) ? a.GetString() ?? string.Empty : string.Empty,
                            Error = el.TryGetProperty("error", out var e) ? e.GetString() ?? string.Empty : string.Empty
                        });
                    }
                }

                return result;
            }
            catch (JsonException)
            {
                // Only JsonException is turned into null here. Other exceptions propagate to the
                // caller.
                return null;
            }
        }
    }
}
