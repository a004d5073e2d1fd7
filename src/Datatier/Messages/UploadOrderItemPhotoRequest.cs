/*
 * Form request that uploads one order item photo. orderItem_id travels as an ordinary field, while
 * the photo data and the local file name are marked JsonRequestIgnore.
 */
using MauiRouteApp.Datatier.Maindefs;

namespace MauiRouteApp.Datatier.Messages
{
    public class UploadOrderItemPhotoRequest : FormRequest
    {
        [JsonRequestIgnore]
        public string LocalFileName;
        [JsonRequestIgnore]
        public FormRequestFile orderItemPhotoData;
        public string orderItem_id = Constants.nullID;
        public UploadOrderItemPhotoRequest()
        {
            Command = Command.uploadOrderItemPhoto;
            ResponseType = typeof(UploadOrderItemPhotoResponse);
        }
    }
}
