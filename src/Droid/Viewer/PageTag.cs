/*
 * Carries the data bound to one page view: a composite id, list position, optional relative
 * content area and a cancellation token.
 */
using System.Threading;
using DocuWare.Platform.ServerClient;

namespace Mobile4.Droid.Viewer
{
    public class PageTag
    {
        public string Id { get; set; }
        public int Position { get; set; }
        public DWRectangle RectContentArea { get; set; }
        public CancellationToken CancellationToken { get; set; }
    }
}
