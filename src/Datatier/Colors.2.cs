namespace MauiRouteApp.Datatier;

/// <summary>
/// Looks up brand colours from the application resources when the type is first used.
/// Application.Current and the resources must already exist by then, or the cast fails.
/// </summary>
public class Colors
{
	public static Color Primary = Get("Primary");
	public static Color IOSWhite = Get("IOSWhite");
	public static Color IOSOutline = Get("IOSOutline");

	static Color Get(string name)
	{
		return (Color)Microsoft.Maui.Controls.Application.Current.Resources[name];
	}
}
