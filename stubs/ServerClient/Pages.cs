// Stands in for the section, page, stamp and annotation objects of the server client library:
// page blocks, page images (thumbnail and preview), stamps with form fields, placing stamps.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DocuWare.Services.Http;

namespace DocuWare.Platform.ServerClient
{
    /// <summary>
    /// Plain data classes stand in for sections, page blocks, pages with size and content area,
    /// stamps with form fields, and the placement objects for stamps and annotations. Section,
    /// Page, Stamp and StampFormField carry internal ids (FileCabinetId, SectionId, StampId) and a
    /// Conn field that must be set from outside. Their relation methods hand Rel.Run a lambda keyed
    /// by those ids plus Id, PageNum or Name. The thumbnail and low-quality image calls differ only
    /// in the flag they pass to PageImage.
    /// </summary>
    public class Section
    {
        internal ServiceConnection Conn;
        internal string FileCabinetId;

        public string Id { get; set; }

        public int PageCount { get; set; }

        public bool HaveMorePages { get; set; }

        public List<SignatureStatus> SignatureStatus { get; set; } = new List<SignatureStatus>();

        public Task<DeserializedHttpResponse<Section>> GetSectionFromSelfRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetSection(FileCabinetId, Id));
        }

        public Task<DeserializedHttpResponse<Pages>> PostToPagesBlockRelationForPagesAsync(CancellationToken cancellationToken, PagesBlockQuery query)
        {
            return Rel.Run(Conn, s => s.GetPages(FileCabinetId, Id, query.FirstPage, query.PageCount));
        }
    }

    public class PagesBlockQuery
    {
        public int PageCount { get; set; } = 50;

        public int FirstPage { get; set; }
    }

    public class Pages
    {
        public List<Page> Page { get; set; } = new List<Page>();
    }

    public class Page
    {
        internal ServiceConnection Conn;
        internal string FileCabinetId;
        internal string SectionId;

        public int PageNum { get; set; }

        public PageData Data { get; set; }

        public List<Link> Links { get; set; } = new List<Link>();

        public Task<DeserializedHttpResponse<Page>> GetPageFromSelfRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetPage(FileCabinetId, SectionId, PageNum));
        }

        public Task<DeserializedHttpResponse<Stream>> GetStreamFromThumbnailRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.PageImage(FileCabinetId, SectionId, PageNum, true));
        }

        public Task<DeserializedHttpResponse<Stream>> GetStreamFromLowQualityImageWithAnnotationRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.PageImage(FileCabinetId, SectionId, PageNum, false));
        }

        /// <summary>
        /// The values argument is never sent, so the best position depends only on the file
        /// cabinet, section and page number. The library client, by contrast, posts the stamp
        /// form-field values with this request.
        /// </summary>
        public Task<DeserializedHttpResponse<DWPoint>> PostToStampBestPositionRelationForDWPointAsync(CancellationToken cancellationToken, StampFormFieldValues values)
        {
            return Rel.Run(Conn, s => s.StampBestPosition(FileCabinetId, SectionId, PageNum));
        }

        public Task<DeserializedHttpResponse<Annotation>> PostToStampRelationForAnnotationAsync(CancellationToken cancellationToken, StampPlacement placement)
        {
            return Rel.Run(Conn, s => s.PlaceStamp(FileCabinetId, SectionId, PageNum, placement));
        }

        public Task<DeserializedHttpResponse<Annotation>> PostToAnnotationRelationForAnnotationAsync(CancellationToken cancellationToken, AnnotationsPlacement placement)
        {
            return Rel.Run(Conn, s => s.PlaceAnnotations(FileCabinetId, SectionId, PageNum, placement));
        }
    }

    public class PageData
    {
        public int Width { get; set; }

        public int Height { get; set; }

        public int DpiX { get; set; }

        public int DpiY { get; set; }

        public DWRectangle ContentArea { get; set; }
    }

    public class DWRectangle
    {
        public double Top { get; set; }

        public double Left { get; set; }

        public double Height { get; set; }

        public double Width { get; set; }
    }

    public class DWPoint
    {
        public double X { get; set; }

        public double Y { get; set; }
    }

    public class Annotation
    {
    }

    public class AnnotationsPlacement
    {
        public List<object> Items { get; set; } = new List<object>();
    }

    public class DecisionStampPlacement
    {
        public DWPoint Location { get; set; }

        public int DecisionId { get; set; }

        public string InstanceId { get; set; }

        public string WorkflowId { get; set; }

        public string TaskId { get; set; }

        public int Layer { get; set; }

        public bool IsController { get; set; }

        public List<FormFieldValue> Field { get; set; } = new List<FormFieldValue>();
    }

    public class StampPlacement
    {
        public DWPoint Location { get; set; }

        public string StampId { get; set; }

        public string Password { get; set; }

        public List<FormFieldValue> Field { get; set; } = new List<FormFieldValue>();
    }

    public class StampFormFieldValues
    {
        public string StampId { get; set; }

        public List<FormFieldValue> Field { get; set; } = new List<FormFieldValue>();
    }

    public class Stamps
    {
        public List<Stamp> Stamp { get; set; } = new List<Stamp>();
    }

    public class Stamp
    {
        internal ServiceConnection Conn;
        internal string FileCabinetId;

        public string Id { get; set; }

        public string DisplayName { get; set; }

        public string Name { get; set; }

        public string Color { get; set; }

        public object Item { get; set; }

        public bool PasswordProtected { get; set; }

        public bool CloseAfterStampSet { get; set; }

        public bool AutomaticallyOpenNextDocument { get; set; }

        public bool IsHidden { get; set; }

        public StampSignatureType Signature { get; set; }

        public List<StampFormField> FormField { get; set; } = new List<StampFormField>();

        public Task<DeserializedHttpResponse<Stream>> PostToAsSvgRelationForStreamAsync(CancellationToken cancellationToken, FormFieldValues values)
        {
            return Rel.Run(Conn, s => s.StampSvg(FileCabinetId, Id, values));
        }

        public Task<DeserializedHttpResponse<Stream>> GetStreamFromAsSvgRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.StampSvg(FileCabinetId, Id, null));
        }
    }

    public class TextStamp
    {
    }

    public class BitmapStamp
    {
    }

    public class StrokeStamp
    {
    }

    public class StampFormField
    {
        internal ServiceConnection Conn;
        internal string FileCabinetId;
        internal string StampId;

        public string Name { get; set; }

        public string Label { get; set; }

        public string Mask { get; set; }

        public string MaskErrorText { get; set; }

        public string SampleEditText { get; set; }

        public string SimpleSelectListRelationLink { get; set; }

        public DWFieldType DWFieldType { get; set; }

        public bool SelectListsAssigned { get; set; }

        public bool NotEmpty { get; set; }

        public int Precision { get; set; }

        public int Length { get; set; }

        public Task<DeserializedHttpResponse<SelectListResult>> PostToSimpleSelectListRelationForSelectListResultAsync(CancellationToken cancellationToken, SelectListExpression expression)
        {
            return Rel.Run(Conn, s => s.StampSelectList(FileCabinetId, StampId, Name, expression));
        }

        public Task<DeserializedHttpResponse<SelectListResult>> GetSelectListResultFromSimpleSelectListRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.StampSelectList(FileCabinetId, StampId, Name, null));
        }
    }

    public class FormFieldValues
    {
        public List<FormFieldValue> Field { get; set; } = new List<FormFieldValue>();
    }

    public class FormFieldValue
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public DocumentIndexFieldValue TypedValue { get; set; }
    }

    public class DecisionFormFieldValue : FormFieldValue
    {
        public int Id { get; set; }
    }
}
