using System.Diagnostics;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text.Json;

namespace QuataLix.Services;

/// <summary>
/// Runs scripts in PowerShell hosted in-process. Each run gets a runspace of its own, so one
/// script's variables never reach the next.
/// </summary>
public class PowerShellService
{
    /// <summary>A line of pipeline or information output.</summary>
    public event EventHandler<string>? OutputReceived;

    /// <summary>The text of an error record.</summary>
    public event EventHandler<string>? ErrorReceived;

    /// <summary>The percent complete of a progress record, 0 to 100.</summary>
    public event EventHandler<int>? ProgressUpdated;

    /// <summary>Every line the run wrote, with the stream it came from, for the debug console.</summary>
    public event EventHandler<HostLine>? HostLineWritten;

    /// <summary>
    /// Runs <paramref name="script"/> with <paramref name="parameters"/> bound as its named
    /// parameters. Output holds the pipeline output and the information stream, one line per
    /// record. A cancelled run is stopped and returned with WasCancelled set, never thrown.
    /// With <paramref name="validateScannerJsonSchema"/> the output must hold the scanner's JSON
    /// object; otherwise an error is added and the run does not count as a success.
    /// </summary>
    public async Task<PowerShellExecutionResult> ExecuteScriptAsync(
        string script,
        CancellationToken cancellationToken,
        bool validateScannerJsonSchema,
        Dictionary<string, object>? parameters)
    {
        var result = new PowerShellExecutionResult();
        var lines = new List<string>();
        var sync = new object();
        var stopwatch = Stopwatch.StartNew();

        void Write(string text, string kind, List<string>? into, EventHandler<string>? handler)
        {
            lock (sync)
            {
                into?.Add(text);
            }
            handler?.Invoke(this, text);
            HostLineWritten?.Invoke(this, new HostLine(text + Environment.NewLine, kind));
        }

        try
        {
            var sessionState = InitialSessionState.CreateDefault2();
            // Hosted runspaces take Bypass for the process; the scripts are checked by the bundle's
            // signature, not by the machine's policy. There is no execution policy off Windows.
            if (OperatingSystem.IsWindows())
            {
                sessionState.ExecutionPolicy = Microsoft.PowerShell.ExecutionPolicy.Bypass;
            }

            using var runspace = RunspaceFactory.CreateRunspace(sessionState);
            await Task.Run(runspace.Open, cancellationToken);
            using var powerShell = PowerShell.Create(runspace);
            powerShell.AddScript(script);
            if (parameters != null)
            {
                powerShell.AddParameters(parameters);
            }

            var output = new PSDataCollection<PSObject>();
            output.DataAdded += (_, e) => Write(output[e.Index]?.ToString() ?? string.Empty, "output", lines, OutputReceived);
            powerShell.Streams.Information.DataAdded += (_, e) =>
                Write(powerShell.Streams.Information[e.Index].MessageData?.ToString() ?? string.Empty, "information", lines, OutputReceived);
            powerShell.Streams.Error.DataAdded += (_, e) =>
                Write(powerShell.Streams.Error[e.Index].ToString(), "error", result.Errors, ErrorReceived);
            powerShell.Streams.Warning.DataAdded += (_, e) =>
                Write(powerShell.Streams.Warning[e.Index].Message, "warning", result.Warnings, null);
            powerShell.Streams.Progress.DataAdded += (_, e) =>
                ProgressUpdated?.Invoke(this, Math.Clamp(powerShell.Streams.Progress[e.Index].PercentComplete, 0, 100));

            using (cancellationToken.Register(() => powerShell.BeginStop(null, null)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                await powerShell.InvokeAsync<PSObject, PSObject>(null, output);
            }

            result.Success = !powerShell.HadErrors && result.Errors.Count == 0;
        }
        catch (Exception ex) when (cancellationToken.IsCancellationRequested
                                   && ex is PipelineStoppedException or OperationCanceledException)
        {
            result.WasCancelled = true;
        }
        catch (Exception ex)
        {
            // A terminating error (throw, -ErrorAction Stop, a parse error) ends the run here.
            var message = ex is RuntimeException { ErrorRecord: { } record } ? record.ToString() : ex.Message;
            Write(message, "error", result.Errors, ErrorReceived);
        }

        stopwatch.Stop();
        result.ExecutionTime = stopwatch.Elapsed;
        result.Output = string.Join(Environment.NewLine, lines);

        if (validateScannerJsonSchema && !result.WasCancelled && !HoldsScannerResult(result.Output))
        {
            result.Errors.Add("The scanner output holds no JSON object with schemaVersion, findings and partialFailures.");
            result.Success = false;
        }

        return result;
    }

    /// <summary>
    /// True when the output, from its first '{', is a JSON object (or an envelope whose "output"
    /// object is one) with a string schemaVersion and findings and partialFailures arrays.
    /// </summary>
    private static bool HoldsScannerResult(string output)
    {
        var firstBrace = output.IndexOf('{');
        if (firstBrace < 0)
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(output[firstBrace..]);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (root.TryGetProperty("output", out var inner) && inner.ValueKind == JsonValueKind.Object)
            {
                root = inner;
            }

            return root.TryGetProperty("schemaVersion", out var version) && version.ValueKind == JsonValueKind.String
                && root.TryGetProperty("findings", out var findings) && findings.ValueKind == JsonValueKind.Array
                && root.TryGetProperty("partialFailures", out var failures) && failures.ValueKind == JsonValueKind.Array;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
