/*
 * Form request for a stop completion signature, keyed by stop_id, with the signature data marked
 * JsonRequestIgnore.
 */
using MauiRouteApp.Datatier.Maindefs;

namespace MauiRouteApp.Datatier.Messages
{
    public class UploadStopCompleteSignatureRequest : FormRequest
    {
        [JsonRequestIgnore]
        public FormRequestFile signatureData;
        public string stop_id = Constants.nullID;
        public UploadStopCompleteSignatureRequest()
        {
            Command = Command.uploadStopCompleteSignature;
            ResponseType = typeof(UploadStopCompleteSignatureResponse);
        }
    }
}
