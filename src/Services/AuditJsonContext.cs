using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace QuataLix.Services
{
    [JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(AuditEntry))]
    [JsonSerializable(typeof(Dictionary<string, string>))]
    internal partial class AuditJsonContext : JsonSerializerContext
    {
    }
}
