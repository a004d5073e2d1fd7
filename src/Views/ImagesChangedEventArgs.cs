/*
 * Carries an order item and its wrapped photo list to handlers when the images change.
 */
using Microsoft.Maui.Graphics.Text;
using MauiRouteApp.Datatier.Maindefs;
namespace MauiRouteApp.Views;

public class ImagesChangedEventArgs : EventArgs
{
    public OrderItem OrderItem;
    public List<OrderItemPhotoWrapper> Images;

    public ImagesChangedEventArgs() { }
}
