using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace QuataLix.Services;

/// <summary>The signed-in user's account picture, shown on the settings page.</summary>
public static class AvatarImageService
{
    /// <summary>
    /// The picture at <paramref name="imageUrl"/>, decoded by the image itself as it downloads; null
    /// when there is no usable address. Called on the UI thread.
    /// </summary>
    public static Task<ImageSource?> LoadAsync(string? imageUrl)
    {
        if (!Uri.TryCreate(imageUrl, UriKind.Absolute, out var uri))
            return Task.FromResult<ImageSource?>(null);
        return Task.FromResult<ImageSource?>(new BitmapImage(uri));
    }
}
