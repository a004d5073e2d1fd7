/*
 * A list view whose cells are built and filled through two callbacks. SetupViewCell runs once on
 * each newly created cell, and RenderViewCell runs whenever a cell's binding context becomes a
 * TObject. Cells created before SetupViewCell is assigned never get it.
 */
namespace MauiRouteApp.Components;

using System;
using Microsoft.Maui.Controls;

public class RenderableListView<TObject, TViewCell> : ListView where TObject: class where TViewCell: ViewCell, new() {
	public Action<TViewCell> SetupViewCell;
	public Action<TObject,TViewCell> RenderViewCell;

	public RenderableListView() : base(ListViewCachingStrategy.RetainElement) {
		this.HasUnevenRows = true;
		this.SeparatorVisibility = SeparatorVisibility.None;
		this.ItemTemplate = new DataTemplate(this.CreateNewViewCell);
		this.ItemTapped += this.HandleItemTapped;
	}

	ViewCell CreateNewViewCell() {
		var viewCell = new TViewCell();

		viewCell.BindingContextChanged += this.HandleViewCellBindingContextChanged;
		this.SetupViewCell?.Invoke(viewCell);

		return viewCell;
	}

	void HandleItemTapped(object sender, ItemTappedEventArgs e) {
		this.SelectedItem = null;
	}

	void HandleViewCellBindingContextChanged(object sender, EventArgs e) {
		if (this.RenderViewCell == null) {
			return;
		}

		var viewCell = (TViewCell)sender;

		if (viewCell.BindingContext is not TObject item) {
			return;
		}

		this.RenderViewCell(item, viewCell);
		// Rows have uneven heights, so the cell is resized after rendering changes its content.
		viewCell.ForceUpdateSize();
	}
}
