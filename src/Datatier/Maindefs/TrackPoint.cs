namespace MauiRouteApp.Datatier.Maindefs {
    
    /// <summary>
    /// Latitude and longitude are kept as strings, like Route.currentLat. Both timestamps hold the
    /// unset marker until stamped.
    /// </summary>
    public class TrackPoint {
        public long accuracy;
        public long altitude;
        public long bearing;
        public string _id = "99999999-9999-9999-9999-999999999999";
        public string stop_id = "99999999-9999-9999-9999-999999999999";
        public string route_id = "99999999-9999-9999-9999-999999999999";
        public string truck_id = "99999999-9999-9999-9999-999999999999";
        public string driver_id = "99999999-9999-9999-9999-999999999999";
        public long clientTimestamp = 999999999999999L;
        public string lat = "";
        public string lng = "";
        public long serverTimestamp = 999999999999999L;
        public long speed;
        public bool wasQueued;
    }
}
