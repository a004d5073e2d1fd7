using System.ComponentModel;
using System.Runtime.CompilerServices;
using MauiRouteApp.Datatier.Maindefs;

namespace MauiRouteApp.Views;

/// <summary>
/// An order item photo as the gallery shows it: its stored picture and a caption.
/// </summary>
public class OrderItemPhotoWrapper : INotifyPropertyChanged
{
    public OrderItemPhoto orderItemPhoto;
    private string _subtitle;

    public OrderItemPhotoWrapper(OrderItemPhoto orderItemPhoto_, string subtitle)
    {
        orderItemPhoto = orderItemPhoto_;
        _subtitle = subtitle;
        ImageSource = App.CrossStorage.ImageSourceFromFile(orderItemPhoto_.Identifier);
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public ImageSource ImageSource { get; }

    public string Subtitle
    {
        get => _subtitle;
        set
        {
            if (_subtitle == value) return;
            _subtitle = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Wraps the photos in order, captioned "Image 1/3" to "Image 3/3".
    /// </summary>
    public static List<OrderItemPhotoWrapper> WrapPhotos(List<OrderItemPhoto> photos)
    {
        return photos.Select((photo, index) => new OrderItemPhotoWrapper(photo, $"Image {index + 1}/{photos.Count}")).ToList();
    }

    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
