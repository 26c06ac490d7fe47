/*
 * Maps a DocumentWrapper to an ExtensionType. Null or invalid documents give NONE and emails give
 * EMAIL. Other documents take the first value of their DWEXTENSION field, normalise it and match
 * it by name against the enum. A document with appended documents gets the _CLIPPED form of
 * whichever result is chosen, and anything that cannot be matched ends as OTHER or OTHER_CLIPPED.
 */
using Mobile4.PlatformWrappers;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using System;
using System.Linq;
using Android.Util;
using Android.Graphics;

namespace Mobile4.Droid.Generic
{
    /// <summary>
    /// Members take consecutive values from 0 in declaration order. GetExtensionType finds them by
    /// name, so a _CLIPPED member is reached only when its name is exactly the plain name plus the
    /// _CLIPPED suffix.
    /// </summary>
    [Flags] /* integer representations for this (starting from index 0) */
    public enum ExtensionType
    {
        NONE,
        XLS,
        XLSX,
        TIF,
        TIFF,
        PPT,
        PPTX,
        PNG,
        PDF,
        JPG,
        EMAIL,
        DOC,
        DOCX,
        OTHER,
        // extensions that have the TIFF clip decoration
        XLS_CLIPPED,
        XLSX_CLIPPED,
        TIF_CLIPPED,
        TIFF_CLIPPED,
        PPT_CLIPPED,
        PPTX_CLIPPED,
        PNG_CLIPPED,
        PDF_CLIPPED,
        JPG_CLIPPED,
        EMAIL_CLIPPED,
        DOC_CLIPPED,
        DOCX_CLIPPED,
        OTHER_CLIPPED
    }

    public static class Extensions
    {
        // enumeration of the extensions not needed, because this also contains the clipped extensions
        public static string[] extensionValues = Enum.GetNames(typeof(ExtensionType));

        public static ExtensionType GetExtensionType(this DocumentWrapper documentWrapper)
        {
            if ((documentWrapper == null) || !documentWrapper.IsValid)
                return ExtensionType.NONE;

            /* there is no type associated as index entry, but we know such document by itself */
            if (documentWrapper.IsEmail)
            {
                if (documentWrapper.HasAppendedDocuments)
                    return ExtensionType.EMAIL_CLIPPED;

                return ExtensionType.EMAIL;
            }

            /* otherwise, determine the extension of the document */

            var extensionField = documentWrapper.Fields.FirstOrDefault(f => f.Name == "DWEXTENSION");

            // A document without a DWEXTENSION field is still classified, as OTHER or
            // OTHER_CLIPPED.
            if (extensionField == null)
            {
                if (documentWrapper.HasAppendedDocuments)
                    return ExtensionType.OTHER_CLIPPED;

                return ExtensionType.OTHER;
            }

            // field can be not null, but not contain any values or contain a null value
            string rawType = ((extensionField.Values.Count > 0) && (extensionField.Values[0].String != null))
                ? extensionField.Values[0].String
                : null;
            bool hasAppendedDocuments = documentWrapper.HasAppendedDocuments;

            if (rawType == null)
            {
                if (hasAppendedDocuments)
                    return ExtensionType.OTHER_CLIPPED;

                return ExtensionType.OTHER;
            }
            else
            {
                var extensionUpper = default(string);
                if (hasAppendedDocuments)
                {
                    // Every dot is removed, not only a leading one, and the text is upper-cased
                    // invariantly: ".pdf" with appended documents becomes "PDF_CLIPPED".
                    // Whitespace is not trimmed, so " pdf" finds no match below.
                    extensionUpper = rawType.Replace(".", "").ToUpperInvariant() + "_CLIPPED";
                }
                else
                {
                    extensionUpper = rawType.Replace(".", "").ToUpperInvariant();
                }

                // Exact string match against every enum name, the _CLIPPED ones included. For
                // example, "jpeg" becomes "JPEG", matches nothing and ends as OTHER.
                var extensionMatch = extensionValues.FirstOrDefault(v => (v == extensionUpper));
                if (extensionMatch == null)
                {
                    if (hasAppendedDocuments)
                        return ExtensionType.OTHER_CLIPPED;

                    return ExtensionType.OTHER;
                }
                else
                {
                    var parsedExtension = default(ExtensionType);
                    // extensionMatch is one of the names from Enum.GetNames, so the parse succeeds
                    // and its result needs no check.
                    Enum.TryParse(extensionMatch, out parsedExtension);

                    return parsedExtension;
                }
            }
        }
    }
}
