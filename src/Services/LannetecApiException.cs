using System;

namespace QuataLix.Services;

/// <summary>
/// Typed failure from the backend HTTP API.
/// </summary>
public sealed class LannetecApiException : Exception
{
    /// <summary>
    /// The inner exception is optional, so wire-level failures can keep their cause.
    /// </summary>
    public LannetecApiException(string message, Exception? inner = null) : base(message, inner) { }
}
