using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuataLix.Services;

public class AuditEntry
{
    public string Timestamp { get; set; } = string.Empty;
    public string ActionId { get; set; } = string.Empty;
    public string EventType { get; set; }
    public Dictionary<string, string>? Parameters { get; set; }
    public string Outcome { get; set; } = string.Empty;
    public long DurationMs { get; set; }
    public string? ErrorMessage { get; set; }

    // Autopilot diagnostic fields (optional; nullable)
    public string? SessionId { get; set; }
    public int? TurnIndex { get; set; }
    public int? StepIndex { get; set; }
    public string? ActionDescription { get; set; }
    public int? CoordX { get; set; }
    public int? CoordY { get; set; }
    public string? Goal { get; set; }
    public string? StopReason { get; set; }
    public string? ModelText { get; set; }
    public int? ToolUseCount { get; set; }
}

public class AuditLogService
{
    private static readonly string LogDirectory = LannetecLogger.LogDirectory;
    private static readonly string LogFilePath = Path.Combine(LogDirectory, "audit.jsonl");
    private const long MaxLogSizeBytes = 10 * 1024 * 1024; // 10 MB
    private const int RotateAfterDays = 30;
    private const int DeleteRotatedAfterDays = 90;
    private const int ModelTextMaxChars = 2000;
    private const int BugReportEntryCount = 25;

