/*
 * Wraps a Syncfusion signature pad that draws black strokes between 1 and 6 thick. Each completed
 * stroke is passed on as FingerReleased. GetBytes exports the drawing by finding
 * ToImageSourceAsync through reflection and reading the returned image stream into a byte array.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Syncfusion.Maui.SignaturePad;

namespace MauiRouteApp.Components
{
    public class SignaturePad : ContentView
    {
        private readonly Syncfusion.Maui.SignaturePad.SfSignaturePad _signaturePad;
        private readonly Queue<TaskCompletionSource<byte[]>> _getBytesRequestQueue = new Queue<TaskCompletionSource<byte[]>>();

        public SignaturePad()
        {
            _signaturePad = new Syncfusion.Maui.SignaturePad.SfSignaturePad
            {
                StrokeColor = Colors.Black,
                MinimumStrokeThickness = 1,
                MaximumStrokeThickness = 6
            };
            // Relayed, so callers listen to this wrapper rather than to the inner control.
            _signaturePad.DrawCompleted += OnDrawCompleted;

            Content = _signaturePad;
        }

        public EventHandler FingerReleased;

        public void Clear()
        {
            _signaturePad.Clear();
        }

        public async Task<byte[]> GetBytes(int quality = 100)
        {
            // Looked up by name at run time as a public instance method; if none is found,
            // GetMethod gives null and the else branch throws.
            var toImageSourceMethod = typeof(Syncfusion.Maui.SignaturePad.SfSignaturePad).GetMethod("ToImageSourceAsync");
            if (toImageSourceMethod != null)
            {
                // Invoked with no arguments and cast to Task<ImageSource>; a method with another
                // signature would make the invoke or the cast throw.
                var imageSource = await (Task<ImageSource>)toImageSourceMethod.Invoke(_signaturePad, null);
                // Only stream-backed image sources can be read into bytes; any other kind throws.
                if (imageSource is IStreamImageSource streamImageSource)
                {
                    using var stream = await streamImageSource.GetStreamAsync();
                    // Sizing by Length needs a seekable stream; ReadExactlyAsync reads on until the
                    // array is full, however many chunks the stream delivers.
                    var bytes = new byte[stream.Length];
                    await stream.ReadExactlyAsync(bytes, 0, bytes.Length);
                    return bytes;
                }
                else
                {
                    throw new NotImplementedException("ImageSource is not an IStreamImageSource.");
                }
            }
            else
            {
                throw new NotImplementedException("ToImageSourceAsync method not found.");
            }
        }

        private void OnDrawCompleted(object sender, EventArgs e)
        {
            FingerReleased?.Invoke(this, e);
        }
    }
}
