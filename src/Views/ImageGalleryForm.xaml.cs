/*
 * Shows an order item's photos in a carousel as a modal page and lets the user add photos with the
 * camera or delete the one on screen. A new photo is taken, fitted to 800x600, encoded as JPEG,
 * saved to app storage and to the app data folder, added to the order item's transient file store,
 * and the route is then persisted. Each add or remove edits the bound list, renumbers captions,
 * assigns a fresh list to Images and raises ImagesChanged. Images and orderItem must be set before
 * the page is shown.
 */
using MauiRouteApp.Datatier.Maindefs;
using SkiaSharp;

namespace MauiRouteApp.Views;

public partial class ImageGalleryForm : ContentPage
{
    public event EventHandler<DeletePhotoEventArgs>? DeletePhoto;
    public event EventHandler<ImagesChangedEventArgs>? ImagesChanged;
    /// <summary>
    /// Sent with every event and used as the store for new photos, so it must be set before the
    /// camera workflow runs.
    /// </summary>
    public OrderItem orderItem { get; set; }

    /// <summary>
    /// Two-way binding, so each list assigned by AddPhoto or RemovePhoto flows back to the binding
    /// source.
    /// </summary>
    public static readonly BindableProperty ImagesProperty =
        BindableProperty.Create(
            nameof(Images),
            typeof(List<OrderItemPhotoWrapper>),
            typeof(ImageGalleryForm),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay
        );

    public List<OrderItemPhotoWrapper> Images
    {
        get => GetValue(ImagesProperty) as List<OrderItemPhotoWrapper>;
        set => SetValue(ImagesProperty, value);
    }

    /// <summary>
    /// Makes the camera open automatically only once per page instance, even if the page is
    /// navigated to again.
    /// </summary>
    private bool _hasStartedPhotoWorkflow = false;
    private bool isPopping = false; // Guard to prevent double-pop

