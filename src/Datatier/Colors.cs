/*
 * Static colour values shared across the app, each built once from a hex string by Color.FromArgb
 * and read through static fields.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
namespace MauiRouteApp.Datatier;

public partial class Colors
{
    public Colors() { }
    public static readonly Color Primary = Color.FromArgb("0E4674");
    public static readonly Color PrimaryDark = Color.FromArgb("235c84");
    public static readonly Color IOSWhite = Color.FromArgb("f7f7f7");
    public static readonly Color IOSOutline = Color.FromArgb("cacaca");
}
