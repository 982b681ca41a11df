using Microsoft.UI.Xaml;

namespace QuataLix.Components;

/// <summary>
/// One stop on a guided tour: which element to spotlight, and the title and
/// body text shown for it.
/// </summary>
public sealed class TourStep
{
    /// <summary>Element to spotlight.</summary>
    public FrameworkElement? Target { get; init; }

    /// <summary>
    /// Both texts default to empty rather than null, so a step built without them still binds
    /// without null checks.
    /// </summary>
    public string Title { get; init; } = string.Empty;
    public string Body  { get; init; } = string.Empty;

    /// <summary>Icon glyph for the bubble.</summary>
    public string Glyph { get; init; } = "\uE946";
}
