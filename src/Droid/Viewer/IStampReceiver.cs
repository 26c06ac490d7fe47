/*
 * Contract for an object that holds a stamp bitmap and where it goes: the section and page, a
 * DWPoint, and a settable page position. Tap handling and explicit position setting both receive
 * pixel coordinates together with a width and height.
 */
using Android.Graphics;
using DocuWare.Platform.ServerClient;

namespace Mobile4.Droid.Viewer
{
    public interface IStampReceiver
    {
        Bitmap StampBitmap { get; }
        int SectionWithStamp { get; }
        int PageWithStamp { get; }
        DWPoint StampDWPoint { get; }
        Point StampPagePosition { get; set; }

        void OnPageSingleTap(int pagePosition, int positionTapX, int positionTapY, int width, int height);
        void SetStampPagePosition(int positionX, int positionY, int width, int height);
    }
}
