using System.Collections.Generic;
using System.Text.Json.Serialization;
using QuataLix.Models;
using QuataLix.Services;

namespace QuataLix;

[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(PersistedTask))]
[JsonSerializable(typeof(BugReportPayload))]
[JsonSerializable(typeof(List<AuditEntry>))]
[JsonSerializable(typeof(PendingUpdate))]
internal partial class LannetecJsonContext : JsonSerializerContext
{
}
