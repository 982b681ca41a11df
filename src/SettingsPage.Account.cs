using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;
using System.Diagnostics;
using QuataLix.Services;

namespace QuataLix
{
  /// <summary>
  /// Partial class leaf for SettingsPage — account section:
  /// sign-in state, avatar, balance, and sign-in/sign-out handling.
  /// </summary>
  public sealed partial class SettingsPage : UserControl
  {
    /// <summary>
    /// Tracks the avatar URL currently loaded into <see cref="AccountAvatar"/>. Both
    /// <c>RefreshAccountSection</c> and <c>LoadAvatarAsync</c> are re-entered whenever the
    /// Settings page (re)appears and whenever Clerk pushes an auth-state change, and both
    /// marshal work back to the UI thread asynchronously -- without this check, two unordered
    /// callbacks could finish back to back and assign a stale, already-replaced image over a
    /// newer one (a race on <c>AccountAvatar.ProfilePicture</c>).
    /// </summary>
    private string? _avatarImageUrl;

    /// <summary>
    /// The handler is attached once, on first load, and is never removed, so it holds this page for
    /// as long as the auth service lives.
    /// </summary>
    private void InitializeAccountSection()
    {
      ClerkAuthService.Instance.AuthStateChanged += (_, _) =>
      {
        // Auth-state notifications come off a background thread; marshal back to the UI.
        DispatcherQueue.TryEnqueue(() => RefreshAccountSection());
      };

      RefreshAccountSection();
    }

    private void RefreshAccountSection()
    {
      var user = ClerkAuthService.Instance.CurrentUser;
      if (user is not null)
      {
        AccountSignedInPanel.Visibility = Visibility.Visible;
        AccountSignedOutPanel.Visibility = Visibility.Collapsed;

        // If both name parts are empty, the trimmed result is empty and the email is shown as the
        // name instead.
        var fullName = $"{user.FirstName} {user.LastName}".Trim();
        AccountNameText.Text = string.IsNullOrEmpty(fullName) ? user.Email : fullName;
        AccountEmailText.Text = user.Email;

        // The initial comes from the first name, then from the email, then falls back to "?" when
        // both are null or empty.
        var initial = user.FirstName?.Length > 0 ? user.FirstName[0]
                    : user.Email?.Length > 0 ? user.Email[0]
                    : '?';
        AccountAvatar.Initials = initial.ToString().ToUpper();

        // Only (re)load the avatar bitmap when the URL actually changes -- see _avatarImageUrl.
        if (user.ImageUrl != _avatarImageUrl)
        {
          _avatarImageUrl = user.ImageUrl;
          _ = LoadAvatarAsync(user.ImageUrl);
        }

        // Shows only the cached balance; a fresh value is fetched only when the refresh button is
        // clicked.
        UpdateBalanceText();
      }
      else
      {
        AccountSignedInPanel.Visibility = Visibility.Collapsed;
        AccountSignedOutPanel.Visibility = Visibility.Visible;
        // Clearing the tracked URL means that signing in again with the same image URL still
        // reloads the avatar.
        _avatarImageUrl = null;
        AccountAvatar.ProfilePicture = null;
      }
    }

    private async Task LoadAvatarAsync(string? imageUrl)
    {
      // Calls from other threads hop to the UI thread before touching _avatarImageUrl or
      // AccountAvatar.
      if (!DispatcherQueue.HasThreadAccess)
      {
        DispatcherQueue.TryEnqueue(() => { _ = LoadAvatarAsync(imageUrl); });
        return;
      }

      var bitmap = await AvatarImageService.LoadAsync(imageUrl);
      // Re-check after the await: both callers marshal back to the UI thread asynchronously,
      // and without this a slower, older callback could overwrite a newer avatar with stale one.
      if (bitmap is null || imageUrl != _avatarImageUrl) return;
      AccountAvatar.ProfilePicture = bitmap;
    }

    private void UpdateBalanceText()
    {
      // Shows a dash until a balance has been fetched.
      AccountBalanceValueText.Text = LannetecApiService.LastKnownBalance is { } balance
        ? Money.FormatCredits(balance)
        : "—";
    }

    private async void OnRefreshBalanceClick(object sender, RoutedEventArgs e)
    {
      var api = ApiService;
      // An active spinner means a refresh is already running, so repeated clicks are ignored until
      // it ends.
      if (api is null || RefreshBalanceProgress.IsActive) return;

      // Icon -> spinner cross-fade.
      RefreshBalanceIcon.Opacity = 0;
      RefreshBalanceProgress.Opacity = 1;
      RefreshBalanceProgress.IsActive = true;
      // Failures leave the old balance showing; the finally block always puts the icon back.
      try
      {
        await api.RefreshBalanceAsync();
        UpdateBalanceText();
      }
      catch
      {
      }
      finally
      {
        RefreshBalanceProgress.IsActive = false;
        RefreshBalanceProgress.Opacity = 0;
        RefreshBalanceIcon.Opacity = 1;
      }
    }

    private void OnTopUpClick(object sender, RoutedEventArgs e)
    {
      try
      {
        Process.Start(new ProcessStartInfo
        {
          FileName = $"{ClerkAuthService.GetWebappBaseUrl()}/pricing",
          UseShellExecute = true
        });
      }
      catch { }
    }

    /// <summary>
    /// Sign-up goes through the same browser sign-in flow. When it succeeds, the main window is
    /// brought back to the front.
    /// </summary>
    private void OnSignInClick(object sender, RoutedEventArgs e) => _ = SignInAndReturnAsync();

    private void OnSignUpClick(object sender, RoutedEventArgs e) => _ = SignInAndReturnAsync();

    private static async Task SignInAndReturnAsync()
    {
      if (await ClerkAuthService.Instance.StartSignInAsync())
        WindowActivation.BringToFront(App.MainWindow);
    }

    private void OnSignOutClick(object sender, RoutedEventArgs e)
    {
      ClerkAuthService.Instance.SignOut();
      // Called directly so the panel switches at once, without waiting for an AuthStateChanged
      // callback.
      RefreshAccountSection();
    }
  }
}
