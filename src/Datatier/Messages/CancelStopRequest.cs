/*
 * Message pair for cancelStop, carrying a stop id, an optional cancel reason and a client
 * timestamp; the reply derives straight from Response, so it has a routeVersion but no
 * notifications.
 */
using MauiRouteApp.Datatier.Maindefs;
using static MauiRouteApp.Datatier.Timezones;

namespace MauiRouteApp.Datatier.Messages;

public class CancelStopRequest : Request {
	public CancelStopRequest() : base() {
		Command = Command.cancelStop;
		ResponseType = typeof(CancelStopResponse);
	}
	public string? cancelReason;
	public string? stop_id;
	public long clientTimestamp = Utils.TimestampPositiveInfinity;
}

public class CancelStopResponse : Response {
	public CancelStopResponse() : base() { }
	public long routeVersion = 0;
}
