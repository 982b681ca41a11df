/*
 * Runs real scripts through PowerShellService.ExecuteScriptAsync, whose arguments here are the
 * script, a cancellation token, whether to validate scanner JSON, and named parameters. The tests
 * cover a terminating throw, cancellation triggered from an OutputReceived handler, and scanner
 * output validation.
 */
using QuataLix.Services;
using Xunit;

namespace QuataLix.Tests;

public class PowerShellServiceTests
{
    [Fact]
    public async Task A_terminating_error_fails_the_run_with_its_message()
    {
        var result = await new PowerShellService().ExecuteScriptAsync(
            "'before'\r\nthrow 'disk not found'", CancellationToken.None, false, null);

        Assert.False(result.Success);
        // Output written before the throw is kept.
        Assert.Equal("before", result.Output);
        Assert.Contains("disk not found", result.Errors);
    }

    [Fact]
    public async Task A_cancelled_run_is_stopped_and_reported_without_throwing()
    {
        using var cts = new CancellationTokenSource();
        var service = new PowerShellService();
        // Cancels 200 ms after output arrives, so the sleep is already under way; a later output
        // would just reschedule the timer.
        service.OutputReceived += (_, _) => cts.CancelAfter(200);

        var result = await service.ExecuteScriptAsync(
            "'started'\r\nStart-Sleep -Seconds 60\r\n'finished'", cts.Token, false, null);

        Assert.True(result.WasCancelled);
        Assert.Equal("started", result.Output);
        // Far below the 60 s sleep, so the script was stopped rather than waited out.
        Assert.True(result.ExecutionTime < TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task The_scanner_gets_its_ids_as_named_parameters_and_output_without_its_fields_is_an_error()
    {
        // The scanner echoes its two parameters into a finding, so the output shows they arrived
        // by name.
        const string scanner = "param([string]$EnabledCheckIds, [string]$ExcludedScriptIds)\r\n"
            + "'scanner v1'\r\n"
            + "@{ schemaVersion = '1'; findings = @(@{ checkId = $EnabledCheckIds; scriptId = $ExcludedScriptIds }); partialFailures = @() } | ConvertTo-Json -Depth 4";
        var parameters = new Dictionary<string, object> { ["EnabledCheckIds"] = "disk,dns", ["ExcludedScriptIds"] = "fix-dns" };
        var service = new PowerShellService();

        var scan = await service.ExecuteScriptAsync(scanner, CancellationToken.None, validateScannerJsonSchema: true, parameters);
        // A JSON string lacking schemaVersion and partialFailures fails validation with exactly
        // one error.
        var notAScan = await service.ExecuteScriptAsync("'{ \"findings\": [] }'", CancellationToken.None, validateScannerJsonSchema: true, null);

        Assert.True(scan.Success);
        // Output that starts with a plain text line still counts as a valid scan.
        Assert.StartsWith("scanner v1", scan.Output);
        Assert.Contains("\"checkId\": \"disk,dns\"", scan.Output);
        Assert.Contains("\"scriptId\": \"fix-dns\"", scan.Output);
        Assert.False(notAScan.Success);
        Assert.Single(notAScan.Errors);
    }
}
