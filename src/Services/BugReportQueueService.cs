using System.Text.Json;

namespace QuataLix.Services;

/// <summary>
/// Sends bug reports to the backend. A report that fails for a passing reason (network, server)
/// is kept on disk under the Lannetec folder and sent again while the program runs; when it goes
/// out, <see cref="QueuedReportDelivered"/> names its ticket.
/// </summary>
public sealed class BugReportQueueService
{
    public enum SubmitOutcome { Sent, Queued, Rejected }

    public static BugReportQueueService Instance { get; } = new();

    private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(1);
    private static readonly LannetecLogger Log = LannetecLogger.For("bugreports.log");

    private static string QueueDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lannetec", "bugreports");

    private readonly LannetecApiService _api = new();
    private readonly SemaphoreSlim _flushGate = new(1, 1);
    private Timer? _timer;

    /// <summary>Raised with the ticket of a queued report once it has been delivered.</summary>
    public event Action<string>? QueuedReportDelivered;

    /// <summary>Sends what is waiting now, and again every minute while the program runs.</summary>
    public void Start() => _timer ??= new Timer(_ => _ = FlushAsync(), null, TimeSpan.Zero, RetryInterval);

    /// <summary>
    /// Sent with the backend's id; Queued with the local ticket when the backend could not be
    /// reached; Rejected when the backend refused the report.
    /// </summary>
    public async Task<(SubmitOutcome Outcome, string? Error, string? Id)> SubmitAsync(BugReportPayload payload)
    {
        var (status, id) = await _api.TrySendBugReportAsync(payload);
        switch (status)
        {
            case BugReportSendStatus.Sent:
                return (SubmitOutcome.Sent, null, id);
            case BugReportSendStatus.Permanent:
                return (SubmitOutcome.Rejected, "The backend refused the report.", null);
        }

        var ticket = "queued-" + Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(QueueDirectory);
            await File.WriteAllTextAsync(Path.Combine(QueueDirectory, ticket + ".json"),
                JsonSerializer.Serialize(payload, LannetecJsonContext.Default.BugReportPayload));
            return (SubmitOutcome.Queued, null, ticket);
        }
        catch (Exception ex)
        {
            Log.Error($"Could not queue a bug report: {ex.Message}");
            return (SubmitOutcome.Rejected, ex.Message, null);
        }
    }

    /// <summary>Sends each queued report once; a refused one is dropped, a failing one stays.</summary>
    private async Task FlushAsync()
    {
        if (!await _flushGate.WaitAsync(0)) return;
        try
        {
            if (!Directory.Exists(QueueDirectory)) return;
            foreach (var file in Directory.GetFiles(QueueDirectory, "*.json"))
            {
                var ticket = Path.GetFileNameWithoutExtension(file);
                try
                {
                    var payload = JsonSerializer.Deserialize(await File.ReadAllTextAsync(file), LannetecJsonContext.Default.BugReportPayload);
                    var (status, _) = payload == null
                        ? (BugReportSendStatus.Permanent, null)
                        : await _api.TrySendBugReportAsync(payload);
                    if (status == BugReportSendStatus.TransientFailure) continue;
                    File.Delete(file);
                    if (status == BugReportSendStatus.Sent) QueuedReportDelivered?.Invoke(ticket);
                    else Log.Warning($"Queued report {ticket} was refused and dropped.");
                }
                catch (Exception ex)
                {
                    Log.Warning($"Queued report {ticket} not sent: {ex.Message}");
                }
            }
        }
        finally { _flushGate.Release(); }
    }
}
