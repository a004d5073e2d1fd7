/*
 * Message pair for the endRoute command, carrying a route id and a client timestamp; the reply
 * holds only the notifications list it inherits.
 */
using MauiRouteApp.Datatier.Maindefs;
using static MauiRouteApp.Datatier.Timezones;

namespace MauiRouteApp.Datatier.Messages;

public class EndRouteRequest : Request {
	public EndRouteRequest() : base() {
		Command = Command.endRoute;
		ResponseType = typeof(EndRouteResponse);
	}
	public string route_id = Constants.nullID;
	public long clientTimestamp = Utils.TimestampPositiveInfinity;
}

public class EndRouteResponse : NotificationResponse {
	public EndRouteResponse() : base() { }
}
