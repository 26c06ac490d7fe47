/*
 * An ImageView that draws its image and can then add a thin border around it and an extension
 * marker in its bottom-right corner. It finds the drawn image's position from the image matrix
 * scale and the view size, assuming the image is centred. The border flag and the ExtensionType
 * are set by callers, read in OnDraw, and reset by RemoveBitmap.
 */
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Widget;
using System;
using Android.Graphics;
using Android.Graphics.Drawables;
using AndroidX.Core.Content;
using Android.Util;

namespace Mobile4.Droid.Generic
{
    public class ThumbnailView : ImageView
    {
        /// <summary>
        /// Created once in Init as a stroke-only paint, and its StrokeWidth sets how far the border
        /// lines sit from the image.
        /// </summary>
        private Paint borderPaint;

        private bool showBorder;
        private ExtensionType extensionType;
        /// <summary>
        /// Neither setter requests a redraw, so a new value shows only on the next OnDraw.
        /// </summary>
        public bool ShowBorder { set { showBorder = value; } }
        public ExtensionType ExtensionType { set { extensionType = value; } }

        public ThumbnailView(Context context) : base(context)
        {
            Init();
        }

        public ThumbnailView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Init();
        }

        public ThumbnailView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
            Init();
        }

        /// <summary>
        /// Shared by all three constructors, so the view has the same defaults however it is
        /// inflated or created.
        /// </summary>
        private void Init()
        {
            showBorder = false;
            extensionType = ExtensionType.NONE;

            borderPaint = new Paint();
            borderPaint.SetStyle(Paint.Style.Stroke);
            borderPaint.StrokeWidth = Util.Util.PxFromDp(Context, 1);
            borderPaint.Color = new Color(ContextCompat.GetColor(Context, Resource.Color.ThumbnailText));
        }

        protected override void OnDraw(Canvas canvas)
        {
            // The image is drawn first so that the border and the marker appear on top of it.
            base.OnDraw(canvas); // draw the image

            // With no drawable, for example after RemoveBitmap, neither the border nor the marker
            // is drawn.
            if (Drawable == null)
                return;

            // draw the border
            if (showBorder || extensionType != ExtensionType.NONE)
            {
                // get the bitmap dimensions from the matrix
                var matrixValues = new float[9];
                // In Android's 3x3 matrix layout, index 0 is the X scale and index 4 is the Y
                // scale. The translation entries are ignored, which is why the image is assumed to
                // be centred.
                ImageMatrix.GetValues(matrixValues);
                var scaleX = matrixValues[0];
                var scaleY = matrixValues[4];

                // Get the actual bitmap dimensions in display pixels.
                var scaledBitmapWidth = (int)Math.Round(((Drawable.IntrinsicWidth >= 0) ? Drawable.IntrinsicWidth : Util.Util.PxFromDp(Context, 57)) * scaleX);
                var scaledBitmapHeight = (int)Math.Round(((Drawable.IntrinsicHeight >= 0) ? Drawable.IntrinsicHeight : Util.Util.PxFromDp(Context, 80)) * scaleY);

                // The offset assumes the image is centred, and integer division rounds it down.
                // For example, Height 120 with a scaled height of 100 gives 10.
                var paddingTop = (Height - scaledBitmapHeight) / 2;
                var paddingLeft = (Width - scaledBitmapWidth) / 2;

                // Each line is offset by half the stroke width, so the stroke lies just outside
                // the image edge. The horizontal lines and the vertical lines both run a full
                // stroke width past the image edges, which fills the corners.
                if (showBorder)
                {
                    // draw the lines
                    canvas.DrawLine(paddingLeft - borderPaint.StrokeWidth, paddingTop - borderPaint.StrokeWidth / 2, paddingLeft + scaledBitmapWidth + borderPaint.StrokeWidth, paddingTop - borderPaint.StrokeWidth / 2, borderPaint);
                    canvas.DrawLine(paddingLeft - borderPaint.StrokeWidth / 2, paddingTop - borderPaint.StrokeWidth, paddingLeft - borderPaint.StrokeWidth / 2, paddingTop + scaledBitmapHeight + borderPaint.StrokeWidth, borderPaint);
                    canvas.DrawLine(paddingLeft + scaledBitmapWidth + borderPaint.StrokeWidth / 2, paddingTop - borderPaint.StrokeWidth, paddingLeft + scaledBitmapWidth + borderPaint.StrokeWidth / 2, paddingTop + scaledBitmapHeight + borderPaint.StrokeWidth, borderPaint);
                    canvas.DrawLine(paddingLeft - borderPaint.StrokeWidth, paddingTop + scaledBitmapHeight + borderPaint.StrokeWidth / 2, paddingLeft + scaledBitmapWidth + borderPaint.StrokeWidth, paddingTop + scaledBitmapHeight + borderPaint.StrokeWidth / 2, borderPaint);
                }

                if (extensionType != ExtensionType.NONE)
                {
                    var extensionMarker = default(Bitmap);
                    // A decoding failure only drops the marker instead of aborting the draw.
                    try
                    {
                        // Plain and X-variant types share one marker, and each _CLIPPED type uses
                        // the _tif form of its marker. Any value without a case gets the plain
                        // OTHER marker.
                        switch (extensionType)
                        {
                            case ExtensionType.XLS:
                            case ExtensionType.XLSX:
                                extensionMarker = BitmapFactory.DecodeResource(Resources, Resource.Drawable.xlsmarker);
                                break;
                            case ExtensionType.TIF:
                            case ExtensionType.TIFF:
                                extensionMarker = BitmapFactory.DecodeResource(Resources, Resource.Drawable.tifmarker);
                                break;
                            case ExtensionType.PPT:
                            case ExtensionType.PPTX:
                                extensionMarker = BitmapFactory.DecodeResource(Resources, Resource.Drawable.pptmarker);
                                break;
                            case ExtensionType.PNG:
                                extensionMarker = BitmapFactory.DecodeResource(Resources, Resource.Drawable.pngmarker);
                                break;
                            case ExtensionType.PDF:
                                extensionMarker = BitmapFactory.DecodeResource(Resources, Resource.Drawable.pdfmarker);
                                break;
                            case ExtensionType.JPG:
                                extensionMarker = BitmapFactory.DecodeResource(Resources, Resource.Drawable.jpgmarker);
                                break;
                            case ExtensionType.EMAIL:
                                extensionMarker = BitmapFactory.DecodeResource(Resources, Resource.Drawable.emailmarker);
                                break;
                            case ExtensionType.DOC:
                            case ExtensionType.DOCX:
                                extensionMarker = BitmapFactory.DecodeResource(Resources, Resource.Drawable.docmarker);
                                break;
                            case ExtensionType.OTHER:
                                extensionMarker = BitmapFactory.DecodeResource(Resources, Resource.Drawable.othermarker);
                                break;
                            case ExtensionType.XLS_CLIPPED:
                            case ExtensionType.XLSX_CLIPPED:
                                extensionMarker = BitmapFactory.DecodeResource(Resources, Resource.Drawable.xlsmarker_tif);
                                break;
                            case ExtensionType.TIF_CLIPPED:
                            case ExtensionType.TIFF_CLIPPED:
                                extensionMarker = BitmapFactory.DecodeResource(Resources, Resource.Drawable.tifmarker_tif);
                                break;
                            case ExtensionType.PPT_CLIPPED:
                            case ExtensionType.PPTX_CLIPPED:
                                extensionMarker = BitmapFactory.DecodeResource(Resources, Resource.Drawable.pptmarker_tif);
                                break;
                            case ExtensionType.PNG_CLIPPED:
                                extensionMarker = BitmapFactory.DecodeResource(Resources, Resource.Drawable.pngmarker_tif);
                                break;
                            case ExtensionType.PDF_CLIPPED:
                                extensionMarker = BitmapFactory.DecodeResource(Resources, Resource.Drawable.pdfmarker_tif);
                                break;
                            case ExtensionType.JPG_CLIPPED:
                                extensionMarker = BitmapFactory.DecodeResource(Resources, Resource.Drawable.jpgmarker_tif);
                                break;
                            case ExtensionType.EMAIL_CLIPPED:
                                extensionMarker = BitmapFactory.DecodeResource(Resources, Resource.Drawable.emailmarker_tif);
                                break;
                            case ExtensionType.DOC_CLIPPED:
                            case ExtensionType.DOCX_CLIPPED:
                                extensionMarker = BitmapFactory.DecodeResource(Resources, Resource.Drawable.docmarker_tif);
                                break;
                            case ExtensionType.OTHER_CLIPPED:
                                extensionMarker = BitmapFactory.DecodeResource(Resources, Resource.Drawable.othermarker_tif);
                                break;
                            default:
                                extensionMarker = BitmapFactory.DecodeResource(Resources, Resource.Drawable.othermarker);
                                break;
                        }
                    }
                    catch
                    {
                        extensionMarker = null;
                    }

                    // Skips drawing when the catch cleared the marker or decoding produced no
                    // bitmap.
                    if (extensionMarker != null)
                    {
                        // The marker's bottom-right corner is aligned to the image's bottom-right
                        // corner. For example, a paddingLeft of 10, an image width of 50 and a
                        // 16-pixel marker give x = 44.
                        var markerPosX = paddingLeft + scaledBitmapWidth - extensionMarker.Width;
                        var markerPosY = paddingTop + scaledBitmapHeight - extensionMarker.Height;
                        canvas.DrawBitmap(extensionMarker, markerPosX, markerPosY, null);
                    }
                }
            }
        }

        /// <summary>
        /// Clearing the image makes OnDraw return early, and resetting both fields means a reused
        /// view starts without a border or marker when it gets a new image.
        /// </summary>
        public void RemoveBitmap()
        {
            SetImageBitmap(null);
            showBorder = false;
            extensionType = ExtensionType.NONE;
        }
    }
}
