using System.Collections;
using QuataLix.Services;
using Xunit;

namespace QuataLix.Tests;

public class PowerShellServiceTests
{
    // The shape LannetecAgent gives a bundle script (it builds the wrapper inline, in ExecuteVettedAction).
    private static string WrapLikeTheAgent(string script) =>
        "\r\nparam([hashtable]$__LannetecParams = @{})\r\n$scriptBlock = {\r\n" + script
        + "\r\n}\r\n& $scriptBlock @__LannetecParams | ForEach-Object { Write-Information $_ -InformationAction Continue }";

    [Fact]
    public async Task The_agents_wrapper_binds_its_parameter_table_and_returns_what_the_script_wrote()
    {
        var service = new PowerShellService();
        var lines = new List<HostLine>();
        service.HostLineWritten += (_, line) => lines.Add(line);
        var script = WrapLikeTheAgent("param([string]$Name, [int]$Count)\r\n\"$Name x$Count\"\r\nWrite-Warning 'careful'");

        var result = await service.ExecuteScriptAsync(script, CancellationToken.None, false,
            new Dictionary<string, object> { ["__LannetecParams"] = new Hashtable { ["Name"] = "dns", ["Count"] = 2 } });

        Assert.True(result.Success);
        Assert.Equal("dns x2", result.Output);
        Assert.Equal(new[] { "careful" }, result.Warnings);
        Assert.Contains(new HostLine("dns x2" + Environment.NewLine, "information"), lines);
    }

    [Fact]
    public async Task A_terminating_error_fails_the_run_with_its_message()
    {
        var result = await new PowerShellService().ExecuteScriptAsync(
            "'before'\r\nthrow 'disk not found'", CancellationToken.None, false, null);

        Assert.False(result.Success);
        Assert.Equal("before", result.Output);
        Assert.Contains("disk not found", result.Errors);
    }

    [Fact]
    public async Task A_cancelled_run_is_stopped_and_reported_without_throwing()
    {
        using var cts = new CancellationTokenSource();
        var service = new PowerShellService();
        service.OutputReceived += (_, _) => cts.CancelAfter(200);

        var result = await service.ExecuteScriptAsync(
            "'started'\r\nStart-Sleep -Seconds 60\r\n'finished'", cts.Token, false, null);

        Assert.True(result.WasCancelled);
        Assert.Equal("started", result.Output);
        Assert.True(result.ExecutionTime < TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task The_scanner_gets_its_ids_as_named_parameters_and_output_without_its_fields_is_an_error()
    {
        const string scanner = "param([string]$EnabledCheckIds, [string]$ExcludedScriptIds)\r\n"
            + "'scanner v1'\r\n"
            + "@{ schemaVersion = '1'; findings = @(@{ checkId = $EnabledCheckIds; scriptId = $ExcludedScriptIds }); partialFailures = @() } | ConvertTo-Json -Depth 4";
        var parameters = new Dictionary<string, object> { ["EnabledCheckIds"] = "disk,dns", ["ExcludedScriptIds"] = "fix-dns" };
        var service = new PowerShellService();

        var scan = await service.ExecuteScriptAsync(scanner, CancellationToken.None, validateScannerJsonSchema: true, parameters);
        var notAScan = await service.ExecuteScriptAsync("'{ \"findings\": [] }'", CancellationToken.None, validateScannerJsonSchema: true, null);

        Assert.True(scan.Success);
        Assert.StartsWith("scanner v1", scan.Output);
        Assert.Contains("\"checkId\": \"disk,dns\"", scan.Output);
        Assert.Contains("\"scriptId\": \"fix-dns\"", scan.Output);
        Assert.False(notAScan.Success);
        Assert.Single(notAScan.Errors);
    }

    [Fact]
    public async Task A_post_fix_scan_gives_the_findings_the_scanner_printed()
    {
        const string scanner = "param([string]$EnabledCheckIds, [string]$ExcludedScriptIds)\r\n"
            + "'scanning'\r\n"
            + "[ordered]@{ schemaVersion = '1.0'; findings = @(foreach ($id in $EnabledCheckIds -split ',') { @{ checkId = $id; scriptId = \"fix-$id\"; severity = 'high' } }); "
            + "partialFailures = @(@{ checkId = 'disk'; error = 'access denied' }) } | ConvertTo-Json -Depth 4";

        // The caller's scanner script is used as-is, so no bundle service is needed.
        var scan = await new DetectionService(null!, new PowerShellService()).ScanAsync(["dns", "disk"],
            preFetchedScannerScript: scanner);

        Assert.NotNull(scan);
        Assert.Equal("1.0", scan.SchemaVersion);
        Assert.Equal(new[] { ("dns", "fix-dns", "high"), ("disk", "fix-disk", "high") },
            scan.Findings.Select(f => (f.CheckId, f.ActionId, f.Severity)));
        Assert.Equal("access denied", Assert.Single(scan.PartialFailures).Error);
    }
}
