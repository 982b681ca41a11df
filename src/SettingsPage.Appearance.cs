/*
 * Loads and saves three preferences: the app theme, the UI language and the message locale. The
 * theme and UI language pickers are filled under a suppress flag, so choosing the stored value in
 * code does not start the change handler. When the user picks a different value, a restart dialog
 * opens. Confirming saves the value and restarts the app, and cancelling puts back the last
 * confirmed item. The message locale picker lists two special entries and then culture names. Each
 * change to it is saved at once, and the reset button is shown or hidden to match.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.AppLifecycle;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using QuataLix.Components;
using QuataLix.Services;
using Windows.System;

namespace QuataLix
{
  /// <summary>
  /// Partial class leaf for SettingsPage — theme and language preferences.
  /// </summary>
  public sealed partial class SettingsPage : UserControl
  {
    /// <summary>
    /// Set while code, not the user, changes the theme selection, so that OnThemeSelectionChanged
    /// returns without opening the dialog.
    /// </summary>
    private bool _suppressThemeSelectionChanged;
    /// <summary>
    /// The last loaded or confirmed theme item. Cancelling the restart dialog selects it again.
    /// </summary>
    private ComboBoxItem? _currentThemeItem;
    private ComboBoxItem? _currentLanguageItem;
    private bool _suppressLanguageSelectionChanged;
    /// <summary>
    /// True only while InitializeLannetecLanguageSelector assigns ItemsSource and SelectedItem, so
    /// those assignments are not saved back as a user choice.
    /// </summary>
    private bool _lannetecLanguageInitializing;

    private void InitializeThemeSelector()
    {
      var currentTheme = SettingsStore.GetTheme();
      _suppressThemeSelectionChanged = true;
      try
      {
        // Items are matched by their string Tag against the stored theme. A non-string Tag makes
        // the cast throw.
        foreach (ComboBoxItem item in ThemeComboBox.Items)
        {
          if ((string)item.Tag == currentTheme)
          {
            ThemeComboBox.SelectedItem = item;
            _currentThemeItem = item;
            // The return is inside the try, so the finally still clears the suppress flag.
            return;
          }
        }
        // No tag matched the stored theme, so the first item is shown instead. It is not saved
        // until the user confirms a change.
        ThemeComboBox.SelectedIndex = 0;
        _currentThemeItem = ThemeComboBox.SelectedItem as ComboBoxItem;
      }
      finally
      {
        _suppressThemeSelectionChanged = false;
      }
    }

    private async void OnThemeSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (_suppressThemeSelectionChanged) return;
      if (ThemeComboBox.SelectedItem is not ComboBoxItem item) return;

      var dialog = new ContentDialog
      {
        Title = Loc.Get("Settings_ThemeRestart_Title"),
        Content = Loc.Get("Settings_ThemeRestart_Content"),
        PrimaryButtonText = Loc.Get("Settings_ThemeRestart_RestartNow"),
        CloseButtonText = Loc.Get("Settings_ThemeRestart_Cancel"),
        DefaultButton = ContentDialogButton.Primary,
        XamlRoot = XamlRoot
      };

      var result = await dialog.ShowAsync();
      if (result == ContentDialogResult.Primary)
      {
        // The theme is saved before the restart so that the new process reads the chosen value.
        SettingsStore.SaveTheme((string)item.Tag);
        _currentThemeItem = item;
        AppInstance.Restart("");
      }
      else
      {
        _suppressThemeSelectionChanged = true;
        // Putting the old item back raises SelectionChanged again. The flag stops that from
        // opening a second dialog, and the finally clears it even if the assignment throws.
        try { ThemeComboBox.SelectedItem = _currentThemeItem; }
        finally { _suppressThemeSelectionChanged = false; }
      }
    }

    // Populated from LocalizationService.SupportedLanguages rather than hand-maintained
    // XAML, so adding a language to that list makes it appear here with no further
    // code or UI changes.
    private void InitializeLanguageSelector()
    {
      _suppressLanguageSelectionChanged = true;
      try
      {
        foreach (var language in LocalizationService.SupportedLanguages)
        {
          LanguageComboBox.Items.Add(new ComboBoxItem { Content = language.NativeName, Tag = language.BCP47Tag });
        }

        // The saved choice is tried first, then the first Windows app language, then "en-US".
        var currentLang = LocalizationService.Instance.GetSavedLanguage()
                         ?? Windows.Globalization.ApplicationLanguages.Languages[0]
                         ?? "en-US";

        // The match is exact and case-sensitive. If no tag equals currentLang, nothing is selected
        // and _currentLanguageItem stays null.
        foreach (ComboBoxItem item in LanguageComboBox.Items)
        {
          if ((string)item.Tag == currentLang)
          {
            LanguageComboBox.SelectedItem = item;
            _currentLanguageItem = item;
            break;
          }
        }
      }
      finally
      {
        _suppressLanguageSelectionChanged = false;
      }
    }

    private async void OnLanguageSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (_suppressLanguageSelectionChanged) return;
      if (LanguageComboBox.SelectedItem is not ComboBoxItem item) return;

      var dialog = new ContentDialog
      {
        Title = Loc.Get("Settings_LanguageRestart_Title"),
        Content = Loc.Get("Settings_LanguageRestart_Content"),
        PrimaryButtonText = Loc.Get("Settings_LanguageRestart_RestartNow"),
        CloseButtonText = Loc.Get("Settings_LanguageRestart_Cancel"),
        DefaultButton = ContentDialogButton.Primary,
        XamlRoot = XamlRoot
      };

      var result = await dialog.ShowAsync();
      if (result == ContentDialogResult.Primary)
      {
        // The language is saved before the restart so that the next instance starts in it.
        LocalizationService.Instance.SaveLanguage((string)item.Tag);
        _currentLanguageItem = item;
        AppInstance.Restart("");
      }
      else
      {
        _suppressLanguageSelectionChanged = true;
        try { LanguageComboBox.SelectedItem = _currentLanguageItem; }
        finally { _suppressLanguageSelectionChanged = false; }
      }
    }

    // ── Lannetec Language (message locale) ─────────────────────────────
    // Separate from Language above: that one is the UI's own language, this one
    // only picks the locale used for messages. Changing it is saved at once and
    // never brings up the restart dialog that LanguageComboBox does.

    private sealed record LannetecLanguageOption(string? Tag, string Label)
    {
      /// <summary>
      /// Lets the combo box show Label when it displays items through ToString.
      /// </summary>
      public override string ToString() => Label;
    }

    // Culture names that are not shaped like a BCP-47 tag are left out of the list.
    private static readonly Regex Bcp47TagPattern =
      new(@"^[a-zA-Z]{2,3}(-[a-zA-Z0-9]{2,8}){0,3}$", RegexOptions.Compiled);

    private void InitializeLannetecLanguageSelector()
    {
      _lannetecLanguageInitializing = true;
      try
      {
        // The two special entries first, then every culture .NET knows, by display name.
        var options = new List<LannetecLanguageOption>
        {
          new(null, Loc.Get("SettingsPage_LannetecLanguageInfer")),
          new("match-display", Loc.Get("SettingsPage_LannetecLanguageMatchDisplay")),
        };
        // Appended after the two special entries, so those stay on top while the sort applies only
        // to cultures. The invariant culture has an empty name and is dropped, as are names that
        // fail the pattern and Windows pseudo-locales starting with "qps". For example,
        // "zh-Hans-CN" passes, while a name with more than three subtags after the language does
        // not.
        options.AddRange(CultureInfo.GetCultures(CultureTypes.AllCultures)
          .Where(c => !string.IsNullOrEmpty(c.Name)
                      && Bcp47TagPattern.IsMatch(c.Name)
                      && !c.Name.StartsWith("qps", StringComparison.OrdinalIgnoreCase))
          .Select(c => new LannetecLanguageOption(c.Name, c.DisplayName))
          .OrderBy(o => o.Label, StringComparer.CurrentCultureIgnoreCase));

        LannetecLanguageComboBox.ItemsSource = options;

        // Tags are compared case-insensitively, so a saved "EN-us" selects "en-US". A null saved
        // value matches the first entry's null Tag. Any unmatched value falls back to options[0].
        var saved = SettingsStore.GetLannetecMessageLanguage();
        var selected = options.FirstOrDefault(o =>
          string.Equals(o.Tag, saved, StringComparison.OrdinalIgnoreCase)) ?? options[0];
        LannetecLanguageComboBox.SelectedItem = selected;
        SyncLannetecLanguageResetButton(selected);
      }
      finally
      {
        _lannetecLanguageInitializing = false;
      }
    }

    private void OnLannetecLanguageSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (_lannetecLanguageInitializing) return;
      if (LannetecLanguageComboBox.SelectedItem is not LannetecLanguageOption option) return;

      // The Tag may be null for the infer entry, "match-display", or a culture name. It is stored
      // at once, with no restart.
      SettingsStore.SaveLannetecMessageLanguage(option.Tag);
      SyncLannetecLanguageResetButton(option);
    }

    /// <summary>
    /// If ItemsSource is not the list built in InitializeLannetecLanguageSelector, nothing happens.
    /// </summary>
    private void OnLannetecLanguageResetClick(object sender, RoutedEventArgs e)
    {
      // Selecting the first option fires OnLannetecLanguageSelectionChanged, which saves the null
      // tag and hides this button.
      if (LannetecLanguageComboBox.ItemsSource is List<LannetecLanguageOption> options)
        LannetecLanguageComboBox.SelectedItem = options[0];
    }

    /// <summary>
    /// Only the first entry, whose Tag is null, hides the button. "match-display" and every culture
    /// show it.
    /// </summary>
    private void SyncLannetecLanguageResetButton(LannetecLanguageOption option) =>
      LannetecLanguageResetButton.Visibility = option.Tag is null ? Visibility.Collapsed : Visibility.Visible;
  }
}
