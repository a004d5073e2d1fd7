/*
 * Request carrying new lat and lng strings for a site customer; unlike most ids here,
 * siteCustomer_id defaults to an empty string rather than nullID.
 */
using MauiRouteApp.Datatier.Maindefs;

namespace MauiRouteApp.Datatier.Messages
{
    public class UpdateSiteCustomerLatLngRequest : Request
    {
        public string siteCustomer_id = "";
        public string lat = "";
        public string lng = "";
        public UpdateSiteCustomerLatLngRequest()
        {
            Command = Command.updateSiteCustomerLatLng;
            ResponseType = typeof(UpdateSiteCustomerLatLngResponse);
        }
    }
}
