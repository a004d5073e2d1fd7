/*
 * Message pair for submitTrackPoints, sending a route id with a list of TrackPoint values that
 * starts empty; the reply derives from Response and adds no fields.
 */
using MauiRouteApp.Datatier.Maindefs;
using System.Collections.Generic;
using static MauiRouteApp.Datatier.Timezones;

namespace MauiRouteApp.Datatier.Messages;

public class SubmitTrackPointsRequest : Request {
	public SubmitTrackPointsRequest() : base() {
		Command = Command.submitTrackPoints;
		ResponseType = typeof(SubmitTrackPointsResponse);
	}
	public string route_id = Constants.nullID;
	public List<TrackPoint> trackPoints = new();
}

public class SubmitTrackPointsResponse : Response {
	public SubmitTrackPointsResponse() : base() { }
}
