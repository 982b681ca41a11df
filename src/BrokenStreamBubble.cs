using System.Collections.Generic;
using Microsoft.UI.Xaml.Controls;

namespace QuataLix;

/// <summary>
/// A streaming reply bubble that a message break sealed before the turn ended: the bubble, the
/// column holding its reply segments, those segments and the text they show. A later turn reset
/// removes the segments, and the bubble once its column is empty.
/// </summary>
internal sealed record BrokenStreamBubble(Border Bubble, StackPanel Column, List<RichTextBlock> Replies, string Text);
