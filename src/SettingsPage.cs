/*
 * Hosts the settings sections and sequences their setup. The constructor hooks Loaded, and the
 * first load runs each section's initializer once. Those initializers fill pickers and subscribe
 * to service events. Every load then calls Refresh, which re-applies localized strings, the
 * account section and the Computer Use consent, because the same page instance is shown again.
 * ApplyLocalizedStrings also re-renders the update state, whose status text is localized.
 * PlayEntrance staggers a fade-in across the section rows.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml;
using System;
using QuataLix.Components;
using QuataLix.Services;
using Windows.System;

namespace QuataLix
{
  /// <summary>
  /// Settings page: account, appearance, language, updates, privacy, support and about.
  /// </summary>
  public sealed partial class SettingsPage : UserControl
  {
    /// <summary>
    /// Loaded fires on every visit. Running the initializers again would repeat event subscriptions
    /// and add a second set of language items.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// API client used to refresh the account balance.
    /// </summary>
    public LannetecApiService? ApiService { get; set; }

    public SettingsPage()
    {
      InitializeComponent();

      Loaded += OnPageLoaded;
    }

    private void OnPageLoaded(object sender, RoutedEventArgs e)
    {
      if (!_initialized)
      {
        _initialized = true;
        // These run before Refresh on the first load. InitializeAccountSection and
        // InitializeComputerUseSection each refresh their section, so both sections are refreshed
        // twice then.
        InitializeThemeSelector();
        InitializeLanguageSelector();
        InitializeLannetecLanguageSelector();
        InitializeUpdatesSection();
        InitializeDiagnosticsToggle();
        InitializeComputerUseSection();
        SetVersionText();
        InitializeAccountSection();
        InitializeLogVerbositySection();
      }
      // Runs on every load, including the first, so data changed while the page was hidden is
      // re-read.
      Refresh();
    }

    /// <summary>
    /// Re-syncs the page's strings, the account section and the Computer Use
    /// consent from their stores. Runs on every load, because the page instance
    /// is reused between visits. Always invoked from the UI thread.
    /// </summary>
    public void Refresh()
    {
      ApplyLocalizedStrings();
      RefreshAccountSection();
      RefreshComputerUseSection();
    }

    /// <summary>
    /// Plays the staggered fade-in of the page's sections.
    /// </summary>
    public void PlayEntrance()
    {
      // Returns before any animation if the content stack does not exist yet.
      if (SettingsContentStack is null) return;

      int index = 0;
      foreach (UIElement child in SettingsContentStack.Children)
      {
        if (child is FrameworkElement row)
        {
          // The second argument grows by 45 per row and is capped at 450. Rows 0, 3 and 10 get 0,
          // 135 and 450. Children that are not a FrameworkElement are skipped and do not advance
          // the index.
          Motion.FadeRise(row, Math.Min(45 * index++, 450));
        }
      }
    }

    /// <summary>
    /// Re-reads every user-visible string off the page from the current language pack
    /// and pushes it onto the matching control.
    /// </summary>
    private void ApplyLocalizedStrings()
    {
      AccountSectionTitle.Text = Loc.Get("SettingsPage_SectionAccount");
      AccountSignedOutLabel.Text = Loc.Get("SettingsPage_AccountSignedOutLabel");
      AccountBalanceLabel.Text = Loc.Get("SettingsPage_BalanceLabel");
      string refreshLabel = Loc.Get("SettingsPage_RefreshBalance");
      // The same localized text is used as the tooltip and the automation name.
      ToolTipService.SetToolTip(RefreshBalanceButton, refreshLabel);
      Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(RefreshBalanceButton, refreshLabel);
      TopUpButton.Content = Loc.Get("SettingsPage_TopUp");
      SignOutButton.Content = Loc.Get("SettingsPage_SignOut");
      SignInButton.Content = Loc.Get("SettingsPage_SignIn");
      SignUpButton.Content = Loc.Get("SettingsPage_CreateAccount");

      SettingsPageTitle.Text = Loc.Get("SettingsPage_Title");

      ComputerUseSectionTitle.Text = Loc.Get("ComputerUse_SettingsSectionTitle");
      ComputerUseToggleLabel.Text = Loc.Get("ComputerUse_SettingsToggleLabel");
      ComputerUseToggleSublabel.Text = Loc.Get("ComputerUse_SettingsToggleSublabel");
      // The consent items keep their tags and only get new display text, so the mapping in
      // RefreshComputerUseSection is unchanged.
      ComputerUseConsentAlwaysItem.Content = Loc.Get("ComputerUse_SettingsConsentAlways");
      ComputerUseConsentAskItem.Content = Loc.Get("ComputerUse_SettingsConsentAsk");
      ComputerUseConsentNeverItem.Content = Loc.Get("ComputerUse_SettingsConsentNever");
      ToolTipService.SetToolTip(ComputerUseInfoButton, Loc.Get("ComputerUse_SettingsInfoTooltip"));

      AppearanceSectionTitle.Text = Loc.Get("SettingsPage_SectionAppearance");
      ThemeLabel.Text = Loc.Get("SettingsPage_ThemeLabel");
      ThemeSubLabel.Text = Loc.Get("SettingsPage_ThemeSublabel");
      ThemeSystemItem.Content = Loc.Get("SettingsPage_ThemeSystem");
      ThemeLightItem.Content = Loc.Get("SettingsPage_ThemeLight");
      ThemeDarkItem.Content = Loc.Get("SettingsPage_ThemeDark");

      LanguageSectionTitle.Text = Loc.Get("SettingsPage_SectionLanguage");
      LanguageLabel.Text = Loc.Get("SettingsPage_LanguageLabel");
      LanguageSubLabel.Text = Loc.Get("SettingsPage_LanguageSublabel");
      LannetecLanguageLabel.Text = Loc.Get("SettingsPage_LannetecLanguageLabel");
      LannetecLanguageSubLabel.Text = Loc.Get("SettingsPage_LannetecLanguageSublabel");
      ToolTipService.SetToolTip(LannetecLanguageResetButton,
        Loc.Get("SettingsPage_LannetecLanguageReset"));

      UpdatesSectionTitle.Text = Loc.Get("SettingsPage_SectionUpdates");
      AutoUpdateLabel.Text = Loc.Get("SettingsPage_AutoUpdateLabel");
      AutoUpdateSubLabel.Text = Loc.Get("SettingsPage_AutoUpdateSublabel");
      // The status title, subtitle and button label come from RenderUpdateState, so re-rendering
      // here loads them in the current language.
      RenderUpdateState(UpdateService.Instance.State);

      PrivacySectionTitle.Text = Loc.Get("SettingsPage_SectionPrivacy");
      DiagnosticsLabel.Text = Loc.Get("SettingsPage_DiagnosticsLabel");
      DiagnosticsSubLabel.Text = Loc.Get("SettingsPage_DiagnosticsSublabel");
      ToolTipService.SetToolTip(DiagnosticsInfoButton,
        Loc.Get("SettingsPage_DiagnosticsLearnMore"));
      LogVerbosityLabel.Text = Loc.Get("SettingsPage_LogVerbosityLabel");
      LogVerbositySubLabel.Text = Loc.Get("SettingsPage_LogVerbositySublabel");
      LogVerbosityOffItem.Content = Loc.Get("SettingsPage_LogVerbosityOff");
      LogVerbosityNormalItem.Content = Loc.Get("SettingsPage_LogVerbosityNormal");
      LogVerbosityVerboseItem.Content = Loc.Get("SettingsPage_LogVerbosityVerbose");

      SupportSectionTitle.Text = Loc.Get("SettingsPage_SectionSupport");
      BugReportLabel.Text = Loc.Get("SettingsPage_BugReportLabel");
      BugReportSubLabel.Text = Loc.Get("SettingsPage_BugReportSublabel");
      PrivacyPolicyLabel.Text = Loc.Get("SettingsPage_PrivacyPolicyLabel");
      PrivacyPolicySubLabel.Text = Loc.Get("SettingsPage_PrivacyPolicySublabel");
      ReplayTourLabel.Text = Loc.Get("SettingsPage_ReplayTourLabel");
      ReplayTourSubLabel.Text = Loc.Get("SettingsPage_ReplayTourSublabel");
      Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(
        ReplayTourButton, Loc.Get("SettingsPage_ReplayTourLabel"));

      AboutSectionTitle.Text = Loc.Get("SettingsPage_SectionAbout");
      CopyrightText.Text = Loc.Get("SettingsPage_Copyright");
      ReleaseNotesLabel.Text = Loc.Get("SettingsPage_ReleaseNotesLabel");

      AckSectionTitle.Text = Loc.Get("SettingsPage_SectionAcknowledgements");
      AckIntroText.Text = Loc.Get("SettingsPage_AckIntro");
      ThirdPartyNoticesLabel.Text = Loc.Get("SettingsPage_ThirdPartyNoticesLabel");
    }

    /// <summary>
    /// The "Version" prefix is a literal and is not localized. It is set once, on the first load.
    /// </summary>
    private void SetVersionText() =>
      VersionText.Text = $"Version {AppVersion.DisplayString}";
  }
}
