/*
 * Tappable icon: a centred Label in the font chosen by Utils.OnPlatform fills a padded transparent
 * ContentView, and taps anywhere on it raise Clicked with the button as sender.
 */
namespace MauiRouteApp.Components;

public class IconButton : ContentView
{
    public readonly Label Label;

    public EventHandler Clicked;
    
    public IconButton(string text = "", Color textColor = null)
    {
        BackgroundColor = Colors.Transparent;
        Padding = 10;
        
        Label = new Label
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            FontFamily = Utils.OnPlatform("fontawesome", "fontawesome.ttf#fontawesome"),
            Text = text,
            TextColor = textColor ?? Colors.White,
            FontSize = 25,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
        };
        // Clicked is raised only when someone has subscribed to that field.
        GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => Clicked?.Invoke(this, new EventArgs())) });
        Content = Label;
    }
}
