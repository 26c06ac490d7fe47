// Stand-in for the SVG renderer's drawing (NGraphics): holds the document's size; drawing leaves the
// canvas's bitmap blank.
namespace NGraphics
{
    public class Graphic
    {
        internal Graphic(Size size)
        {
            Size = size;
        }

        public Size Size { get; }

        public void Draw(ICanvas canvas)
        {
        }
    }
}