    public ImageGalleryForm()
    {
        InitializeComponent();

        BindingContext = this;
    }

    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);

        // Images is read directly here, so it must already hold a list when the page appears.
        if (!_hasStartedPhotoWorkflow && Images.Count == 0)
        {
            _hasStartedPhotoWorkflow = true;
            // Started without awaiting so navigation is not held up while the camera is open.
            _ = TakePhotoWorkflow();
        }
    }

    private void AddPhoto(OrderItemPhotoWrapper p)
    {
        var images = this.Images;

        images.Add(p);

        UpdatePhotoCaptions(images);

        // Assigns a new list instance because setting the same reference would not count as a
        // change, and the carousel would not refresh.
        Images = new(images);

        ImagesChanged?.Invoke(this, new()
        {
            Images = Images,
            OrderItem = orderItem
        });
    }

    private void RemovePhoto(OrderItemPhotoWrapper p)
    {
        var images = this.Images;
        
        images.Remove(p);

        UpdatePhotoCaptions(images);

        Images = new(images);

        ImagesChanged?.Invoke(this, new()
        {
            Images = Images,
            OrderItem = orderItem
        });
    }

    private async void OnDonePressed(object sender, EventArgs e)
    {
        if (!isPopping)
        {
            isPopping = true; // Prevent re-entrance
            await Navigation.PopModalAsync();
        }
    }

    private void CarouselView_PositionChanged(object? sender, PositionChangedEventArgs e)
    {
        // restore position
        if (sender is CarouselView cv)
        {
            // Clamps the position to the item range, which can be exceeded right after a deletion
            // shrinks the list; an empty list gives -1, and its position stays at 0.
            int maxPosition = CarouselMaxIndex;

            // Example: with three photos, deleting the one at position 2 leaves a maximum index of
            // 1, so position 2 is clamped to 1.
            if (e.CurrentPosition > maxPosition)
            {
               cv.Position = Math.Max(maxPosition, 0);
            }

            if (e.CurrentPosition < 0)
            {
                cv.Position = 0;
            }
        }
    }

    private async void OnDeletePressed(object sender, EventArgs e)
    {
        // Checked against the count because the carousel position can briefly exceed the list
        // after it shrinks.
        int index = _carousel.Position;

        if (index >= Images.Count)
            return;

        OrderItemPhotoWrapper photo = Images[index];

        // Both buttons stay disabled while the dialog is open, so an add or delete cannot start in
        // the meantime.
        AddPhotoButton.IsEnabled = false;
        DeletePhotoButton.IsEnabled = false;

        bool shouldDelete = await App.DisplayAlert(
            "Confirm Deletion",
            "Are you sure you'd like to delete this photo?",
            "YES",
            "NO");

        if (!shouldDelete)
        {
            AddPhotoButton.IsEnabled = true;
            DeletePhotoButton.IsEnabled = true;
            return;
        }

        // Raised before the local removal, with the photo and order item, so handlers can delete
        // the stored file.
        DeletePhoto?.Invoke(this, new DeletePhotoEventArgs(photo, orderItem));

        RemovePhoto(photo);

        AddPhotoButton.IsEnabled = true;
        DeletePhotoButton.IsEnabled = true;

        return;
    }

    private async void OnAddPhotosPressed(object sender, EventArgs e)
    {
        await TakePhotoWorkflow();
        return;
    }

    private async Task TakePhotoWorkflow()
    {
        var haveCameraPermission = await App.GetCameraPermissions();
        // Without camera permission the workflow ends silently and the buttons are left as they
        // were.
        if (!haveCameraPermission)
        {
            return;
        }

        // Show loading overlay
        await App.LoadingOverlay.ShowUntilDone(async () =>
        {
            AddPhotoButton.IsEnabled = false;
            DeletePhotoButton.IsEnabled = false;

            // Capture photo
            byte[] fileBytes = await App.TakePhoto();
            // Null means no photo was taken, so the buttons are re-enabled and nothing is stored.
            if (fileBytes == null)
            {
                AddPhotoButton.IsEnabled = true;
                DeletePhotoButton.IsEnabled = true;
                return;
            }

            // The GUID string is the storage key, the file name in the app data folder and the
            // store identifier.
            string uniqueFileName = Guid.NewGuid().ToString();

            Size maxSize = new(800, 600);

            // decode
            using (SKBitmap bitmap = SKBitmap.Decode(fileBytes))
            {
                // Fit the photo inside the bounds, keeping its aspect ratio
                var fittedSize = Utils.LetterBoxSize(new Size(bitmap.Width, bitmap.Height), maxSize);

                // Casting to int truncates fractional sizes, so the result can be one pixel
                // smaller than the fitted size.
                using (SKBitmap resizedBitmap = new((int)fittedSize.Width, (int)fittedSize.Height))
                {

                    // Draw the resized bitmap
                    using (SKCanvas canvas = new(resizedBitmap))
                    {
                        // Mapping the whole source rectangle onto the fitted rectangle scales the
                        // entire photo rather than cropping it.
                        canvas.DrawBitmap(
                            bitmap,
                            new SKRect(0, 0, bitmap.Width, bitmap.Height),
                            new SKRect(0, 0, (int)fittedSize.Width, (int)fittedSize.Height)
                        );

                        // Create the encoded image
                        using (SKImage image = SKImage.FromBitmap(resizedBitmap))
                        using (SKData encoded = image.Encode(SKEncodedImageFormat.Jpeg, 100))
                        {
                            // Save to cache
                            await App.CrossStorage.SaveFile(uniqueFileName, encoded.ToArray());

                            // A second copy of the same JPEG bytes is written under the same GUID
                            // name in the app data directory.
                            string filePath = Path.Combine(FileSystem.AppDataDirectory, uniqueFileName);
                            using var stream = new MemoryStream(encoded.ToArray());
                            using var newStream = System.IO.File.OpenWrite(filePath);
                            await stream.CopyToAsync(newStream);
                        }
                    }
                }
            }

            orderItem.TransientFileStore.Add(new()
            {
                Identifier = uniqueFileName,
                IsLocal = true,
                OrderItemId = orderItem._id
            });

            await App.PersistCurrentRoute();

            // Relies on the entry just added being the last visible item in the store.
            int newPhotoIndex = orderItem.TransientFileStore.VisibleCount - 1;

            OrderItemPhoto newPhoto = orderItem.TransientFileStore.VisibleItems[newPhotoIndex];

            AddPhoto(new(newPhoto, ""));

            AddPhotoButton.IsEnabled = true;
            DeletePhotoButton.IsEnabled = true;

            return;
        });
    }

    // Update captions manually after add or delete
    private void UpdatePhotoCaptions(List<OrderItemPhotoWrapper> photos)
    {
        // Example: with three photos the captions become "Image 1/3", "Image 2/3" and "Image 3/3".
        int total = photos.Count;
        int index = 0;
        foreach (var photo in photos)
        {
            index++;
            photo.Subtitle = $"Image {index}/{total}";
        }
    }

    private int CarouselMaxIndex
    {
        get
        {
            var items = _carousel.ItemsSource;
            // ItemsSource is non-generic, so its items are counted through Cast; an empty source
            // gives a result of -1.
            int count = items.Cast<object>().Count();
            return count - 1;
        }
    }

    private void ImageButton_PreviousPressed(object sender, EventArgs e)
    {
        CarouselView cv = _carousel;
        int currentPosition = cv.Position;

        // At the first photo there is nothing earlier to move to.
        if (currentPosition == 0)
        {
            return; // nothing to do
        }

        cv.Position = currentPosition - 1;
    }

    private void ImageButton_NextPressed(object sender, EventArgs e)
    {
        CarouselView cv = _carousel;
        int currentPosition = cv.Position;

        // At the last index there is nothing later to move to; with an empty list the index is -1.
        if (currentPosition == CarouselMaxIndex)
        {
            return; // nothing to do
        }

        cv.Position = currentPosition + 1;
    }
}
