/*
 * File extension kinds numbered 0 to 26; NONE is 0, which is also the default value.
 */
namespace Mobile4.Droid.Generic
{
    public enum ExtensionType
    {
        NONE = 0,
        XLS = 1,
        XLSX = 2,
        TIF = 3,
        TIFF = 4,
        PPT = 5,
        PPTX = 6,
        PNG = 7,
        PDF = 8,
        JPG = 9,
        EMAIL = 10,
        DOC = 11,
        DOCX = 12,
        OTHER = 13,
        /// <summary>
        /// Each _CLIPPED member equals its plain member plus 13, so TIF 3 becomes TIF_CLIPPED 16
        /// and OTHER 13 becomes OTHER_CLIPPED 26; NONE has no clipped form.
        /// </summary>
        XLS_CLIPPED = 14,
        XLSX_CLIPPED = 15,
        TIF_CLIPPED = 16,
        TIFF_CLIPPED = 17,
        PPT_CLIPPED = 18,
        PPTX_CLIPPED = 19,
        PNG_CLIPPED = 20,
        PDF_CLIPPED = 21,
        JPG_CLIPPED = 22,
        EMAIL_CLIPPED = 23,
        DOC_CLIPPED = 24,
        DOCX_CLIPPED = 25,
        OTHER_CLIPPED = 26
    }
}
