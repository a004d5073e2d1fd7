/*
 * Code-behind for a row that shows one order item at a stop. It has a two-way
 * completed/not-completed switch and a camera button that opens a photo gallery. It reads its
 * state from a StopDetailsOrderItemAndOrder binding context and writes the switch choice into
 * OrderItem.isComplete. It raises DeliverPickupChanged, ImagesChanged and RemovedPhoto so the
 * owning page can react. A photo deletion goes through the item's TransientFileStore and is
 * followed by persisting the current route.
 */
using MauiRouteApp.Datatier.Maindefs;
using System;
using MauiRouteApp.Components;
using MauiRouteApp.Datatier;

using Microsoft.Maui.Media;

namespace MauiRouteApp.Views;

public partial class StopDetailsViewCell : ContentView
{
    public class DeliverPickupChangedArgs : EventArgs
    {
        public OrderItem OrderItem;

        public DeliverPickupChangedArgs(OrderItem orderItem)
        {
            OrderItem = orderItem;
        }
    }

    // DELETING ORDERITEM PHOTO
    public event EventHandler RemovedPhoto;
    public event EventHandler<ImagesChangedEventArgs> ImagesChanged;
    public event EventHandler<DeliverPickupChangedArgs> DeliverPickupChanged;

    public StopDetailsViewCell()
	{
        InitializeComponent();
        // Pressing the button runs the async gallery-opening method below.
        ImageButton.PressedAsync = OnTakeAPhotoImageButtonTappedAsync;

        SetPickedUpOrDeliveredSplitButtonValues();
    }

    private void SetPickedUpOrDeliveredSplitButtonValues()
    {
        if (BindingContext is StopDetailsOrderItemAndOrder stopDetailCellContext)
        {
            // Deliveries select the left button when complete and pickups the right one. The texts
            // set here must match the strings that SplitButton_SelectedTextChanged compares
            // against.
            if (stopDetailCellContext.Order.isDelivery)
            {
                _splitButton.SelectedText = stopDetailCellContext.OrderItem.isComplete ? "Delivered" : "Not Delivered";
                _splitButton.LeftButtonIsSelected = stopDetailCellContext.OrderItem.isComplete;
            }
            else
            {
                _splitButton.SelectedText = stopDetailCellContext.OrderItem.isComplete ? "Picked Up" : "Not Picked Up";
                _splitButton.RightButtonIsSelected = stopDetailCellContext.OrderItem.isComplete;
            }
        }
    }

    private static void DeleteFile(string fileName)
    {
        // Identifiers are resolved as file names under AppDataDirectory, and a missing file is
        // skipped without error.
        string filePath = System.IO.Path.Combine(FileSystem.AppDataDirectory, fileName);
        if (System.IO.File.Exists(filePath))
        {
            System.IO.File.Delete(filePath);
        }
    }

    public void Update(Stop stop, Order order)
    {
        System.Console.WriteLine("Updating StopDetailsViewCell");
        if (stop == null || order == null)
        {
            System.Console.WriteLine("Stop or Order is null");
            return;
        }

        // Only checks that the order belongs to the stop by _id. It logs and returns early on null
        // input or no match, and it changes no state.
        Order actualOrder = stop.orders.Find(stopOrder => stopOrder._id == order._id);
        if (actualOrder == null)
        {
            System.Console.WriteLine("Actual order not found");
            return;
        }
    }

    private async void OnTakeAPhotoImageButtonTapped(object sender, EventArgs e)
    {
        if (sender is Microsoft.Maui.Controls.ImageButton imageButton)
        {
            // Same gallery setup as the async method below, but it runs only when the sender is an
            // ImageButton and the binding context has the expected type.
            var stopDetailCellContext = BindingContext as StopDetailsOrderItemAndOrder;
            if (stopDetailCellContext != null)
            {
                ImageGalleryForm gallery = new ImageGalleryForm
                {
                    Images = stopDetailCellContext.Images
                };
                gallery.DeletePhoto += Gallery_DeletePhoto;
                gallery.ImagesChanged += Gallery_ImagesChanged;
                gallery.orderItem = stopDetailCellContext.OrderItem;

                var galleryNavPage = new NavigationPage(gallery);
                galleryNavPage.BarBackgroundColor = ColorsExtensions.FromResource("DarkBackgroundGray", null);

                await Shell.Current.Navigation.PushModalAsync(galleryNavPage);
            }
        }
    }

    private async Task OnTakeAPhotoImageButtonTappedAsync()
    {
        if (BindingContext is StopDetailsOrderItemAndOrder stopDetailCellContext)
        {
            ImageGalleryForm gallery = new ImageGalleryForm
            {
                Images = stopDetailCellContext.Images
            };
            gallery.DeletePhoto += Gallery_DeletePhoto;
            gallery.ImagesChanged += Gallery_ImagesChanged;
            // The gallery receives the item's current photo list and the item itself, and its
            // delete and change events route back through this cell.
            gallery.orderItem = stopDetailCellContext.OrderItem;

            var galleryNavPage = new NavigationPage(gallery);
            galleryNavPage.BarBackgroundColor = ColorsExtensions.FromResource("DarkBackgroundGray", null);

            await Shell.Current.Navigation.PushModalAsync(galleryNavPage);
        }
    }

    private void Gallery_ImagesChanged(object sender, ImagesChangedEventArgs e)
    {
        ImagesChanged?.Invoke(this, e);
    }

    private async void Gallery_DeletePhoto(object sender, DeletePhotoEventArgs e)
    {
        OrderItemPhoto photo = e.photo.orderItemPhoto;
        OrderItem orderItem = e.orderItem;

        await App.LoadingOverlay.ShowUntilDone(async () =>
        {
            // Local photos have their file removed and leave the store immediately; other photos
            // are only marked for deletion in the store.
            if (photo.IsLocal)
            {
                DeleteFile(photo.Identifier);
                orderItem.TransientFileStore.Delete(photo);
            }
            else
            {
                orderItem.TransientFileStore.MarkForDelete(photo);
            }

            // The route is saved before RemovedPhoto fires, and all of it runs inside the loading
            // overlay, so listeners see the persisted state.
            await App.PersistCurrentRoute();
            RemovedPhoto?.Invoke(this, new EventArgs());
        });
    }

    private void SplitButton_SelectedTextChanged(object sender, EventArgs e)
    {
        if (sender is SplitButton splitButton)
        {
            if (BindingContext is StopDetailsOrderItemAndOrder stopDetailCellContext)
            {
                if (splitButton.SelectedText != null)
                {
                    if (stopDetailCellContext.Order.isDelivery)
                    {
                        // Any text other than the exact completed label, such as "Not Delivered",
                        // sets isComplete to false.
                        stopDetailCellContext.OrderItem.isComplete = splitButton.SelectedText == "Delivered";
                    }
                    else
                    {
                        stopDetailCellContext.OrderItem.isComplete = splitButton.SelectedText == "Picked Up";
                    }
                    stopDetailCellContext.isActionSelected = true;
                }

                // Raised even when SelectedText is null; in that case isComplete and
                // isActionSelected stay unchanged.
                DeliverPickupChanged?.Invoke(this, new DeliverPickupChangedArgs(stopDetailCellContext.OrderItem));
            }
        }
    }
}
