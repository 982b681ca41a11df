/*
 * Holds a TaskCompletionSource; completing it with a ComputerUseConsent resumes any code awaiting
 * its Task.
 */
using System.Threading.Tasks;
using QuataLix.Services;

namespace QuataLix.Agent;

public sealed class ConsentRequest(TaskCompletionSource<ComputerUseConsent> completion)
{
    public TaskCompletionSource<ComputerUseConsent> Completion { get; } = completion;
}