    // Keywords that trigger full parameter redaction
    private static readonly HashSet<string> SensitiveKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "password", "credential", "secret", "token", "key", "apikey", "api_key", "pwd", "passphrase"
    };

    /// <summary>
    /// The lock is static, so every instance of the service shares one lock for the single log
    /// file.
    /// </summary>
    private static readonly SemaphoreSlim _writeLock = new(1, 1);

    public AuditLogService()
    {
        Directory.CreateDirectory(LogDirectory);
    }

    public Task LogActionAsync(string actionId, Dictionary<string, string>? parameters,
        string outcome, long durationMs, string? errorMessage = null)
    {
        var entry = new AuditEntry
        {
            Timestamp = DateTime.UtcNow.ToString("O"),
            EventType = "vetted_action",
            ActionId = actionId,
            Parameters = RedactParameters(parameters),
            Outcome = outcome,
            DurationMs = durationMs,
            ErrorMessage = errorMessage
        };

        return AppendEntryAsync(entry);
    }

    /// <summary>
    /// Logs a non-vetted application event (for example navigation or refresh).
    /// EventType is "app_event"; ActionId carries the event ID. Parameters are
    /// redacted via the same RedactParameters path used for vetted actions.
    /// </summary>
    public Task LogAppEventAsync(string eventId, string outcome,
        long durationMs = 0, string? errorMessage = null,
        Dictionary<string, string>? parameters = null)
    {
        // Bounded error string
        if (errorMessage is not null && errorMessage.Length > 500)
        {
            // The stored message is at most 501 characters: 500 kept plus the ellipsis.
            errorMessage = errorMessage[..500] + "…";
        }

        var entry = new AuditEntry
        {
            Timestamp = DateTime.UtcNow.ToString("O"),
            EventType = "app_event",
            ActionId = eventId,
            Parameters = RedactParameters(parameters),
            Outcome = outcome,
            DurationMs = durationMs,
            ErrorMessage = errorMessage
        };

        return AppendEntryAsync(entry);
    }

    /// <summary>
    /// The caller's entry object is modified in place before it is written.
    /// </summary>
    public Task LogAutopilotEventAsync(AuditEntry entry)
    {
        // Any timestamp the caller set is overwritten with the current UTC time in round-trip "O"
        // format.
        entry.Timestamp = DateTime.UtcNow.ToString("O");

        if (entry.ModelText is { Length: > ModelTextMaxChars })
        {
            // Model text longer than 2000 characters is cut to 2000 plus an ellipsis, giving 2001.
            entry.ModelText = entry.ModelText[..ModelTextMaxChars] + "…";
        }

        return AppendEntryAsync(entry);
    }

    public async Task<List<AuditEntry>> GetRecentEntriesAsync(int count = 1)
    {
        await _writeLock.WaitAsync();
        try
        {
            if (!File.Exists(LogFilePath))
                return [];

            var lines = await File.ReadAllLinesAsync(LogFilePath, Encoding.UTF8);
            var entries = new List<AuditEntry>();

            // The last count raw lines are taken before parsing, so blank or unreadable lines
            // still count toward the limit and fewer entries may come back.
            foreach (var line in Enumerable.Reverse(lines).Take(count))
            {
                var entry = TryParseLine(line);
                if (entry is not null)
                    entries.Add(entry);
            }

            // Lines were collected newest-first; this puts the result back in file order, oldest
            // first.
            entries.Reverse();
            return entries;
        }
        catch
        {
            // Any read or parse failure yields an empty list instead of an exception.
            return [];
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private async Task AppendEntryAsync(AuditEntry entry)
    {
        var json = JsonSerializer.Serialize(entry, AuditJsonContext.Default.AuditEntry);

        // The action log is DPAPI-sealed when encryption is active and plaintext
        // otherwise. Each line is sealed independently so the log stays
        // appendable/rotatable; TryParseLine opens both forms.
        string line;
        // Each line is sealed on its own, so plaintext and sealed lines can sit in the same file
        // and each is readable independently.
        try { line = DpapiBlob.PlaintextStores
            ? json
            : System.Convert.ToBase64String(DpapiBlob.ProtectString(json, "audit")); }
        catch (Exception) { line = json; }

        // Serializing and sealing happen before the lock is taken, so the lock covers only
        // rotation and the append.
        await _writeLock.WaitAsync();
        try
        {
            // Rotation runs inside the lock so no other append or read can touch the file while it
            // is being moved.
            RotateIfNeeded();
            await File.AppendAllTextAsync(LogFilePath, line + Environment.NewLine, Encoding.UTF8);
        }
        catch (Exception)
        {
            // Audit logging must never crash the app
        }
        finally
        {
            _writeLock.Release();
        }
    }

    // A sealed line is base64 (never starts with '{'); a plaintext line is
    // JSON. Try the JSON shape first, then DPAPI-unseal + reparse, and finally
    // the raw line.
    private static AuditEntry? TryParseLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        // A sealed line is base64 and never starts with '{', so a leading brace sends the line
        // straight to JSON parsing without attempting an unseal.
        if (line.Length > 0 && line[0] == '{') return TryDeserialize(line);
        try
        {
            var unsealed = DpapiBlob.UnprotectToString(
                System.Convert.FromBase64String(line), "audit");
            return TryDeserialize(unsealed);
        }
        catch (FormatException) { /* not base64 — fall through to plaintext JSON */ }
        catch (Exception) { /* unseal failed — fall through */ }
        // A line that is neither valid base64 nor unsealable is still tried as raw JSON; anything
        // that still fails to parse yields null.
        return TryDeserialize(line);
    }

    private static AuditEntry? TryDeserialize(string json)
    {
        try { return JsonSerializer.Deserialize(json, AuditJsonContext.Default.AuditEntry); }
        catch { return null; }
    }

    private static void RotateIfNeeded()
    {
        if (!File.Exists(LogFilePath)) return;

        var info = new FileInfo(LogFilePath);

        // Rotate if file is 30+ days old or exceeds 10 MB. Its age runs from its creation: every
        // append refreshes the last-write time.
        bool ageRotation = (DateTime.UtcNow - info.CreationTimeUtc).TotalDays >= RotateAfterDays;
        // 10 * 1024 * 1024 = 10,485,760 bytes.
        bool sizeRotation = info.Length >= MaxLogSizeBytes;

        if (!ageRotation && !sizeRotation) return;

        // Rotate the current file (dated name)
        var rotatedName = $"audit-{DateTime.UtcNow:yyyy-MM-dd}.jsonl";
        var rotatedPath = Path.Combine(LogDirectory, rotatedName);

        // If file already exists (edge case), append a counter
        int counter = 1;
        // A second rotation on the same UTC day becomes audit-yyyy-MM-dd-1.jsonl, then -2, and so
        // on.
        while (File.Exists(rotatedPath))
        {
            rotatedName = $"audit-{DateTime.UtcNow:yyyy-MM-dd}-{counter++}.jsonl";
            rotatedPath = Path.Combine(LogDirectory, rotatedName);
        }

        try
        {
            File.Move(LogFilePath, rotatedPath);
            // The new file's creation time is set here, so it does not take over the moved file's
            // (file-system tunneling) and rotate again at once.
            File.WriteAllText(LogFilePath, string.Empty);
            File.SetCreationTimeUtc(LogFilePath, DateTime.UtcNow);
        }
        catch (Exception)
        {
            // If rename fails, just continue appending to current file
        }

        // Delete rotated files older than 90 days
        try
        {
            var cutoff = DateTime.UtcNow.AddDays(-DeleteRotatedAfterDays);
            // The pattern requires a hyphen after "audit", so the live audit.jsonl is never
            // matched here.
            var rotatedFiles = Directory.GetFiles(LogDirectory, "audit-*.jsonl");

            foreach (var file in rotatedFiles)
            {
                var fi = new FileInfo(file);
                if (fi.LastWriteTimeUtc < cutoff)
                {
                    fi.Delete();
                }
            }
        }
        catch (Exception)
        {
            // Cleanup failure is non-critical
        }
    }

    private static Dictionary<string, string>? RedactParameters(Dictionary<string, string>? parameters)
    {
        // A null or empty input is returned as the same instance, not copied.
        if (parameters is null || parameters.Count == 0) return parameters;

        // The copy compares keys case-insensitively, so keys that differ only by case collapse
        // into one, and the last one enumerated wins.
        var redacted = new Dictionary<string, string>(parameters.Count, StringComparer.OrdinalIgnoreCase);

        foreach (var kvp in parameters)
        {
            bool shouldRedact = false;

            foreach (var keyword in SensitiveKeywords)
            {
                // This is a substring match, so a key such as "monkey" or "keyboard" is also
                // redacted because it contains "key".
                if (kvp.Key.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                {
                    shouldRedact = true;
                    break;
                }
            }

            redacted[kvp.Key] = shouldRedact ? "[REDACTED]" : kvp.Value;
        }

        return redacted;
    }

    /// <summary>
    /// Returns "[REDACTED]" if the string contains a sensitive keyword, otherwise
    /// returns the original value.
    /// </summary>
    public static string RedactString(string value)
    {
        // A null input becomes an empty string; the keyword check uses the same substring match as
        // parameter keys.
        if (string.IsNullOrEmpty(value)) return value ?? string.Empty;
        foreach (var keyword in SensitiveKeywords)
        {
            if (value.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                return "[REDACTED]";
        }
        return value;
    }

    public async Task<List<AuditEntry>> GetBugReportEntriesAsync()
    {
        var entries = await GetRecentEntriesAsync(BugReportEntryCount);
        // Bug reports list the newest entry first.
        entries.Reverse();
        return entries;
    }
}
