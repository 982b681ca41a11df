using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace QuataLix.Controls;

/// <summary>
/// Lays its children out left to right and starts a new row where the next child no longer fits
/// (the chat's suggestion chips).
/// </summary>
public sealed class WrapPanel : Panel
{
    private double _horizontalSpacing;
    private double _verticalSpacing;

    /// <summary>Gap between neighbours in a row.</summary>
    public double HorizontalSpacing
    {
        get => _horizontalSpacing;
        set { _horizontalSpacing = value; InvalidateMeasure(); }
    }

    /// <summary>Gap between rows.</summary>
    public double VerticalSpacing
    {
        get => _verticalSpacing;
        set { _verticalSpacing = value; InvalidateMeasure(); }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (var child in Children)
            child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
        return Layout(availableSize.Width, arrange: false);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Layout(finalSize.Width, arrange: true);
        return finalSize;
    }

    private Size Layout(double width, bool arrange)
    {
        double x = 0, y = 0, rowHeight = 0, usedWidth = 0;
        foreach (var child in Children)
        {
            var size = child.DesiredSize;
            if (x > 0 && x + size.Width > width)
            {
                y += rowHeight + VerticalSpacing;
                x = 0;
                rowHeight = 0;
            }
            if (arrange) child.Arrange(new Rect(x, y, size.Width, size.Height));
            usedWidth = Math.Max(usedWidth, x + size.Width);
            x += size.Width + HorizontalSpacing;
            rowHeight = Math.Max(rowHeight, size.Height);
        }
        return new Size(usedWidth, y + rowHeight);
    }
}
