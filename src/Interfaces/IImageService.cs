using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace MauiRouteApp.Interfaces;

/// <summary>
/// Takes a photo with the device's camera; the platform registers its implementation.
/// </summary>
public interface IImageService
{
    Task<FileResult> CapturePhotoAsync(MediaPickerOptions options = null);
}
