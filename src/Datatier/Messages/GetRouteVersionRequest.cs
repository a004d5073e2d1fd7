/*
 * Message pair for getRouteVersion: the request names a route id and the reply returns a version
 * number that starts at zero.
 */
using MauiRouteApp.Datatier.Maindefs;

namespace MauiRouteApp.Datatier.Messages;

public class GetRouteVersionRequest : Request {
	public GetRouteVersionRequest() : base() {
		Command = Command.getRouteVersion;
		ResponseType = typeof(GetRouteVersionResponse);
	}
	public string route_id = Constants.nullID;
}

public class GetRouteVersionResponse : Response {
	public GetRouteVersionResponse() : base() { }
	public long version = 0;
}
