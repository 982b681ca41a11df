/*
 * Checks JsonSchemaLite.TryValidate against an object schema with an enum property, a required key
 * and additionalProperties set to false.
 */
using System.Text.Json;
using QuataLix.Services;
using Xunit;

namespace QuataLix.Tests;

public class JsonSchemaLiteTests
{
    [Fact]
    public void TryValidate_accepts_a_valid_instance_and_refuses_an_invalid_one()
    {
        using var schema = JsonDocument.Parse("""
            {"type":"object","properties":{"drive":{"type":"string","enum":["C","D"]}},"required":["drive"],"additionalProperties":false}
            """);
        using var good = JsonDocument.Parse("""{"drive":"C"}""");
        using var bad = JsonDocument.Parse("""{"drive":"Z","extra":1}""");

        Assert.True(JsonSchemaLite.TryValidate(schema.RootElement, good.RootElement, out var none));
        Assert.Empty(none);
        // The bad instance breaks two rules, the enum and the extra key; the test only needs some
        // error that names drive.
        Assert.False(JsonSchemaLite.TryValidate(schema.RootElement, bad.RootElement, out var errors));
        Assert.Contains(errors, e => e.Contains("drive"));
    }
}
