using Microsoft.UI.Xaml.Controls;

namespace QuataLix.Components;

// Dialog that shows the AutopilotPreview control with a localized title
// and introduction, closed by a single "Got it" button.
public sealed partial class ComputerUseConsentDialog : ContentDialog
{
    /// <summary>
    /// Every visible string is set from the localization lookup here, after InitializeComponent
    /// creates the named elements; the XAML holds no text of its own.
    /// </summary>
    public ComputerUseConsentDialog()
    {
        InitializeComponent();
        TitleText.Text = Services.Loc.Get("Autopilot_DemoTitle");
        DemoIntroText.Text = Services.Loc.Get("Autopilot_ConsentIntro");
        DemoCloseButton.Content = Services.Loc.Get("DiagnosticsLearnMore_GotIt");
    }

    // "Got it" just hides the dialog.
    private void OnDemoCloseClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        => Hide();
}
