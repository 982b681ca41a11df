/*
 * Immutable record that pairs an action's id and name with its verification outcome.
 */
using System.Text.Json;

namespace QuataLix.Agent
{
    public record ActionVerifiedEvent(string ActionId, string ActionName, ActionVerificationOutcome Outcome);
}
