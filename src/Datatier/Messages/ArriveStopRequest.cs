/*
 * Message pair for the arriveStop command, carrying a stop id and a client timestamp; the reply
 * adds a routeVersion to the inherited notifications.
 */
using MauiRouteApp.Datatier.Maindefs;
using static MauiRouteApp.Datatier.Timezones;

namespace MauiRouteApp.Datatier.Messages;

public class ArriveStopRequest : Request {
	public ArriveStopRequest() : base() {
		Command = Command.arriveStop;
		ResponseType = typeof(ArriveStopResponse);
	}
	public string? stop_id;
	public long clientTimestamp = Utils.TimestampPositiveInfinity;
}

public class ArriveStopResponse : NotificationResponse {
	public ArriveStopResponse() : base() { }
	public long routeVersion = 0;
}
