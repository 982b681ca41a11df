using System;
using System.IO;
using System.Reflection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;

namespace QuataLix;

public sealed partial class MainWindow
{
    /// <summary>
    /// Loads the window's view, MainWindow.xaml shipped beside the program, and makes it the
    /// content. The view is read at run time rather than compiled so that its named elements stay
    /// the fields MainWindow.Elements.cs declares: each is filled from the element of the same name, then
    /// their events are wired.
    /// </summary>
    private void InitializeComponent()
    {
        var root = (FrameworkElement)XamlReader.Load(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "MainWindow.xaml")));
        Content = root;
        foreach (var field in typeof(MainWindow).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
        {
            if (typeof(DependencyObject).IsAssignableFrom(field.FieldType) && root.FindName(field.Name) is { } element)
                field.SetValue(this, element);
        }
        HookUpElementEvents();
    }

    /// <summary>
    /// Shows the settings page in <see cref="SettingsPanel"/>, over the chat. The page is built on
    /// first use and kept, so later visits find it as they left it.
    /// </summary>
    private void OpenSettingsPage()
    {
        if (_settingsPage == null)
        {
            _settingsPage = new SettingsPage { ApiService = _apiService };
            // The tour points at the chat's controls, so the settings close before it starts.
            _settingsPage.ReplayTourRequested += (_, _) =>
            {
                CloseSettingsPage();
                StartGuidedTour();
            };
            _settingsPage.ThirdPartyNoticesRequested += (_, _) => ShowThirdPartyNotices();
            SettingsPanel.Children.Add(_settingsPage);
        }
        _isSettingsOpen = true;
        SettingsPanel.Visibility = Visibility.Visible;
        _settingsPage.PlayEntrance();
        SyncNavSelection();
    }

    private void CloseSettingsPage()
    {
        _isSettingsOpen = false;
        SettingsPanel.Visibility = Visibility.Collapsed;
        if (_thirdPartyNoticesPage != null)
            _thirdPartyNoticesPage.Visibility = Visibility.Collapsed;
        SyncNavSelection();
    }

    /// <summary>Shows the third-party notices over the settings page; its back button hides them.</summary>
    private void ShowThirdPartyNotices()
    {
        if (_thirdPartyNoticesPage == null)
        {
            _thirdPartyNoticesPage = new ThirdPartyNoticesPage();
            SettingsPanel.Children.Add(_thirdPartyNoticesPage);
        }
        _thirdPartyNoticesPage.Visibility = Visibility.Visible;
    }
}
