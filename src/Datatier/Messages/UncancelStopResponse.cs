/*
 * Reply to an uncancel-stop request, adding only a routeVersion number to Response.
 */
namespace MauiRouteApp.Datatier.Messages
{
    public class UncancelStopResponse : Response
    {
        public long routeVersion;
        public UncancelStopResponse() { }
    }
}
