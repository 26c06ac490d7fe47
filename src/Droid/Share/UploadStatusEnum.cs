/*
 * Upload states passed to IUploadProgress; Progress is 0, which is also the default value.
 */
namespace Mobile4.Droid.Share
{
    public enum UploadStatusEnum
    {
        Progress,
        Canceled,
        Completed,
        Clear,
        Error
    }
}
