using Android.Graphics;
using Android.Media;

using System;

using ZXing;
     
namespace Mobile4.Droid.Scan
{
    /// <summary>
    /// Luminance source backed by one reusable grayscale buffer. Crop only moves a window over that
    /// buffer without copying it.
    /// </summary>
    class Camera2LuminanceSource : LuminanceSource
    {
		 private byte[] grayscaleData;
		 private int DataWidth;
		 private int DataHeight;
         private int top;
         private int left;

		public void setLuminanceData(Image image, int width, int height)
		{
			// As we cannot resize monochrome image of Camera2, we request specific width and height from camera at the start and needn't worry afterwards.
			if(width != DataWidth || height != DataHeight)
			 {
			 	// A size change resets the crop window and allocates a new buffer of width times
			 	// height bytes.
			 	this.Height = height;
			 	this.Width = width;
			 	 DataHeight = height;
			 	 DataWidth = width;
			 	 top = 0;
			 	 left = 0;
			 	 grayscaleData = null;
			 	 grayscaleData = new byte[DataWidth * DataHeight];
			 }

			if(grayscaleData == null)
			{
				grayscaleData = new byte[DataWidth*DataHeight];
			}
			// For example, 640 by 480 gives 307200 bytes.
			var dataSize = DataWidth*DataHeight;

			var currentImageByteBuffer = image.GetPlanes()[0].Buffer;
			var imageRowStride = image.GetPlanes()[0].RowStride;

			//  Make sure the pixelStride is 1 to ensure that our assumption holds true
			if(image.GetPlanes()[0].PixelStride != 1)
			{
				throw new Java.Lang.IllegalStateException("pixel stride for Y-plane != 1");
			}

			//  There are two main cases we need to handle.
			//  1.  The row stride may require that row stride is wider than DataWidth and so
			//      the bitmap data sitting in the byte buffer won't manifest as rows that are "DataWidth" bytes wide.
			//      If this is the case, the row stride and the bitmap has some padding bytes at the end of each row that
			//      should be removed.
			//
			//  2.  If the rowstride of our image is equal to width and is the same as DataWidth, then
			//      there are no padding bytes and each row of image will sit in the byte buffer one after the other
			//      and so we can simply copy all of the bits out of the rows greedily.
			if(imageRowStride == width)
			{
				//  This is the case where there are no padding bytes.
				//  We can greedily copy all of the image bytes.
				currentImageByteBuffer.Get(grayscaleData, 0, dataSize);
			}
			//  Padding bytes might be necessary.
			else
			{
				// extraRowBytes adds up the padding so far, so the next row starts at its row
				// index times RowStride. With stride 704 and width 640, row 1 starts at byte 704.
				// The Position call is skipped after the last row, which can be shorter in the
				// buffer.
				var extraRowBytes = 0;
					for(var i = 0; i < dataSize; i += DataWidth)
					{
						currentImageByteBuffer.Get(grayscaleData, i, DataWidth);
						extraRowBytes += (imageRowStride - DataWidth);
						if (i + DataWidth < dataSize)
						{
							currentImageByteBuffer.Position(i + DataWidth + extraRowBytes);
						}
					}

			}
		}

		public Camera2LuminanceSource(int width, int height) : base(width, height)
        {
        	this.DataHeight = height;
        	this.DataWidth = width;
            top = 0;
            left = 0;
        	var size = DataWidth * DataHeight;
        	grayscaleData = new byte[size];
        }

		public override byte[] Matrix
		{
            get {
                var size = this.Width * this.Height;
                var result = new byte[size];

                // The offset of the crop window's top-left corner in the full buffer.
                var inputOffset = top * DataWidth + left;

                // A window as wide as the data is one contiguous block, so a single copy is
                // enough.
                if (this.Width == DataWidth)
                {
                    Array.Copy(grayscaleData, inputOffset, result, 0, size);
                    return result;
                }

                for (var y = 0; y < this.Height; y++)
                {
                    var outputOffset = y * this.Width;
                    Array.Copy(grayscaleData, inputOffset, result, outputOffset, this.Width);
                    inputOffset += DataWidth;
                }

                return result;
            }
		}

		/// <summary>
		/// Changes this instance in place and returns it, so a crop affects every user of this
		/// source.
		/// </summary>
		public override LuminanceSource crop(int left, int top, int width, int height)
		{
			
            this.Height = height;
            this.Width = width;
            this.top = top;
            this.left = left;

			return this;
		}

		public override byte[] getRow(int y, byte[] row)
		{
            //This is for the code-reading phase and can thus safely use this method
			if (y < 0 || y >= this.Height)
			{
		 		throw new Java.Lang.IllegalArgumentException("Requested row is outside the image: " + y);
			}

            var width = Width;

			if (row == null || row.Length < width)
			{
				row = new byte[width];
			}

			// Row y of the window maps to row y plus top in the data, shifted by left.
			var offset = (y + top) * DataWidth + left;
			Array.Copy(grayscaleData, offset, row, 0, width);
			return row;
		}

		public virtual bool CropSupported
		{
			get
			{
            	return true;
			}
		}
		public virtual bool RotateSupported
		{
			get
			{
            	return false;
			}
		}
	}
}
