/*
 * Holds per-request queueing flags and a timeout, with one shared static default instance.
 */
namespace MauiRouteApp.Datatier.Maindefs {
    public class RequestOptions
    {
        public static RequestOptions DefaultRequestOptions = new RequestOptions();
        public bool AlwaysQueue;
        public bool Queue;
        public long Timeout = 100000L;
    }

}
