/*
 * Keeps the Computer Use consent picker in step with ComputerUseSettings.Consent. Refreshing
 * selects an item by string tag under _cuConsentInitializing, so loading a value never writes it
 * back. A user choice maps the tag back to the enum and stores it at once. The info button opens
 * the consent dialog.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Linq;
using QuataLix.Components;
using QuataLix.Services;

namespace QuataLix
{
  /// <summary>
  /// Partial class leaf for SettingsPage — Computer Use consent control.
  /// </summary>
  public sealed partial class SettingsPage : UserControl
  {
    private bool _cuConsentInitializing;

    private void InitializeComputerUseSection()
    {
      RefreshComputerUseSection();
    }

    /// <summary>
    /// Re-selects the consent option from the stored setting. Called by
    /// <see cref="Refresh"/> on every Settings (re)visit; <c>_cuConsentInitializing</c>
    /// keeps the selection change from being written back.
    /// </summary>
    private void RefreshComputerUseSection()
    {
      var consent = ComputerUseSettings.Consent;
      // AlwaysAllow and Never have their own tags, and every other value maps to "None". Item tags
      // must use these exact strings.
      string tag = consent switch
      {
        ComputerUseConsent.AlwaysAllow => "AlwaysAllow",
        ComputerUseConsent.Never => "Never",
        _ => "None"
      };

      _cuConsentInitializing = true;
      try
      {
        foreach (ComboBoxItem item in ComputerUseConsentComboBox.Items)
        {
          // If no item has the tag, the current selection is left as it is.
          if ((string)item.Tag == tag)
          {
            ComputerUseConsentComboBox.SelectedItem = item;
            break;
          }
        }
      }
      finally
      {
        _cuConsentInitializing = false;
      }
    }

    private void OnComputerUseConsentChanged(object sender, SelectionChangedEventArgs e)
    {
      if (_cuConsentInitializing) return;
      if (ComputerUseConsentComboBox.SelectedItem is not ComboBoxItem item) return;

      // An unknown tag is stored as None, mirroring the mapping in RefreshComputerUseSection.
      ComputerUseConsent consent = (string)item.Tag switch
      {
        "AlwaysAllow" => ComputerUseConsent.AlwaysAllow,
        "Never" => ComputerUseConsent.Never,
        _ => ComputerUseConsent.None
      };

      ComputerUseSettings.Consent = consent;
    }

    private async void OnComputerUseInfoClick(object sender, RoutedEventArgs e)
    {
      var dialog = new QuataLix.Components.ComputerUseConsentDialog
      {
        XamlRoot = XamlRoot
      };
      await dialog.ShowAsync();
    }
  }
}
