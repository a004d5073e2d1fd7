/*
 * Message pair for the getRoute command: the request names a route id and the reply carries a
 * nullable Route.
 */
using MauiRouteApp.Datatier.Maindefs;

namespace MauiRouteApp.Datatier.Messages;

public class GetRouteRequest : Request {
	public GetRouteRequest() : base() {
		Command = Command.getRoute;
		ResponseType = typeof(GetRouteResponse);
	}
	public string route_id = Constants.nullID;
}

public class GetRouteResponse : Response {
	public GetRouteResponse() : base() { }
	public Route? route;
}
