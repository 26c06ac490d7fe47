/*
 * Callback contract that reports an upload's status, keyed by its string ID.
 */
namespace Mobile4.Droid.Share
{
    public interface IUploadProgress
    {
        void OnUploadProgress(string uploadId, UploadStatusEnum uploadStatus);
    }
}
