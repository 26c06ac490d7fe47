// Stand-in for the SVG renderer's size (NGraphics): a width and a height in drawing units.
namespace NGraphics
{
    public struct Size
    {
        public double Width;
        public double Height;

        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }
    }
}
