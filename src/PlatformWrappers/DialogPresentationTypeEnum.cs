/*
 * Dialog presentation modes with the values Fields 0, Table 1 and Thumbnails 2.
 */
namespace Mobile4.PlatformWrappers
{
   public enum DialogPresentationTypeEnum
    {
        Fields,
        Table,
        Thumbnails
    }
}
