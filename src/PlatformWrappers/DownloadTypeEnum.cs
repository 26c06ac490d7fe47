/*
 * Download formats: the original file, or a PDF with or without annotations.
 */
namespace Mobile4.PlatformWrappers
{
    public enum DownloadTypeEnum
    {
        OriginalFormat,
        PDFWithAnnotations,
        PDFWithoutAnnotations
    }
}
