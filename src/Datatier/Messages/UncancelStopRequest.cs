/*
 * Request to undo a stop's cancellation by stop_id; the constructor pairs the uncancelStop command
 * with UncancelStopResponse as the reply type.
 */
using MauiRouteApp.Datatier.Maindefs;

namespace MauiRouteApp.Datatier.Messages
{
    public class UncancelStopRequest : Request
    {
        public string stop_id = Constants.nullID;
        public UncancelStopRequest()
        {
            Command = Command.uncancelStop;
            ResponseType = typeof(UncancelStopResponse);
        }
    }
}
