/*
 * Record holding a question with its choices, allowing one selection unless AllowMultiple is set.
 */
using System.Collections.Generic;

namespace QuataLix.Agent;

public record AgentChoicePrompt(
    string Question,
    IReadOnlyList<AgentChoice> Choices,
    bool AllowMultiple = false);
