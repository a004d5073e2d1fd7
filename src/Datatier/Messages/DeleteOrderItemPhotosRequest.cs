/*
 * Message pair for deleteOrderItemPhotos, naming one order item id and a list of photo file ids;
 * the reply brings notifications and a routeVersion.
 */
using MauiRouteApp.Datatier.Maindefs;

namespace MauiRouteApp.Datatier.Messages;

public class DeleteOrderItemPhotosRequest : Request {
	public DeleteOrderItemPhotosRequest() : base() {
		Command = Command.deleteOrderItemPhotos;
		ResponseType = typeof(DeleteOrderItemPhotosResponse);
	}
	public string orderItem_id = Constants.nullID;
	public List<string> photoFile_ids = new List<string>();
}

public class DeleteOrderItemPhotosResponse : NotificationResponse {
	public DeleteOrderItemPhotosResponse() : base() { }
	public long routeVersion = 0;
}
