// Stand-in for the CommunityToolkit.Maui package (no registry here serves it): only the members the
// app calls. StatusBarBehavior (holds its colour and style), DrawingView (holds its lines and really
// renders them to PNG with SkiaSharp; DrawStroke lets the phone stand-in play a driver's stroke),
// HideKeyboardAsync and UseMauiCommunityToolkit.
using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Core;
using SkiaSharp;

[assembly: Microsoft.Maui.Controls.XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Behaviors")]
[assembly: Microsoft.Maui.Controls.XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]
[assembly: Microsoft.Maui.Controls.XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Core")]

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        /// <summary>Nothing to register here; returns the builder.</summary>
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Core
{
    public enum StatusBarStyle { Default, LightContent, DarkContent }

    public enum DrawingViewOutputOption { Lines, FullCanvas }

    public interface IDrawingLine
    {
        ObservableCollection<PointF> Points { get; set; }
        Color LineColor { get; set; }
        float LineWidth { get; set; }
    }

    public class DrawingLineStartedEventArgs : EventArgs
    {
        public DrawingLineStartedEventArgs(PointF point) => Point = point;
        public PointF Point { get; }
    }

    public class DrawingLineCompletedEventArgs : EventArgs
    {
        public DrawingLineCompletedEventArgs(IDrawingLine lastDrawingLine) => LastDrawingLine = lastDrawingLine;
        public IDrawingLine LastDrawingLine { get; }
    }
}

namespace CommunityToolkit.Maui.Core.Platform
{
    public static class KeyboardExtensions
    {
        /// <summary>No soft keyboard exists here: nothing is hidden, so the answer is false.</summary>
        public static Task<bool> HideKeyboardAsync(this ITextInput targetView, CancellationToken token) =>
            Task.FromResult(false);
    }
}

namespace CommunityToolkit.Maui.Behaviors
{
    /// <summary>
    /// The toolkit's behavior sets the platform status bar's colour and style on the page it is
    /// attached to; this stub only stores the two values.
    /// </summary>
    public class StatusBarBehavior : Behavior<Page>
    {
        public static readonly BindableProperty StatusBarColorProperty =
            BindableProperty.Create(nameof(StatusBarColor), typeof(Color), typeof(StatusBarBehavior), Colors.Black);

        public static readonly BindableProperty StatusBarStyleProperty =
            BindableProperty.Create(nameof(StatusBarStyle), typeof(StatusBarStyle), typeof(StatusBarBehavior), StatusBarStyle.Default);

        public Color StatusBarColor
        {
            get => (Color)GetValue(StatusBarColorProperty);
            set => SetValue(StatusBarColorProperty, value);
        }

        public StatusBarStyle StatusBarStyle
        {
            get => (StatusBarStyle)GetValue(StatusBarStyleProperty);
            set => SetValue(StatusBarStyleProperty, value);
        }
    }
}

namespace CommunityToolkit.Maui.Views
{
    public class DrawingLine : IDrawingLine
    {
        public ObservableCollection<PointF> Points { get; set; } = new();
        public Color LineColor { get; set; } = Colors.Black;
        public float LineWidth { get; set; } = 5;
    }

    /// <summary>
    /// The toolkit's DrawingView shows its lines on screen and adds lines as the user draws on it
    /// through its platform handler; this stub shows nothing on screen and gets lines only through
    /// Lines or DrawStroke.
    /// </summary>
    public class DrawingView : View
    {
        public static readonly BindableProperty LineColorProperty =
            BindableProperty.Create(nameof(LineColor), typeof(Color), typeof(DrawingView), Colors.Black);

        public static readonly BindableProperty LineWidthProperty =
            BindableProperty.Create(nameof(LineWidth), typeof(float), typeof(DrawingView), 5f);

        public static readonly BindableProperty IsMultiLineModeEnabledProperty =
            BindableProperty.Create(nameof(IsMultiLineModeEnabled), typeof(bool), typeof(DrawingView), false);

        public static readonly BindableProperty LinesProperty =
            BindableProperty.Create(nameof(Lines), typeof(ObservableCollection<IDrawingLine>), typeof(DrawingView),
                defaultValueCreator: _ => new ObservableCollection<IDrawingLine>());

        public Color LineColor
        {
            get => (Color)GetValue(LineColorProperty);
            set => SetValue(LineColorProperty, value);
        }

        public float LineWidth
        {
            get => (float)GetValue(LineWidthProperty);
            set => SetValue(LineWidthProperty, value);
        }

        public bool IsMultiLineModeEnabled
        {
            get => (bool)GetValue(IsMultiLineModeEnabledProperty);
            set => SetValue(IsMultiLineModeEnabledProperty, value);
        }

        public ObservableCollection<IDrawingLine> Lines
        {
            get => (ObservableCollection<IDrawingLine>)GetValue(LinesProperty);
            set => SetValue(LinesProperty, value);
        }

        public event EventHandler<DrawingLineStartedEventArgs> DrawingLineStarted;
        public event EventHandler<DrawingLineCompletedEventArgs> DrawingLineCompleted;

        public void Clear() => Lines.Clear();

        /// <summary>
        /// Plays one stroke as a finger would draw it (used by the phone stand-in): started event,
        /// the line added (replacing earlier lines unless multi-line mode is on), completed event.
        /// </summary>
        public void DrawStroke(IEnumerable<PointF> points)
        {
            var line = new DrawingLine
            {
                Points = new ObservableCollection<PointF>(points),
                LineColor = LineColor,
                LineWidth = LineWidth,
            };
            if (line.Points.Count == 0)
                return;
            DrawingLineStarted?.Invoke(this, new DrawingLineStartedEventArgs(line.Points[0]));
            if (!IsMultiLineModeEnabled)
                Lines.Clear();
            Lines.Add(line);
            DrawingLineCompleted?.Invoke(this, new DrawingLineCompletedEventArgs(line));
        }

        /// <summary>
        /// Renders the lines to a PNG of the desired size (a size of 0 or less takes the size of
        /// what is rendered: the canvas, or the lines' box). FullCanvas scales the whole canvas on the view's background (white when none);
        /// Lines scales the lines' bounding box on a transparent background.
        /// </summary>
        public Task<Stream> GetImageStream(double desiredWidth, double desiredHeight, DrawingViewOutputOption option)
        {
            var lines = Lines.Where(l => l.Points.Count > 0).ToList();
            var all = lines.SelectMany(l => l.Points).ToList();
            float pad = lines.Count > 0 ? lines.Max(l => l.LineWidth) / 2 : 0;

            SKRect source;
            SKColor background;
            if (option == DrawingViewOutputOption.FullCanvas)
            {
                float w = (float)(Width > 0 ? Width : WidthRequest > 0 ? WidthRequest : all.Count > 0 ? all.Max(p => p.X) + pad : 1);
                float h = (float)(Height > 0 ? Height : HeightRequest > 0 ? HeightRequest : all.Count > 0 ? all.Max(p => p.Y) + pad : 1);
                source = new SKRect(0, 0, Math.Max(w, 1), Math.Max(h, 1));
                var color = (Background as SolidColorBrush)?.Color ?? BackgroundColor ?? Colors.White;
                background = ToSk(color);
            }
            else
            {
                source = all.Count == 0
                    ? new SKRect(0, 0, 1, 1)
                    : new SKRect(all.Min(p => p.X) - pad, all.Min(p => p.Y) - pad, all.Max(p => p.X) + pad, all.Max(p => p.Y) + pad);
                background = SKColors.Transparent;
            }

            int width = Math.Max(1, (int)Math.Round(desiredWidth > 0 ? desiredWidth : source.Width));
            int height = Math.Max(1, (int)Math.Round(desiredHeight > 0 ? desiredHeight : source.Height));
            float scale = Math.Min(width / Math.Max(source.Width, 1e-3f), height / Math.Max(source.Height, 1e-3f));

            using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
            var canvas = surface.Canvas;
            canvas.Clear(background);
            canvas.Scale(scale);
            canvas.Translate(-source.Left, -source.Top);
            foreach (var line in lines)
            {
                using var paint = new SKPaint
                {
                    Color = ToSk(line.LineColor ?? LineColor),
                    StrokeWidth = line.LineWidth,
                    Style = SKPaintStyle.Stroke,
                    StrokeCap = SKStrokeCap.Round,
                    StrokeJoin = SKStrokeJoin.Round,
                    IsAntialias = true,
                };
                using var path = new SKPath();
                path.MoveTo(line.Points[0].X, line.Points[0].Y);
                foreach (var p in line.Points.Skip(1))
                    path.LineTo(p.X, p.Y);
                if (line.Points.Count == 1)
                    path.LineTo(line.Points[0].X, line.Points[0].Y);
                canvas.DrawPath(path, paint);
            }
            canvas.Flush();

            using var image = surface.Snapshot();
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            return Task.FromResult<Stream>(new MemoryStream(data.ToArray()));
        }

        static SKColor ToSk(Color c) =>
            new((byte)(c.Red * 255), (byte)(c.Green * 255), (byte)(c.Blue * 255), (byte)(c.Alpha * 255));
    }
}
