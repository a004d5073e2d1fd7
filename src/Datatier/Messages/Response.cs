/*
 * Base reply: ok starts true and message starts empty. IsQueued, IsNetworkError and the
 * originating Request are marked JsonRequestIgnore. NotificationResponse adds a notifications list
 * that starts empty.
 */
using MauiRouteApp.Datatier.Maindefs;

namespace MauiRouteApp.Datatier.Messages;

public class Response {
	public ushort code;
	public string responseID = "";
	public bool ok = true;
	public string message = "";

	[JsonRequestIgnore]
	public bool IsQueued = false;
	[JsonRequestIgnore]
	public bool IsNetworkError = false;
	[JsonRequestIgnore]
	public Request? Request;
} 

public class NotificationResponse : Response {
	public NotificationResponse() : base() {}
	public List<Notification> notifications = new();
}
