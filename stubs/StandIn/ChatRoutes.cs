// STAND-IN (part of stubs/StandIn, see Program.cs): the backend's chat agent, chat history,
// feedback and bug reports, kept in memory. Not the real backend's agent: it answers only from
// what it is sent.

using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuataLix.StandIn;

/// <summary>
/// The backend's chat agent, history, feedback and bug reports, kept in memory. The agent is
/// plain and driven by what it is sent:
/// <list type="bullet">
/// <item>a message is answered with "You said: …";</item>
/// <item>a line <c>/tool NAME {json}</c> makes the turn call that tool (one per line);</item>
/// <item>the selected findings of an <c>additionalContext</c> make it call each finding's actionId;</item>
/// <item>a <c>start-autopilot</c> call's input <c>{"steps": ["/tool NAME {json}", …]}</c> gives the
/// steps that the autopilot turns then call, one a turn, before a closing text;</item>
/// <item>tool results are answered with text made from them;</item>
/// <item><c>/end</c> closes the session; <c>/error STATUS</c> answers with that status and an error body;</item>
/// <item>each turn costs <see cref="ChargePerTurn"/> plus <see cref="ChargePerChar"/> for each character it
/// carried (message, context, tool results), taken from the balance; a turn that costs more than the
/// balance is refused with 402, so while the balance is unpaid (0) every turn is.</item>
/// </list>
/// </summary>
public sealed partial class StandInServer
{
    private sealed record ToolCall(string Id, string Name, JsonElement Input);
    private sealed record ToolAnswer(string ToolUseId, string Output);
    private sealed record Message(string Role, string Text, DateTime CreatedAt, string Runner,
        IReadOnlyList<ToolCall>? ToolUse = null, IReadOnlyList<ToolAnswer>? ToolResults = null);

    public const long ChargePerTurn = 1_000, ChargePerChar = 10;

    private sealed class Session
    {
        public required string Id { get; init; }
        public required string Title { get; init; }
        public string Status { get; set; } = "open";
        public long SpentMicroUsd { get; set; }
        /// <summary>The autopilot steps still to call, from the start-autopilot call's input.</summary>
        public Queue<string> AutopilotSteps { get; } = new();
        public DateTime CreatedAt { get; } = DateTime.UtcNow;
        public DateTime? ClosedAt { get; set; }
        public List<Message> Messages { get; } = new();
    }

    /// <summary>Feedback as the program reads it back (FeedbackDetails).</summary>
    public sealed class Feedback
    {
        public required string Id { get; init; }
        public string? SessionId { get; init; }
        public int? Score { get; init; }
        public string? Text { get; set; }
        public DateTime CreatedAt { get; } = DateTime.UtcNow;
        public bool Reviewed { get; init; }
    }

    private static readonly Regex Command = new(@"^/(tool|end|error)\b[ \t]*(.*)$", RegexOptions.Multiline);

    private readonly Dictionary<string, Session> _sessions = new();
    private readonly List<Feedback> _feedback = new();
    private readonly Dictionary<string, JsonElement> _bugReports = new();

    /// <summary>Feedback stored so far (POST and PATCH /api/v1/info/feedback).</summary>
    public IReadOnlyList<Feedback> StoredFeedback { get { lock (_gate) return _feedback.ToList(); } }
    /// <summary>Bug report bodies stored so far by the id given them (POST /api/v1/info/bugreport).</summary>
    public IReadOnlyDictionary<string, JsonElement> StoredBugReports { get { lock (_gate) return new Dictionary<string, JsonElement>(_bugReports); } }

