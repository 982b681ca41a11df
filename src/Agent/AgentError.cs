/*
 * Turns an exception raised during an agent turn into an AgentError that carries localized title
 * and detail keys, the raw error text, the user's last input and a retry hint. Classify walks the
 * exception and its inner exceptions. A status-bearing HTTP exception goes to FromHttpStatus,
 * which maps the status code to an error kind. For 429, TryParseRetryAfter reads a delay from a
 * JSON body.
 */
namespace QuataLix.Agent;

using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using QuataLix.Services;

// Typed description of a mid-conversation failure. Rendered as an inline card at the point
// in the conversation where the failure occurred.
public record AgentError(
    AgentErrorKind Kind,
    string Title,
    string Detail,
    string? RawMessage,
    string? OffendingInput,
    int? RetryAfterSeconds,
    bool Retryable);

internal static class AgentErrorClassifier
{
    /// <summary>
    /// Exceptions are checked from outermost to innermost, and the first one that matches any
    /// branch decides the result.
    /// </summary>
    public static AgentError Classify(Exception ex, string? lastUserInput)
    {
        Exception? current = ex;
        while (current != null)
        {
            // This must come before the generic HTTP branch below, or a response with a status
            // code would be reported as a network failure. The body is passed as null here.
            if (current is HttpRequestException hre && hre.StatusCode is { } status)
                return FromHttpStatus((int)status, null, current.Message, lastUserInput);

            // RawMessage always uses the outermost exception's ToString, not the inner one that
            // matched, so the full chain is kept.
            if (current is HttpRequestException or SocketException)
            {
                return new AgentError(
                    AgentErrorKind.Network,
                    QuataLix.Services.Loc.Get("Error_Network_Title"),
                    QuataLix.Services.Loc.Get("Error_Network_Detail"),
                    ex.ToString(),
                    lastUserInput,
                    null,
                    Retryable: true);
            }

            // A TaskCanceledException counts as a timeout only when its own token was not
            // cancelled. A cancellation that was actually requested skips this branch and
            // continues down the chain, ending as Unknown if nothing else matches.
            if (current is TimeoutException ||
                (current is TaskCanceledException tce && !tce.CancellationToken.IsCancellationRequested))
            {
                return new AgentError(
                    AgentErrorKind.Timeout,
                    QuataLix.Services.Loc.Get("Error_Timeout_Title"),
                    QuataLix.Services.Loc.Get("Error_Timeout_Detail"),
                    ex.ToString(),
                    lastUserInput,
                    null,
                    Retryable: true);
            }

            current = current.InnerException;
        }

        // Reached when no exception in the chain matched; the detail is the outermost message.
        return new AgentError(
            AgentErrorKind.Unknown,
            QuataLix.Services.Loc.Get("Error_DefaultTitle"),
            ex.Message,
            ex.ToString(),
            lastUserInput,
            null,
            Retryable: true);
    }

    private static AgentError FromHttpStatus(int status, string? body, string fallbackMessage, string? lastUserInput)
    {
        // Needs both status 400 and a body containing the marker. With a null body, a 400 falls
        // through to Unknown.
        if (status == 400 && body != null && body.Contains("content_filter", StringComparison.OrdinalIgnoreCase))
        {
            return new AgentError(
                AgentErrorKind.ContentFilter,
                QuataLix.Services.Loc.Get("Error_ContentFilter_Title"),
                QuataLix.Services.Loc.Get("Error_ContentFilter_Detail"),
                body,
                lastUserInput,
                null,
                Retryable: false);
        }

        // Auth and credit failures are marked not retryable, since repeating the same request
        // would fail again.
        if (status == 401 || status == 403)
        {
            return new AgentError(
                AgentErrorKind.AuthExpired,
                QuataLix.Services.Loc.Get("Error_AuthExpired_Title"),
                QuataLix.Services.Loc.Get("Error_AuthExpired_Detail"),
                body ?? fallbackMessage,
                lastUserInput,
                null,
                Retryable: false);
        }

        if (status == 402)
        {
            return new AgentError(
                AgentErrorKind.OutOfCredits,
                QuataLix.Services.Loc.Get("Error_OutOfCredits_Title"),
                QuataLix.Services.Loc.Get("Error_OutOfCredits_Detail"),
                body ?? fallbackMessage,
                lastUserInput,
                null,
                Retryable: false);
        }

        if (status == 429)
        {
            int? retryAfter = TryParseRetryAfter(body);
            return new AgentError(
                AgentErrorKind.RateLimit,
                QuataLix.Services.Loc.Get("Error_RateLimit_Title"),
                QuataLix.Services.Loc.Get("Error_RateLimit_Detail"),
                body ?? fallbackMessage,
                lastUserInput,
                retryAfter,
                Retryable: true);
        }

        // Covers 500 through 599, e.g. a 503 becomes ServerError and is retryable.
        if (status >= 500 && status < 600)
        {
            return new AgentError(
                AgentErrorKind.ServerError,
                QuataLix.Services.Loc.Get("Error_ServerError_Title"),
                QuataLix.Services.Loc.Get("Error_ServerError_Detail"),
                body ?? fallbackMessage,
                lastUserInput,
                null,
                Retryable: true);
        }

        // Any other status, such as 404, becomes Unknown but still retryable, with the exception
        // message as detail.
        return new AgentError(
            AgentErrorKind.Unknown,
            QuataLix.Services.Loc.Get("Error_DefaultTitle"),
            fallbackMessage,
            body ?? fallbackMessage,
            lastUserInput,
            null,
            Retryable: true);
    }

    /// <summary>
    /// Reads the delay from a body shaped like {"error":{"retry_after":30}}, which yields 30. It
    /// returns null for an empty body, a missing key, or a value that is not an Int32.
    /// </summary>
    private static int? TryParseRetryAfter(string? body)
    {
        if (string.IsNullOrEmpty(body)) return null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out JsonElement err) &&
                err.TryGetProperty("retry_after", out JsonElement val) &&
                val.TryGetInt32(out int seconds))
            {
                return seconds;
            }
        }
        catch
        {
            // body wasn't JSON, don't crash the classifier
        }
        return null;
    }
}
