/*
 * Abstract page base: its constructor loads the XAML content, then calls Vtils.FillAndExpand on
 * the page, while ProcessNotification and Show are empty virtual hooks. DeletePhotoEventArgs pairs
 * a photo wrapper with its order item.
 */
using MauiRouteApp.Datatier.Maindefs;
using MauiRouteApp.Components;
using MauiRouteApp.Datatier;


namespace MauiRouteApp.Views;

public abstract partial class Form : ContentPage
{
	public FormHeader Header { get; set; }
	public event EventHandler Hide;
	protected abstract void Init();

	protected Form()
	{
		InitializeComponent();
		Vtils.FillAndExpand(this);
	}

	public virtual async Task ProcessNotification(Notification notification)
	{
	}

	public virtual async Task Show()
	{
	}
}


public class DeletePhotoEventArgs: EventArgs
{
    public OrderItemPhotoWrapper photo { get; private set; }
	public OrderItem orderItem { get; private set; }

    /// <summary>
    /// Stores both arguments as given, with no null checks.
    /// </summary>
    public DeletePhotoEventArgs(OrderItemPhotoWrapper photo_, OrderItem orderItem_)
    {
        photo     = photo_;
		orderItem = orderItem_;
    }
}
