// Stands in for Android.Media's ImageReader and Image: a reader holds up to MaxImages frames; the
// stand-in camera (Android.Hardware.Camera2) queues frames into the reader behind a Surface and calls
// the reader's listener on the listener's handler. Frames are YUV_420_888 with a real luminance (Y) plane.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Java.Nio;

namespace Android.Media
{
    public class ImageReader : Java.Lang.Object
    {
        private static readonly ConditionalWeakTable<Surface, ImageReader> readersBySurface = new ConditionalWeakTable<Surface, ImageReader>();

        private readonly object gate = new object();
        private readonly Queue<Image> queued = new Queue<Image>();
        private int acquired;
        private bool closed;
        private IOnImageAvailableListener listener;
        private Handler listenerHandler;

        private ImageReader(int width, int height, ImageFormatType format, int maxImages)
        {
            Width = width;
            Height = height;
            ImageFormat = format;
            MaxImages = maxImages;
            Surface = new Surface(new SurfaceTexture(0));
            readersBySurface.Add(Surface, this);
        }

        public int Width { get; }

        public int Height { get; }

        public ImageFormatType ImageFormat { get; }

        public int MaxImages { get; }

        public Surface Surface { get; }

        public static ImageReader NewInstance(int width, int height, ImageFormatType format, int maxImages)
        {
            if (width < 1 || height < 1)
            {
                throw new Java.Lang.IllegalArgumentException("The image dimensions must be positive");
            }
            if (maxImages < 1)
            {
                throw new Java.Lang.IllegalArgumentException("Maximum outstanding image count must be at least 1");
            }
            return new ImageReader(width, height, format, maxImages);
        }

        /// <summary>The reader whose surface this is, or null.</summary>
        internal static ImageReader ForSurface(Surface surface)
        {
            return surface != null && readersBySurface.TryGetValue(surface, out var reader) ? reader : null;
        }

        public void SetOnImageAvailableListener(IOnImageAvailableListener listener, Handler handler)
        {
            lock (gate)
            {
                this.listener = listener;
                // With a null handler, this stub uses the calling thread's looper, or the main
                // looper if the thread has none. Android instead throws IllegalArgumentException
                // when the calling thread has no looper.
                listenerHandler = handler ?? new Handler(Looper.MyLooper() ?? Looper.MainLooper);
            }
        }

        public Image AcquireLatestImage()
        {
            lock (gate)
            {
                if (closed)
                {
                    throw new Java.Lang.IllegalStateException("ImageReader is closed");
                }
                if (queued.Count == 0)
                {
                    return null;
                }
                if (acquired >= MaxImages)
                {
                    throw new Java.Lang.IllegalStateException("maxImages (" + MaxImages + ") has already been acquired, call #close before acquiring more.");
                }
                Image latest = null;
                while (queued.Count > 0)
                {
                    latest = queued.Dequeue();
                }
                acquired++;
                return latest;
            }
        }

        public Image AcquireNextImage()
        {
            lock (gate)
            {
                if (closed)
                {
                    throw new Java.Lang.IllegalStateException("ImageReader is closed");
                }
                if (queued.Count == 0)
                {
                    return null;
                }
                if (acquired >= MaxImages)
                {
                    throw new Java.Lang.IllegalStateException("maxImages (" + MaxImages + ") has already been acquired, call #close before acquiring more.");
                }
                acquired++;
                return queued.Dequeue();
            }
        }

        /// <summary>
        /// Closing here only empties the queue and drops the listener. Images already acquired stay
        /// usable, and their later Close still lowers the count. Android's close also closes every
        /// image acquired from the reader, so calls on those images then throw
        /// IllegalStateException.
        /// </summary>
        public void Close()
        {
            lock (gate)
            {
                closed = true;
                queued.Clear();
                listener = null;
            }
        }

        /// <summary>True when the reader is open and can take another frame.</summary>
        internal bool HasRoom
        {
            get
            {
                lock (gate)
                {
                    return !closed && acquired + queued.Count < MaxImages;
                }
            }
        }

        internal void Released(Image image)
        {
            lock (gate)
            {
                acquired = Math.Max(0, acquired - 1);
            }
        }

        /// <summary>
        /// The camera produces a frame for this reader: dropped when the reader is full (as a real
        /// producer stalls), otherwise queued and the listener told on its handler.
        /// </summary>
        internal void Produce(byte[] luminance, long timestamp)
        {
            IOnImageAvailableListener l;
            Handler h;
            lock (gate)
            {
                if (closed || acquired + queued.Count >= MaxImages)
                {
                    return;
                }
                queued.Enqueue(new Image(this, Width, Height, luminance, timestamp));
                l = listener;
                h = listenerHandler;
            }
            if (l != null)
            {
                h.Post(() => l.OnImageAvailable(this));
            }
        }

        public interface IOnImageAvailableListener : IJavaObject
        {
            void OnImageAvailable(ImageReader reader);
        }
    }

    public class Image : Java.Lang.Object
    {
        private readonly ImageReader owner;
        private readonly Plane[] planes;
        private bool closed;

        internal Image(ImageReader owner, int width, int height, byte[] luminance, long timestamp)
        {
            this.owner = owner;
            Width = width;
            Height = height;
            Timestamp = timestamp;
            int chromaWidth = (width + 1) / 2;
            int chromaHeight = (height + 1) / 2;
            // Both chroma planes are always filled with the fixed value 128, whatever frame is
            // produced. A real camera frame's U and V planes carry the captured colour.
            var chroma = new byte[chromaWidth * chromaHeight];
            Array.Fill(chroma, (byte)128);
            planes = new[]
            {
                new Plane(luminance, 1, width),
                new Plane(chroma, 1, chromaWidth),
                new Plane((byte[])chroma.Clone(), 1, chromaWidth),
            };
        }

        public int Width { get; }

        public int Height { get; }

        public long Timestamp { get; }

        public ImageFormatType Format => ImageFormatType.Yuv420888;

        public Plane[] GetPlanes()
        {
            if (closed)
            {
                throw new Java.Lang.IllegalStateException("Image is already closed");
            }
            return planes;
        }

        public void Close()
        {
            if (!closed)
            {
                closed = true;
                owner.Released(this);
            }
        }

        public class Plane : Java.Lang.Object
        {
            internal Plane(byte[] data, int pixelStride, int rowStride)
            {
                Buffer = ByteBuffer.Wrap(data);
                PixelStride = pixelStride;
                RowStride = rowStride;
            }

            public ByteBuffer Buffer { get; }

            public int PixelStride { get; }

            public int RowStride { get; }
        }
    }
}
