/*
 * Bundles an action name, optional context (null when omitted) and a TaskCompletionSource; setting
 * its bool result resumes any code awaiting its Task.
 */
using System.Threading.Tasks;

namespace QuataLix.Agent;

public sealed class RiskConsentRequest(string actionName, TaskCompletionSource<bool> completion, string? context = null)
{
    public string ActionName { get; } = actionName;
    public string? Context { get; } = context;
    public TaskCompletionSource<bool> Completion { get; } = completion;
}
