namespace MauiRouteApp.Datatier;

/// <summary>
/// Looks up a brand colour from the application resources. Application.Current and the
/// resources must already exist, or the cast fails.
/// </summary>
public partial class Colors
{
	static Color Get(string name)
	{
		return (Color)Microsoft.Maui.Controls.Application.Current.Resources[name];
	}
}
