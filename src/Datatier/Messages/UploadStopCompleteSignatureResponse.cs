/*
 * Reply to a signature upload that adds no fields of its own to Response.
 */
namespace MauiRouteApp.Datatier.Messages
{
    public class UploadStopCompleteSignatureResponse : Response
    {
        public UploadStopCompleteSignatureResponse() { }
    }
}