    private void MapChat(RouteGroupBuilder api)
    {
        api.MapPost("/chat", (HttpContext context) => TurnAsync(context, "chat"));
        api.MapPost("/autopilot", (HttpContext context) => TurnAsync(context, "autopilot"));

        api.MapGet("/info/sessions", () =>
        {
            lock (_gate)
                return Results.Json(new { sessions = _sessions.Values
                    .OrderByDescending(s => s.Messages.Count > 0 ? s.Messages[^1].CreatedAt : s.CreatedAt)
                    .Select(s => Summary(s, "id")) }, Json);
        });
        api.MapGet("/info/sessions/{id}", (string id) =>
        {
            lock (_gate)
            {
                if (!_sessions.TryGetValue(id, out var s))
                    return NotFound("session");
                var body = Summary(s, "sessionId");
                body["messages"] = s.Messages;
                return Results.Json(body, Json);
            }
        });
        api.MapDelete("/info/sessions/{id}", (string id) =>
        {
            lock (_gate)
                return _sessions.Remove(id) ? Results.NoContent() : NotFound("session");
        });

        api.MapPost("/info/feedback", (JsonElement body) =>
        {
            var sessionId = Str(body, "sessionId");
            lock (_gate)
            {
                if (sessionId is not null && !_sessions.ContainsKey(sessionId))
                    return NotFound("session");
                var feedback = new Feedback
                {
                    Id = "fb_" + Guid.CreateVersion7().ToString("N"),
                    SessionId = sessionId,
                    Score = body.TryGetProperty("score", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt32() : null,
                    Text = Str(body, "text")
                };
                _feedback.Add(feedback);
                return Results.Json(feedback, Json);
            }
        });
        api.MapPatch("/info/feedback", (JsonElement body) =>
        {
            lock (_gate)
            {
                var feedback = _feedback.Find(f => f.Id == Str(body, "id"));
                if (feedback is null)
                    return NotFound("feedback");
                feedback.Text = Str(body, "text");
                return Results.Json(feedback, Json);
            }
        });

        api.MapPost("/info/bugreport", (JsonElement body) =>
        {
            var id = "br_" + Guid.CreateVersion7().ToString("N");
            lock (_gate) _bugReports[id] = body.Clone();
            return Results.Json(new { id }, Json);
        });
    }

    /// <summary>One turn, streamed as the server-sent events LannetecApiService reads.</summary>
    private async Task TurnAsync(HttpContext context, string runner)
    {
        using var doc = await JsonDocument.ParseAsync(context.Request.Body);
        var root = doc.RootElement;
        var message = Str(root, "message");
        var additionalContext = Str(root, "additionalContext");
        var results = root.TryGetProperty("toolResults", out var r) && r.ValueKind == JsonValueKind.Array
            ? r.EnumerateArray().Select(t => new ToolAnswer(Str(t, "toolUseId") ?? "", Str(t, "output") ?? "")).ToList()
            : new List<ToolAnswer>();
        var commands = message is null ? new List<Match>() : Command.Matches(message).ToList();
        var charge = ChargePerTurn + ChargePerChar * ((message?.Length ?? 0) + (additionalContext?.Length ?? 0) + results.Sum(t => t.Output.Length));

        if (commands.Find(c => c.Groups[1].Value == "error") is { } error)
        {
            var status = int.TryParse(error.Groups[2].Value.Trim(), out var s) ? s : 500;
            await Results.Json(new { error = $"stand-in error {status}", errorCode = $"STANDIN_{status}", traceId = Guid.NewGuid().ToString("N") },
                Json, statusCode: status).ExecuteAsync(context);
            return;
        }
        // A turn past the balance (and every turn while unpaid) answers as the backend does with no
        // credits left.
        if (charge > Balance)
        {
            await Results.Json(new { error = "Insufficient credits", errorCode = "INSUFFICIENT_CREDITS", traceId = Guid.NewGuid().ToString("N") },
                Json, statusCode: 402).ExecuteAsync(context);
            return;
        }

        static ToolCall Call(string name, string input) =>
            new("toolu_" + Guid.NewGuid().ToString("N"), name, JsonDocument.Parse(input).RootElement.Clone());
        static ToolCall Parse(Match c)
        {
            var rest = c.Groups[2].Value.Trim();
            var space = rest.IndexOfAny([' ', '\t']);
            return Call(space < 0 ? rest : rest[..space], space < 0 ? "{}" : rest[(space + 1)..]);
        }
        var toolUses = commands.Where(c => c.Groups[1].Value == "tool").Select(Parse).ToList();
        // "Fix selected": the findings the user picked, each fixed by its action. Other context (a
        // context-limit notice) is plain text.
        if (additionalContext is ['{', ..] && JsonDocument.Parse(additionalContext).RootElement.TryGetProperty("findings", out var findings))
            toolUses.AddRange(findings.EnumerateArray().Select(f => Str(f, "actionId")).OfType<string>().Select(id => Call(id, "{}")));
        var end = commands.Exists(c => c.Groups[1].Value == "end");
        var autopilotDone = false;

        Session? session;
        IResult? refusal = null;
        bool first;
        string text = "";
        long newBalance = 0;
        lock (_gate)
        {
            var sessionId = Str(root, "sessionId");
            first = sessionId is null;
            if (first)
            {
                var title = (message is { Length: > 0 } ? message.Split('\n')[0] : "Stand-in session").Trim();
                session = new Session { Id = "sess_" + Guid.CreateVersion7(), Title = title.Length > 40 ? title[..40] : title };
                _sessions[session.Id] = session;
            }
            else
                _sessions.TryGetValue(sessionId!, out session);

            if (session is null)
                refusal = NotFound("session");
            else if (session.Status == "closed")
                refusal = Results.Json(new { error = "session is closed", errorCode = "SESSION_CLOSED" }, Json, statusCode: 409);
            else
            {
                foreach (var start in toolUses.Where(t => t.Name == "start-autopilot"))
                    if (start.Input.TryGetProperty("steps", out var steps))
                        foreach (var step in steps.EnumerateArray())
                            session.AutopilotSteps.Enqueue(step.GetString()!);
                if (runner == "autopilot")
                {
                    if (session.AutopilotSteps.TryDequeue(out var next))
                        toolUses.Add(Parse(Command.Match(next)));
                    else
                        autopilotDone = true;
                }
                // Results carry only their tool_use id; the name comes from the turn that asked.
                var names = session.Messages.SelectMany(m => m.ToolUse ?? []).ToDictionary(t => t.Id, t => t.Name);
                var parts = new List<string>();
                if (results.Count > 0)
                    parts.Add("Tool results: " + string.Join("; ", results.Select(t => $"{names.GetValueOrDefault(t.ToolUseId, t.ToolUseId)}: {t.Output}")));
                var said = message is null ? "" : Command.Replace(message, "").Trim();
                if (said.Length > 0)
                    parts.Add("You said: " + said);
                if (toolUses.Count > 0)
                    parts.Add("Calling " + string.Join(", ", toolUses.Select(t => t.Name)) + ".");
                if (autopilotDone)
                    parts.Add("The autopilot steps are done.");
                if (end)
                    parts.Add("Closing this session.");
                text = parts.Count > 0 ? string.Join(" ", parts) : "OK.";

                newBalance = Balance -= charge;
                session.SpentMicroUsd += charge;
                var now = DateTime.UtcNow;
                session.Messages.Add(new Message("user", message ?? additionalContext ?? "", now, runner, ToolResults: results.Count > 0 ? results : null));
                session.Messages.Add(new Message("assistant", text, now, runner, ToolUse: toolUses.Count > 0 ? toolUses : null));
                if (end)
                {
                    session.Status = "closed";
                    session.ClosedAt = now;
                }
            }
        }

        if (refusal is not null || session is null)
        {
            await refusal!.ExecuteAsync(context);
            return;
        }

        context.Response.ContentType = "text/event-stream";
        await Event("message_start", new { sessionId = session.Id });
        if (first)
            await Event("session_title", new { title = session.Title });
        // The autopilot captures the display of interest at its own size.
        if (root.TryGetProperty("screens", out var screens) && screens.ValueKind == JsonValueKind.Array
            && root.TryGetProperty("screenOfInterest", out var soi) && soi.TryGetInt32(out var displayNumber)
            && screens.EnumerateArray().FirstOrDefault(s => s.GetProperty("displayNumber").GetInt32() == displayNumber) is { ValueKind: JsonValueKind.Object } screen)
            await Event("capture_config", new { displayNumber, width = screen.GetProperty("width").GetInt32(), height = screen.GetProperty("height").GetInt32() });
        foreach (var piece in Regex.Split(text, @"(?<=\s)"))
            if (piece.Length > 0)
                await Event("text_delta", new { delta = piece });
        await Event("turn_complete", new
        {
            sessionId = session.Id,
            sessionStatus = session.Status,
            chat = new { text, toolUse = toolUses, chargeMicroUsd = charge, newBalance, graceGranted = false }
        });

        async Task Event(string name, object data)
        {
            await context.Response.WriteAsync($"event: {name}\ndata: {JsonSerializer.Serialize(data, Json)}\n\n");
            await context.Response.Body.FlushAsync();
        }
    }

    /// <summary>A session's metadata; the list names its id "id", the single session "sessionId".</summary>
    private Dictionary<string, object?> Summary(Session s, string idName) => new()
    {
        [idName] = s.Id,
        ["status"] = s.Status,
        ["spentMicroUsd"] = s.SpentMicroUsd,
        ["messageCount"] = s.Messages.Count,
        ["title"] = s.Title,
        ["createdAt"] = s.CreatedAt,
        ["closedAt"] = s.ClosedAt,
        ["lastMessageAt"] = s.Messages.Count > 0 ? s.Messages[^1].CreatedAt : null,
        ["feedback"] = _feedback.Where(f => f.SessionId == s.Id).ToList()
    };

    private static IResult NotFound(string what) =>
        Results.Json(new { error = what + " not found", errorCode = "NOT_FOUND" }, Json, statusCode: 404);

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
