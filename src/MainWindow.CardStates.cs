/*
 * Holds the per-card state behind the interactive chat cards in the main window: a glow animation
 * pass, two bug-report links, a multiple-choice card and a post-fix findings card. Each class
 * captures its controls and a MainWindow reference, so its event handlers can update the card and
 * call back into the window. The window's session store, chat cancellation source and agent are
 * shared through that reference. Every card disables its own controls before awaiting window work,
 * which keeps a second click from starting the same action twice.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.Email;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.System;
using Windows.UI;
using global::QuataLix.Agent;
using global::QuataLix.Services;
using WinRT.Interop;
using Windows.Storage.Pickers;

namespace QuataLix;

public sealed partial class MainWindow : Window
{
	// One pass of the ready-card glow: every tween is added to the shared
	// storyboard, and completion resets the glow to its resting state.
	private sealed class ReadyCardGlowPass
	{
		/// <summary>
		/// Must be assigned before AddTween is called, because each tween is appended to its
		/// Children.
		/// </summary>
		public Storyboard sb;
		public Grid glow;

		// Animate a target's property with a 0.65s ease-out.
		internal void AddTween(DependencyObject target, string property, double from, double to)
		{
			// The discrete key frame at time zero snaps the property to from, so the tween starts
			// at that value whatever it currently holds; for example, opacity jumps to 0 and then
			// eases to 1.
			var animation = new DoubleAnimationUsingKeyFrames();
			animation.KeyFrames.Add(new DiscreteDoubleKeyFrame
			{
				KeyTime = TimeSpan.Zero,
				Value = from,
			});
			animation.KeyFrames.Add(new EasingDoubleKeyFrame
			{
				KeyTime = TimeSpan.FromMilliseconds(650),
				Value = to,
				EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
			});
			Storyboard.SetTarget(animation, target);
			// The property string is used as the storyboard property path, so it has to resolve on
			// target.
			Storyboard.SetTargetProperty(animation, property);
			sb.Children.Add(animation);
		}

		/// <summary>
		/// The (object, object) signature fits Storyboard.Completed; resetting to opacity 0 and
		/// scale 1 lets the next pass start from rest.
		/// </summary>
		internal void OnCompleted(object sender, object e)
		{
			glow.Opacity = 0;
			// Scale is reset only when the render transform is a CompositeTransform; otherwise
			// only the opacity is reset.
			if (glow.RenderTransform is CompositeTransform ct)
			{
				ct.ScaleX = 1;
				ct.ScaleY = 1;
			}
		}
	}

	// Report link on a chat card: opens the bug report dialog and reflects
	// whether the report was sent, queued or rejected.
	private sealed class BugReportLink
	{
		public HyperlinkButton reportLink;
		public MainWindow window;
		public string capturedTitle;
		public string capturedMessage;
		public TextBlock linkText;
		public FontIcon iconGlyph;

		internal async void OnReportLinkClick(object s, RoutedEventArgs e)
		{
			// Disabled before the dialog is awaited. Only Rejected and unrecognised outcomes
			// enable it again, so Sent and Queued leave it disabled.
			reportLink.IsEnabled = false;
			var (outcome, reportId) = await window.ShowDiagnosticReportDialogAsync(capturedTitle, capturedMessage);
			switch (outcome)
			{
				case BugReportQueueService.SubmitOutcome.Sent:
					linkText.Text = Loc.Get("BugReport_Sent");
					iconGlyph.Glyph = "\uE73E";
					break;
				case BugReportQueueService.SubmitOutcome.Queued:
					linkText.Text = Loc.Get("BugReport_Queued");
					iconGlyph.Glyph = "\uE823";
					// Registers MarkSent under reportId, so the link switches to the sent state
					// once the queued report is delivered; the delegate keeps this instance
					// referenced.
					window.OnQueuedReportDelivered(reportId, MarkSent);
					break;
				case BugReportQueueService.SubmitOutcome.Rejected:
					linkText.Text = Loc.Get("BugReport_Failed");
					reportLink.IsEnabled = true;
					break;
				// Any other outcome leaves the text unchanged but re-enables the link so the
				// report can be tried again.
				default:
					reportLink.IsEnabled = true;
					break;
			}
		}

		internal void MarkSent()
		{
			linkText.Text = Loc.Get("BugReport_Sent");
			iconGlyph.Glyph = "\uE73E";
		}
	}

	// Report link on a failure card: same flow as the chat card link, driven
	// by the failure's title and detail.
	private sealed class FailureReportLink
	{
		public HyperlinkButton link;
		public MainWindow window;
		public string title;
		public string detail;
		public TextBlock linkText;
		public FontIcon iconGlyph;

		internal async void OnLinkClick(object s, RoutedEventArgs e)
		{
			// Same locking rule as the chat card link: only Rejected or other outcomes re-enable
			// it.
			link.IsEnabled = false;
			var (outcome, reportId) = await window.ShowDiagnosticReportDialogAsync(title, detail);
			if (outcome == BugReportQueueService.SubmitOutcome.Sent)
			{
				linkText.Text = Loc.Get("BugReport_Sent");
				iconGlyph.Glyph = "\uE73E";
			}
			else if (outcome == BugReportQueueService.SubmitOutcome.Queued)
			{
				linkText.Text = Loc.Get("BugReport_Queued");
				iconGlyph.Glyph = "\uE823";
				// Queued reports flip to the sent state later, through this callback.
				window.OnQueuedReportDelivered(reportId, MarkSent);
			}
			else if (outcome == BugReportQueueService.SubmitOutcome.Rejected)
			{
				linkText.Text = Loc.Get("BugReport_Failed");
				link.IsEnabled = true;
			}
			else
			{
				link.IsEnabled = true;
			}
		}

		internal void MarkSent()
		{
			linkText.Text = Loc.Get("BugReport_Sent");
			iconGlyph.Glyph = "\uE73E";
		}
	}

	// Multiple-choice card: submit is enabled while at least one choice is
	// checked; submitting echoes the labels and sends the values to the agent.
	private sealed class ChoiceCard
	{
		public Button submitButton;
		/// <summary>
		/// List order sets the order of the echoed labels and of the submitted values.
		/// </summary>
		public List<(AgentChoice Choice, ToggleButton Button)> selections;
		public MainWindow window;

		internal void UpdateSubmitEnabled()
		{
			// A null (indeterminate) IsChecked counts as unchecked.
			submitButton.IsEnabled = selections.Any(item => item.Button.IsChecked ?? false);
		}

		internal void OnSelectionChecked(object sender, RoutedEventArgs e)
		{
			UpdateSubmitEnabled();
		}

		internal void OnSelectionUnchecked(object sender, RoutedEventArgs e)
		{
			UpdateSubmitEnabled();
		}

		internal async void OnSubmitClick(object sender, RoutedEventArgs e)
		{
			var chosen = selections
				.Where(item => item.Button.IsChecked ?? false)
				.Select(item => item.Choice)
				.ToList();
			// Guards against a submit with nothing checked, which would otherwise send an empty
			// array.
			if (chosen.Count == 0)
			{
				return;
			}
			// Everything is locked before awaiting and nothing here re-enables it, so a card is
			// answered only once.
			foreach (var selection in selections)
			{
				selection.Button.IsEnabled = false;
			}
			submitButton.IsEnabled = false;
			// For example, choices labelled Red and Blue give "Red, Blue", echoed as the user's
			// message, while the payload is a JSON array of their values in the same order.
			string label = string.Join(", ", chosen.Select(choice => choice.Label));
			window.AddChatMessage(label, true);
			string payload = JsonSerializer.Serialize(chosen.Select(choice => choice.Value));
			await window.ProcessAgentResponseAsync(payload, true, label);
		}

		/// <summary>
		/// Applies the same lock as a submit, without sending anything.
		/// </summary>
		internal void LockSelections()
		{
			foreach (var selection in selections)
			{
				selection.Button.IsEnabled = false;
			}
			submitButton.IsEnabled = false;
		}
	}

	// Post-fix findings card: runs the checked findings or declines them, and
	// records the resolution on the persisted chat message.
	private sealed class PostFixFindingsCard
	{
		/// <summary>
		/// When null, the resolution is not saved.
		/// </summary>
		public ChatMessage persisted;
		public MainWindow window;
		public PostFixFindingsSummary summary;
		public List<(CheckBox Box, string CheckId)> checkBoxes;
		public Button fixButton;
		public Button skipButton;

		internal async Task PersistResolutionAsync(List<string> selected)
		{
			// Does nothing without a persisted message or an active session.
			if (persisted == null || !window._sessionStore.HasSession)
			{
				return;
			}
			// The summary is changed in place before being handed to the session. An empty
			// Selected list together with Resolved records a decline.
			summary.Selected = selected;
			summary.Resolved = true;
			window._sessionStore.CurrentSession.UpdatePostFixFindings(persisted, summary);
			try
			{
				// A failed save is swallowed, so the card flow goes on either way.
				await window._sessionStore.SaveCurrentSessionAsync();
			}
			catch
			{
			}
		}

		internal async void OnFixClick(object s, RoutedEventArgs e)
		{
			var selected = checkBoxes
				.Where(cb => cb.Box.IsChecked ?? false)
				.Select(cb => cb.CheckId)
				.ToList();
			if (selected.Count == 0)
			{
				return;
			}
			fixButton.IsEnabled = false;
			skipButton.IsEnabled = false;
			foreach (var checkBox in checkBoxes)
			{
				checkBox.Box.IsEnabled = false;
			}
			// The resolution is recorded before the agent turn, so it is kept even if that turn
			// fails.
			await PersistResolutionAsync(selected);
			window.AddChatSystemMessage(string.Format(Loc.Get("PostFixScan_RunningSelectedFormat"), selected.Count));
			try
			{
				// Reuses the current chat cancellation source when one exists, so this turn is
				// cancelled with the chat; otherwise it creates one.
				if (window._chatCts == null)
				{
					window._chatCts = new CancellationTokenSource();
				}
				await window._agent.SendSelectedFindingsAsync(selected, window._chatCts.Token);
			}
			catch (Exception ex)
			{
				// Errors are logged rather than rethrown, because an exception escaping an async
				// void handler would be raised on the UI context.
				PostFixScanLog.Write("Selected-findings turn failed: " + ex.Message);
			}
		}

		internal async void OnSkipClick(object s, RoutedEventArgs e)
		{
			fixButton.IsEnabled = false;
			skipButton.IsEnabled = false;
			foreach (var checkBox in checkBoxes)
			{
				checkBox.Box.IsEnabled = false;
			}
			// An empty selection marks the findings as declined before the declined card is shown.
			await PersistResolutionAsync(new List<string>());
			window.AddPostFixDeclinedCard();
		}
	}
}
