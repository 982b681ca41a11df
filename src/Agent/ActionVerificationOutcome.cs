namespace QuataLix.Agent;

/// <summary>Whether the post-fix check of an action found its problem gone.</summary>
public enum ActionVerificationOutcome
{
    Verified,
    NotVerified,
    Unknown
}
