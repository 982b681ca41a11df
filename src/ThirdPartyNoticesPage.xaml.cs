/*
 * Shows a fixed list of third-party names with their licences. The constructor sets the title and
 * back-button text from localized strings, then adds one two-line entry per notice to NoticesList.
 * The back button only collapses the control, so it can be shown again.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using QuataLix.Services;

namespace QuataLix;

/// <summary>
/// Lists the third-party software the program ships, each with its licence. Shown over the
/// settings page; its back button hides it again.
/// </summary>
public sealed partial class ThirdPartyNoticesPage : UserControl
{
    /// <summary>
    /// Entries appear in this order; only the name line wraps.
    /// </summary>
    private static readonly (string Name, string Licence)[] Notices =
    {
        ("Windows App SDK (Microsoft.WindowsAppSDK.Runtime, .WinUI, .Foundation, .InteractiveExperiences), © Microsoft Corporation", "MIT License"),
        ("Microsoft.PowerShell.SDK, © Microsoft Corporation", "MIT License"),
        ("System.Security.Cryptography.ProtectedData, © .NET Foundation and contributors", "MIT License"),
        ("IBM Plex Sans, © IBM Corp.", "SIL Open Font License 1.1"),
    };

    public ThirdPartyNoticesPage()
    {
        // Must come first, since TitleText, BackButton and NoticesList exist only once the XAML is
        // loaded.
        InitializeComponent();

        TitleText.Text = Loc.Get("SettingsPage_ThirdPartyNoticesLabel");
        AutomationProperties.SetName(BackButton, Loc.Get("ThirdPartyNotices_Back"));
        foreach (var (name, licence) in Notices)
        {
            var entry = new StackPanel();
            // Styles are looked up by key in the application resources; a missing key throws here.
            entry.Children.Add(new TextBlock { Text = name, TextWrapping = TextWrapping.Wrap, Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"] });
            entry.Children.Add(new TextBlock { Text = licence, Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"] });
            NoticesList.Children.Add(entry);
        }
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => Visibility = Visibility.Collapsed;
}
