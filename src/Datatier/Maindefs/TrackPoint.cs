/*
 * Data record for one position sample, linking stop, route, truck and driver ids with string
 * coordinates, motion readings, and client and server timestamps.
 */
namespace MauiRouteApp.Datatier.Maindefs {
    
    public class TrackPoint {
        public long accuracy;
        public long altitude;
        public long bearing;
        public string _id = Constants.nullID;
        public string stop_id = Constants.nullID;
        public string route_id = Constants.nullID;
        public string truck_id = Constants.nullID;
        public string driver_id = Constants.nullID;
        public long clientTimestamp = Constants.nullTimestamp;
        public string lat = "";
        public string lng = "";
        public long serverTimestamp = Constants.nullTimestamp;
        public long speed;
        public bool wasQueued;
    }
}
