/*
 * Reply to a site customer coordinate update; it derives from NotificationResponse rather than
 * Response and carries a Route.
 */
using MauiRouteApp.Datatier.Maindefs;

namespace MauiRouteApp.Datatier.Messages
{
    public class UpdateSiteCustomerLatLngResponse : NotificationResponse
    {
        public Route route;
        public UpdateSiteCustomerLatLngResponse() { }
    }
}
