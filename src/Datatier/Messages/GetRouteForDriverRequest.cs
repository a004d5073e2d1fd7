/*
 * Two message pairs, each sent with a driver id and a mobile version string. The getRouteForDriver
 * reply holds one nullable route, and the getRouteForDriverAsArray reply holds a nullable array of
 * routes. Both replies derive straight from Response, so neither carries notifications.
 */
using MauiRouteApp.Datatier.Maindefs;
namespace MauiRouteApp.Datatier.Messages;

public class GetRouteForDriverRequest : Request {
	public GetRouteForDriverRequest() : base() {
		Command = Command.getRouteForDriver;
		ResponseType = typeof(GetRouteForDriverResponse);
	}
	public string driver_id = Constants.nullID;
	public string mobileVersion = "";
}

public class GetRouteForDriverArrayRequest : Request {
	public GetRouteForDriverArrayRequest() : base() {
		Command = Command.getRouteForDriverAsArray;
		ResponseType = typeof(GetRouteForDriverArrayResponse);
	}
	public string driver_id = Constants.nullID;
	public string mobileVersion = "";
}

public class GetRouteForDriverResponse : Response {
	public GetRouteForDriverResponse() : base() { }
	public Route? route;
}

public class GetRouteForDriverArrayResponse : Response {
	public GetRouteForDriverArrayResponse() : base() { }
	public Route[]? routes;
}
