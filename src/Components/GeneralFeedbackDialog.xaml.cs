using Microsoft.UI.Xaml.Controls;
using QuataLix.Services;

namespace QuataLix.Components;

/// <summary>
/// General feedback dialog -- bugs, feature requests, and whatever just
/// occurred to you.
///
/// Two submission shapes: the star is the positive signal and creates a scored
/// record on the spot; typing alone (stars untouched, or scrolled back to 0)
/// creates a comment-only record.
/// </summary>
    public sealed partial class GeneralFeedbackDialog : ContentDialog
{
    private readonly LannetecApiService _api;

    private string? _feedbackId;
    private bool   _scorePosting;

    /// <summary>True if a feedback record actually got written.</summary>
    public bool SubmittedAnything { get; private set; }

    /// <summary>
    /// The primary button starts disabled in XAML and is enabled only by UpdateSendGate.
    /// </summary>
    public GeneralFeedbackDialog(LannetecApiService api)
    {
        _api = api;
        InitializeComponent();

        Title                      = Services.Loc.Get("Feedback_DialogTitle");
        PrimaryButtonText          = Services.Loc.Get("Feedback_Send");
        CloseButtonText            = Services.Loc.Get("Button_Cancel");
        CloseButtonStyle           = (Microsoft.UI.Xaml.Style)Resources["FeedbackDialogCloseButtonStyle"];
        PrimaryButtonStyle         = (Microsoft.UI.Xaml.Style)Resources["FeedbackDialogPrimaryButtonStyle"];
        RatingLabel.Text           = Services.Loc.Get("RateFlyout_Title");
        Comments.PlaceholderText   = Services.Loc.Get("Feedback_CommentsPlaceholder");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(
            Rating, Services.Loc.Get("RateFlyout_Title"));

        PrimaryButtonClick += OnSendClick;
    }

    // ------------------------------------------------------------------
    // Star rating
    //
    // Only a value >= 1 means "rated". No stars = no score.
    // ------------------------------------------------------------------

    private async void OnRatingChanged(RatingControl sender, object e)
    {
        UpdateSendGate();   // someone touching the stars is the whole "thing to send"

        // Values below 1 include a cleared control. A record already made or a post in flight also
        // skips, so one submission never yields two scored records.
        if (sender.Value < 1 || _feedbackId is not null || _scorePosting)
            return;
        _scorePosting = true;

        // Scored on the spot. Lock the control immediately so rapid
        // clicks can't race out two records before the first returns.
        sender.IsReadOnly = true;
        (LannetecApiService.FeedbackApiStatus status, LannetecApiService.FeedbackDetails? details) =
            await _api.CreateFeedbackAsync((int)Math.Round(sender.Value), null);

        // Cleared before the status check so a failed post lets the next star change try again.
        _scorePosting = false;
        if (status == LannetecApiService.FeedbackApiStatus.Ok && details is not null)
        {
            _feedbackId     = details.Id;
            SubmittedAnything = true;
        }
        else
        {
            sender.IsReadOnly = false;   // let them try again
        }
        UpdateSendGate();
    }

    // ------------------------------------------------------------------
    // Send gate + submit
    // ------------------------------------------------------------------

    private void OnCommentsChanged(object sender, object e) => UpdateSendGate();

    /// <summary>
    /// The rating alone never enables sending until its record exists; empty or whitespace text
    /// with no record keeps the button disabled.
    /// </summary>
    private void UpdateSendGate()
    {
        // Something to send means: stars were posted (a record exists and
        // edits become a PATCH), or the box has real text (comment-only POST).
        IsPrimaryButtonEnabled = _feedbackId is not null
                                 || !string.IsNullOrWhiteSpace(Comments.Text);
    }

    /// <summary>
    /// The deferral keeps the dialog open until Complete runs in the finally block, on every path
    /// including an early return.
    /// </summary>
    private async void OnSendClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Hold the dialog open until the network call settles.
        ContentDialogButtonClickDeferral deferral = args.GetDeferral();
        try
        {
            string text = Comments.Text.Trim();
            // Whitespace-only text ends here before any call. When the gate was opened only by
            // posted stars, the dialog closes with nothing more sent.
            if (text.Length == 0) return;

            BusyRing.IsActive = true;
            BusyRing.Opacity  = 1;
            IsPrimaryButtonEnabled = false;

            // A star post still in flight is waited for, so that its record takes the text.
            while (_scorePosting) await Task.Delay(50);

            if (_feedbackId is not null)
            {
                // Stars came first: attach the text instead of opening a
                // second record for the same submission.
                LannetecApiService.FeedbackApiStatus st =
                    (await _api.UpdateFeedbackTextAsync(_feedbackId, text)).Status;

                // On failure the close is cancelled, so the dialog stays open with the send
                // button disabled until the text changes again.
                if (st == LannetecApiService.FeedbackApiStatus.Ok)
                {
                    SubmittedAnything = true;
                    return;
                }
                args.Cancel = true;
            }
            else
            {
                // Stars set without a successful post are sent here with the text; a value below 1
                // sends no score, making a comment-only record.
                int? score = Rating.Value >= 1 ? (int)Math.Round(Rating.Value) : null;
                (LannetecApiService.FeedbackApiStatus status, LannetecApiService.FeedbackDetails? details) =
                    await _api.CreateFeedbackAsync(score, text);

                if (status == LannetecApiService.FeedbackApiStatus.Ok && details is not null)
                {
                    _feedbackId     = details.Id;
                    SubmittedAnything = true;
                }
                else
                {
                    args.Cancel = true;   // keep the dialog and the typed text
                }
            }
        }
        finally
        {
            deferral.Complete();
        }
    }
}
