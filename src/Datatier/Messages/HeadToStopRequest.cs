/*
 * Message pair for the headToStop command, naming a route, a from-stop and a to-stop id along with
 * a client timestamp; the reply holds only the notifications it inherits.
 */
using MauiRouteApp.Datatier.Maindefs;
using static MauiRouteApp.Datatier.Timezones;

namespace MauiRouteApp.Datatier.Messages;

public class HeadToStopRequest : Request {
	public HeadToStopRequest() : base() {
		Command = Command.headToStop;
		ResponseType = typeof(HeadToStopResponse);
	}
	public long clientTimestamp = Utils.TimestampPositiveInfinity;
	public string fromStop_id = Constants.nullID;
	public string route_id = Constants.nullID;
	public string toStop_id = Constants.nullID;
}

public class HeadToStopResponse : NotificationResponse {
	public HeadToStopResponse() : base() { }
}
