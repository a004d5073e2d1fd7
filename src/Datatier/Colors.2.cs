namespace MauiRouteApp.Datatier;

/// <summary>
/// Looks up brand colours from the application resources when the type is first used.
/// Application.Current and the resources must already exist by then, or the cast fails.
/// </summary>
public partial class Colors
{
	static Color Get(string name)
	{
		return (Color)Microsoft.Maui.Controls.Application.Current.Resources[name];
	}
}
