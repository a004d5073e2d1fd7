/*
 * Groups one form row: a header view, an optional read-only value label and an optional editable
 * control of type T. These are placed either into Grid cells or appended to view collections. The
 * viewable label and the editable control share one cell or parent, and SetMode shows one or the
 * other, so each field switches between view and edit mode. Reset and the Update methods write to
 * whichever control type T actually is, and log an error for types they do not handle.
 */
namespace MauiRouteApp.Components;

public class Field<T> where T : View
{
	public View HeaderComponent;
	public PlaceholderLabel ViewableComponent;
	public T EditableComponent;

	public object Name { get; internal set; }
	
	public Field(Grid parent, Point headerPoint, Point viewableEditablePoint, View headerComponent, string viewablePlaceholderText, T editableComponent = default)
	{
		Init(parent, headerPoint, viewableEditablePoint, headerComponent, viewablePlaceholderText, editableComponent);
	}

	public Field(Grid parent, Point headerPoint, Point viewableEditablePoint, string labelText, string viewablePlaceholderText, T editableComponent = default)
	{
		Init(parent, headerPoint, viewableEditablePoint, Vtils.LeftLabel(labelText), viewablePlaceholderText, editableComponent);
	}
	
	/// <summary>
	/// Uses the same collection for header and value views, appending them in the order header,
	/// viewable, editable.
	/// </summary>
	public Field(ICollection<View> parent, View headerComponent, string viewablePlaceholderText, T editableComponent = default)
	{
		Init(parent, parent, headerComponent, viewablePlaceholderText, editableComponent);
	}

	public Field(ICollection<View> parent, string labelText, string viewablePlaceholderText, T editableComponent = default)
	{
		Init(parent, parent, Vtils.LeftLabel(labelText), viewablePlaceholderText, editableComponent);
	}
	
	public Field(ICollection<View> headerParent, ICollection<View> viewableEditableParent, View headerComponent, string viewablePlaceholderText, T editableComponent)
	{
		Init(headerParent, viewableEditableParent, headerComponent, viewablePlaceholderText, editableComponent);
	}
	
	public Field(ICollection<View> headerParent, ICollection<View> viewableEditableParent, string labelText, string viewablePlaceholderText, T editableComponent)
	{
		Init(headerParent, viewableEditableParent, Vtils.LeftLabel(labelText), viewablePlaceholderText, editableComponent);
	}

	/// <summary>
	/// Coordinates are truncated to int; for example, headerPoint (0,2) with viewableEditablePoint
	/// (1,2) puts the header at column 0 and both value views stacked in column 1 of row 2.
	/// </summary>
	void Init(Grid parent, Point headerPoint, Point viewableEditablePoint, View headerComponent, string viewablePlaceholderText, T editableComponent)
	{
		var fontSize = Vtils.StandardLabelFontSize();

		HeaderComponent = headerComponent;
		// A null placeholder means no viewable label at all, while an empty string still creates
		// one.
		ViewableComponent = viewablePlaceholderText == null ? null : Vtils.RightLabel(viewablePlaceholderText);
		EditableComponent = editableComponent;

		// Only a header that is itself a Label gets the standard size; a label wrapped in another
		// view keeps its own size.
		if (HeaderComponent is Label headerComponentLabel) headerComponentLabel.FontSize = fontSize;
		if (ViewableComponent != null) ViewableComponent.FontSize = fontSize;
		
		// The header goes in the grid cell at headerPoint (X column, Y row).
		Grid.SetRow(headerComponent, (int)headerPoint.Y);
		Grid.SetColumn(headerComponent, (int)headerPoint.X);
		parent.Children.Add(headerComponent);

		if (parent != null && ViewableComponent != null)
		{
			Grid.SetRow(ViewableComponent, (int)viewableEditablePoint.Y);
			Grid.SetColumn(ViewableComponent, (int)viewableEditablePoint.X);
			parent.Children.Add(ViewableComponent);
		}
		
		if (parent != null && EditableComponent != null)
		{
			Grid.SetRow(EditableComponent, (int)viewableEditablePoint.Y);
			Grid.SetColumn(EditableComponent, (int)viewableEditablePoint.X);
			parent.Children.Add(EditableComponent);
		}
	}
	
