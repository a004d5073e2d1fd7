/*
 * Reply to a photo upload, giving a file_id for the uploaded photo.
 */
namespace MauiRouteApp.Datatier.Messages
{
    public class UploadOrderItemPhotoResponse : Response
    {
        public string file_id;
        public UploadOrderItemPhotoResponse() { }
    }
}
