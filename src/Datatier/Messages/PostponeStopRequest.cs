/*
 * Message pair for postponeStop, carrying a stop id, a reason and postponedTimestamp, which
 * defaults to Utils.TimestampPositiveInfinity. The reply derives straight from Response, so it
 * carries a routeVersion but no notifications.
 */
using MauiRouteApp.Datatier.Maindefs;
using static MauiRouteApp.Datatier.Timezones;

namespace MauiRouteApp.Datatier.Messages
{
    public class PostponeStopRequest : Request
    {
        public PostponeStopRequest() : base() {
            Command = Command.postponeStop;
            ResponseType = typeof(PostponeStopResponse);
        }
        public string? postponeReason;
        public string? stop_id;
        public long postponedTimestamp = Utils.TimestampPositiveInfinity;
    }

    public class PostponeStopResponse : Response
    {
        public PostponeStopResponse() : base() { }
        public long routeVersion = 0;
    }
}
