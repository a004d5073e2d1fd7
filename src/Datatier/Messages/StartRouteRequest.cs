/*
 * Message pair for the startRoute command, carrying a route id and a client timestamp; the reply
 * returns notifications and a routeVersion that starts at 0.
 */
using MauiRouteApp.Datatier.Maindefs;
using static MauiRouteApp.Datatier.Timezones;

namespace MauiRouteApp.Datatier.Messages;

public class StartRouteRequest : Request {
	public StartRouteRequest() : base() {
		Command = Command.startRoute;
		ResponseType = typeof(StartRouteResponse);
	}
	public string route_id = Constants.nullID;
	public long clientTimestamp = Utils.TimestampPositiveInfinity;
}

public class StartRouteResponse : NotificationResponse {
	public StartRouteResponse() : base() { }
	public long routeVersion = 0;
}