	void Init(ICollection<View> headerParent, ICollection<View> viewableEditableParent, View headerComponent, string viewablePlaceholderText, T editableComponent)
	{
		var fontSize = Vtils.StandardLabelFontSize();

		HeaderComponent = headerComponent;
		ViewableComponent = viewablePlaceholderText == null ? null : Vtils.RightLabel(viewablePlaceholderText);
		EditableComponent = editableComponent;

		if (HeaderComponent is Label headerComponentLabel) headerComponentLabel.FontSize = fontSize;
		if (ViewableComponent != null) ViewableComponent.FontSize = fontSize;
		
		// Null parents skip the add, leaving the caller to place those views elsewhere.
		if (headerParent != null) headerParent.Add(HeaderComponent);

		if (viewableEditableParent != null && ViewableComponent != null)
		{
			viewableEditableParent.Add(ViewableComponent);
		}
		
		if (viewableEditableParent != null && EditableComponent != null)
		{
			viewableEditableParent.Add(EditableComponent);
		}
	}
	
	public void Reset()
	{
		if (ViewableComponent != null) ViewableComponent.Text = "";

		// Type patterns test the runtime value, so a null EditableComponent matches no case and
		// falls through to the logged error. A Picker loses its items as well as its selection, so
		// the caller must refill them.
		switch (EditableComponent)
		{
			case Entry:
				(EditableComponent as Entry).Text = "";
				break;
			case Switch:
				(EditableComponent as Switch).IsToggled = false;
				break;
			case Picker:
				var picker = EditableComponent as Picker;
				picker.Items.Clear();
				picker.SelectedIndex = -1;
				break;
			case StackLayout:
				(EditableComponent as StackLayout).Children.Clear();
				break;
			default:
				Utils.Log(Utils.LogLevel.Error, $"Field.Reset not implemented for {typeof(T)}");
				break;
		}
	}

	public void UpdateHeader(string text)
	{
		Vtils.EachView(HeaderComponent, view =>
		{
			// Sets the text of Label views visited by Vtils.EachView and passes over other views.
			if (view is not Label) return false;
			((Label)view).Text = text;
			return true;
		});
	}

	public void UpdateEditable(string value)
	{
		if (EditableComponent is Entry)
			(EditableComponent as Entry).Text = value;
		else
			Utils.Log(Utils.LogLevel.Error, $"Field.UpdateEditable(string) not implemented for {typeof(T)}");
	}

	public void UpdateEditable(bool value)
	{
		if (EditableComponent is Switch)
			(EditableComponent as Switch).IsToggled = value;
		else
			Utils.Log(Utils.LogLevel.Error, $"Field.UpdateEditable(bool) not implemented for {typeof(T)}");
	}
	
	public void UpdateViewable(object value)
	{
		if (ViewableComponent != null)
			ViewableComponent.Text = value.ToString();
	}
	
	/// <summary>
	/// When disabled, all parts are hidden regardless of isViewMode. When enabled, the header is
	/// shown along with either the viewable label in view mode or the editable control in edit
	/// mode; for example, SetMode(false) shows the editable control.
	/// </summary>
	public void SetMode(bool isViewMode, bool isEnabled = true)
	{
		if (!isEnabled) HeaderComponent.IsVisible = false;
		if (!isEnabled && ViewableComponent != null) ViewableComponent.IsVisible = false;
		if (!isEnabled && EditableComponent != null) EditableComponent.IsVisible = false;
		
		if (!isEnabled) return;
		
		HeaderComponent.IsVisible = true;
		if (ViewableComponent != null) ViewableComponent.IsVisible = isViewMode;
		if (EditableComponent != null) EditableComponent.IsVisible = !isViewMode;
	}
}
