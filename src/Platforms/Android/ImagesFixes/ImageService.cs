/*
 * Takes a photo with the device camera and returns it as a new JPEG in the cache directory, with
 * its EXIF orientation applied to the pixels. CapturePhotoAsync reads the orientation through
 * GetImageOrientation and decodes the same stream into a bitmap. It then rotates the bitmap with a
 * matrix, re-encodes it and writes it under a GUID file name. A cancelled capture or any exception
 * along the way returns null, so callers must handle a null FileResult.
 */
using System;
using System.IO;
using Android.Graphics;
using Android.Provider;
using AndroidX.ExifInterface.Media;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using MauiRouteApp.Interfaces;

namespace MauiRouteApp.Platforms.Android.ImagesFixes;

public class ImageService : IImageService
{
    public async Task<FileResult> CapturePhotoAsync(MediaPickerOptions options = null)
    {
        FileResult jpegResult = null;
        try
        {
            var photo = await MediaPicker.Default.CapturePhotoAsync(options);
            Console.WriteLine("GOT A FILE RESULT FROM CAPTURE PHOTO ASYNC");
            if (photo == null)
                return null;

            // Load image, strip the exif data
            await using var fileStream = await photo.OpenReadAsync();
            Console.WriteLine("OPENED STREAM FOR FILE RESULT");
            // The stream is rewound before the EXIF read and again before decoding, because
            // ExifInterface advances it and the decoder needs the bytes from the start.
            fileStream.Position = 0;
            var orientation = GetImageOrientation(fileStream);
            Console.WriteLine("GOT IMAGE ORIENTATION");
            fileStream.Position = 0;
            var tempBitmap = await BitmapFactory.DecodeStreamAsync(fileStream);
            Console.WriteLine("CREATED BITMAP FROM DECODE STREAM ASYNC");

            // Rotate the bitmap to the supplied orientation.
            var matrix = new Matrix();
            // Only these six orientations change the matrix; any other value, including Undefined,
            // leaves it as identity and the pixels unrotated. For Rotate90, a 4000x3000 image
            // comes out as 3000x4000.
            switch (orientation)
            {
                case ImageOrientation.Rotate180:
                case ImageOrientation.FlipVertical:
                    matrix.PreRotate(180);
                    break;
                case ImageOrientation.Transpose:
                case ImageOrientation.Rotate90:
                    matrix.PreRotate(90);
                    break;
                case ImageOrientation.Transverse:
                case ImageOrientation.Rotate270:
                    matrix.PreRotate(-90);
                    break;
            }

            var bmp = Bitmap.CreateBitmap(tempBitmap, 0, 0, tempBitmap.Width, tempBitmap.Height, matrix, true);
            // CreateBitmap hands back the source itself when nothing is rotated.
            if (bmp != tempBitmap)
                tempBitmap.Recycle();
            tempBitmap = null;

            using (var outStream = new MemoryStream())
            {
                Console.WriteLine("CREATED MEMORY STREAM OUTSTREAM");
                // Encoding from the bitmap writes no EXIF block, so the rotation above is the only
                // thing that keeps the photo upright; quality 100 keeps compression loss as low as
                // it goes.
                await bmp.CompressAsync(Bitmap.CompressFormat.Jpeg, 100, outStream); // jpeg bitmap to outStream
                bmp.Recycle();
                Console.WriteLine("COMPRESSED AND WROTE BYTES TO OUT STREAM");
                outStream.Position = 0;
                
                // Save as file
                string jpegFilename = System.IO.Path.Combine(FileSystem.CacheDirectory, $"{Guid.NewGuid()}.jpg");
                Console.WriteLine("CREATED PATH FOR THE JPEG FILE");

                await File.WriteAllBytesAsync(jpegFilename, outStream.ToArray());
                Console.WriteLine("WROTE OUTSTREAM BYTES TO DISK IN FILE: " + jpegFilename);

                jpegResult = new FileResult(jpegFilename);

            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Exception while creating image: {ex}");
        }
        return jpegResult;
    }

    ImageOrientation GetImageOrientation(Stream stream)
    {
        // Read the EXIF orientation tag.
        var exif = new ExifInterface(stream);
        
        // Check out image orientation.
        string orientation = exif.GetAttribute(ExifInterface.TagOrientation);
        // A missing or empty tag maps to Undefined. Otherwise the tag text is parsed into the
        // enum, and numeric text gives the member with that underlying value. Text that is neither
        // a number nor a member name throws, and the caller's catch turns that into a null result.
        var result = string.IsNullOrEmpty(orientation) ? ImageOrientation.Undefined : (ImageOrientation)Enum.Parse(typeof(ImageOrientation), orientation);

        // Dispose the EXIF interface
        exif.Dispose();
        return result;
    }
}
