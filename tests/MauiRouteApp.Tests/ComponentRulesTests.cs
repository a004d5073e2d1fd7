/*
 * Builds a Field and a Console on the app's thread through the shared phone and checks which grid
 * cell each part lands in.
 */
using MauiRouteApp.Components;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Xunit;

namespace MauiRouteApp.Tests;

/// <summary>Components placing their parts in a grid, made in the app on this process's phone.</summary>
[Collection("App")]
public class ComponentRulesTests
{
    private readonly AppFixture _app;

    public ComponentRulesTests(AppFixture app) => _app = app;

    private static (int, int) Cell(BindableObject view) => (Grid.GetRow(view), Grid.GetColumn(view));

    [Fact]
    public void FieldAndConsolePutEachPartInItsOwnCell()
    {
        _app.Phone.Call(() =>
        {
            // The header is expected at the first point, with Y as the row and X as the column:
            // Point(1, 2) gives row 2, column 1.
            var field = new Field<Entry>(new Grid(), new Point(1, 2), new Point(2, 2), "Name", "none", new Entry());
            Assert.Equal((2, 1), Cell(field.HeaderComponent));

            // The Console's content is a StackLayout whose second child is the grid; its three
            // children are expected in row 0, columns 0 to 2.
            var grid = (Grid)((StackLayout)new Components.Console().Content).Children[1];
            Assert.Equal(new[] { (0, 0), (0, 1), (0, 2) }, grid.Children.Select(c => Cell((BindableObject)c)));
            return Task.FromResult(true);
        });
    }
}
