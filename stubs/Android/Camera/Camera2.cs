// Stands in for Android.Hardware.Camera2 and .Params: one back camera ("0"). Opening it, creating a
// capture session and setting a repeating request go through the callbacks on the given handlers, as
// on a device. While a repeating request runs, the camera produces frames of the picture the host gave
// (CameraFrames.SetPicture: an image file) into every ImageReader among the request's targets, about
// ten a second, as a luminance (Y) plane scaled to the reader's size: the next FramesPerPicture frames
// after each SetPicture (the user holds the picture before the camera for a moment), then none until the
// next picture, so the device can fall idle between the host's commands. Closing the camera ends that moment:
// the frames left of the picture are dropped.
// CameraManager.Instance is the object GetSystemService(Context.CameraService) hands out.
using System;
using System.Collections.Generic;
using System.Threading;
using Android.Graphics;
using Android.Hardware.Camera2.Params;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Hardware.Camera2
{
    /// <summary>The stand-in camera's view: the picture it sees (stand-in only; the host sets it).</summary>
    public static class CameraFrames
    {
        /// <summary>How many frames the camera makes of a picture.</summary>
        public const int FramesPerPicture = 20;

        private static Bitmap picture;
        private static int framesLeft;
        private static (int Width, int Height, byte[] Luminance) scaled;

        /// <summary>Points the camera at the image in this file (PNG or JPEG); null points it at nothing.</summary>
        public static void SetPicture(string imageFile)
        {
            var bitmap = imageFile == null ? null : BitmapFactory.DecodeFile(imageFile);
            if (imageFile != null && bitmap == null)
            {
                throw new ArgumentException("not an image file: " + imageFile);
            }
            lock (typeof(CameraFrames))
            {
                picture = bitmap;
                framesLeft = bitmap == null ? 0 : FramesPerPicture;
                scaled = default;
            }
        }

        /// <summary>The camera was closed: the user no longer holds the picture before it.</summary>
        internal static void Withdraw()
        {
            lock (typeof(CameraFrames))
            {
                framesLeft = 0;
            }
        }

        /// <summary>
        /// The luminance of the next frame (the picture scaled to width x height), or null when the camera sees
        /// nothing. Frames are shared: readers of the planes only read them.
        /// </summary>
        internal static byte[] NextFrame(int width, int height)
        {
            Bitmap source;
            lock (typeof(CameraFrames))
            {
                if (picture == null || framesLeft <= 0)
                {
                    return null;
                }
                framesLeft--;
                if (scaled.Luminance != null && scaled.Width == width && scaled.Height == height)
                {
                    return scaled.Luminance;
                }
                source = picture;
            }
            var y = Luminance(source, width, height);
            lock (typeof(CameraFrames))
            {
                if (picture == source)
                {
                    scaled = (width, height, y);
                }
            }
            return y;
        }

        private static byte[] Luminance(Bitmap source, int width, int height)
        {
            var scaled = Bitmap.CreateScaledBitmap(source, width, height, true);
            var y = new byte[width * height];
            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    int p = scaled.GetPixel(col, row);
                    int a = (p >> 24) & 255;
                    int r = (p >> 16) & 255, g = (p >> 8) & 255, b = p & 255;
                    // Transparent pixels count as white paper.
                    int lum = (299 * r + 587 * g + 114 * b) / 1000;
                    y[row * width + col] = (byte)((lum * a + 255 * (255 - a)) / 255);
                }
            }
            return y;
        }
    }

    public class CameraAccessException : Java.Lang.Exception
    {
        public CameraAccessException(string message) : base(message)
        {
        }
    }

    public enum CameraError
    {
        CameraInUse = 1,
        MaxCamerasInUse = 2,
        CameraDisabled = 3,
        CameraDevice = 4,
        CameraService = 5,
    }

    public enum CameraTemplate
    {
        Preview = 1,
        StillCapture = 2,
        Record = 3,
    }

    public enum ControlAFMode
    {
        Off = 0,
        Auto = 1,
        ContinuousVideo = 3,
        ContinuousPicture = 4,
    }

    public class CameraManager : Java.Lang.Object
    {
        public static CameraManager Instance { get; } = new CameraManager();

        private CameraManager()
        {
        }

        public string[] GetCameraIdList() => new[] { "0" };

        public CameraCharacteristics GetCameraCharacteristics(string cameraId)
        {
            if (cameraId != "0")
            {
                throw new Java.Lang.IllegalArgumentException("no camera " + cameraId);
            }
            return new CameraCharacteristics();
        }

        public void OpenCamera(string cameraId, CameraDevice.StateCallback callback, Handler handler)
        {
            if (cameraId != "0")
            {
                throw new Java.Lang.IllegalArgumentException("no camera " + cameraId);
            }
            // A null handler falls back to the main looper when the calling thread has none, where
            // Android throws IllegalArgumentException.
            var device = new CameraDevice(cameraId);
            (handler ?? new Handler(Looper.MyLooper() ?? Looper.MainLooper)).Post(() => callback.OnOpened(device));
        }
    }

    public class CameraCharacteristics : Java.Lang.Object
    {
        internal CameraCharacteristics()
        {
        }

        public static Key ScalerStreamConfigurationMap { get; } = new Key("android.scaler.streamConfigurationMap");

        public Java.Lang.Object Get(Key key)
        {
            if (key == ScalerStreamConfigurationMap)
            {
                return new StreamConfigurationMap();
            }
            // Only the stream configuration map is answered; every other key gives null here,
            // while a real device reports values for its keys.
            return null;
        }

        public sealed class Key : Java.Lang.Object
        {
            internal Key(string name)
            {
                Name = name;
            }

            public string Name { get; }
        }
    }

    public class CameraDevice : Java.Lang.Object
    {
        private readonly List<CameraCaptureSession> sessions = new List<CameraCaptureSession>();

        internal CameraDevice(string id)
        {
            Id = id;
        }

        public string Id { get; }

        internal bool IsClosed { get; private set; }

        public CaptureRequest.Builder CreateCaptureRequest(CameraTemplate templateType)
        {
            if (IsClosed)
            {
                throw new Java.Lang.IllegalStateException("CameraDevice was already closed");
            }
            // The template is ignored: the builder starts empty, where Android fills in the
            // template's default settings.
            return new CaptureRequest.Builder();
        }

        public void CreateCaptureSession(IList<Surface> outputs, CameraCaptureSession.StateCallback callback, Handler handler)
        {
            if (IsClosed)
            {
                throw new Java.Lang.IllegalStateException("CameraDevice was already closed");
            }
            CameraCaptureSession session;
            lock (sessions)
            {
                foreach (var old in sessions)
                {
                    old.Close();
                }
                sessions.Clear();
                // Any list of outputs is accepted and OnConfigureFailed is never called, where
                // Android checks each output surface against what the camera supports.
                session = new CameraCaptureSession(this, new List<Surface>(outputs));
                sessions.Add(session);
            }
            (handler ?? new Handler(Looper.MyLooper() ?? Looper.MainLooper)).Post(() => callback.OnConfigured(session));
        }

        public void Close()
        {
            IsClosed = true;
            CameraFrames.Withdraw();
            lock (sessions)
            {
                foreach (var s in sessions)
                {
                    s.Close();
                }
                sessions.Clear();
            }
        }

        public abstract class StateCallback : Java.Lang.Object
        {
            public abstract void OnOpened(CameraDevice camera);

            public abstract void OnDisconnected(CameraDevice camera);

            public abstract void OnError(CameraDevice camera, CameraError error);
        }
    }

    public class CameraCaptureSession : Java.Lang.Object
    {
        private const int FrameIntervalMillis = 100;

        private readonly CameraDevice device;
        private readonly List<Surface> outputs;
        private Timer repeating;
        private long frameNumber;

        internal CameraCaptureSession(CameraDevice device, List<Surface> outputs)
        {
            this.device = device;
            this.outputs = outputs;
        }

        public CameraDevice Device => device;

        public int SetRepeatingRequest(CaptureRequest request, CaptureCallback listener, Handler handler)
        {
            lock (this)
            {
                if (repeating == null && device.IsClosed)
                {
                    throw new Java.Lang.IllegalStateException("Session has been closed");
                }
                repeating?.Dispose();
                var targets = request.Targets;
                repeating = new Timer(_ => ProduceFrame(targets), null, FrameIntervalMillis, FrameIntervalMillis);
            }
            // This stub always returns 1 and never calls the listener or uses the handler, where
            // Android returns a new sequence id per request and reports each capture through the
            // listener.
            return 1;
        }

        public void StopRepeating()
        {
            lock (this)
            {
                repeating?.Dispose();
                repeating = null;
            }
        }

        public void Close()
        {
            StopRepeating();
        }

        private void ProduceFrame(List<Surface> targets)
        {
            long timestamp = Interlocked.Increment(ref frameNumber) * FrameIntervalMillis * 1000000L;
            foreach (var surface in targets)
            {
                var reader = ImageReader.ForSurface(surface);
                if (reader == null)
                {
                    continue;
                }
                if (reader.HasRoom)
                {
                    var luminance = CameraFrames.NextFrame(reader.Width, reader.Height);
                    if (luminance != null)
                    {
                        reader.Produce(luminance, timestamp);
                    }
                }
            }
        }

        public abstract class StateCallback : Java.Lang.Object
        {
            public abstract void OnConfigured(CameraCaptureSession session);

            public abstract void OnConfigureFailed(CameraCaptureSession session);
        }

        public abstract class CaptureCallback : Java.Lang.Object
        {
        }
    }

    public class CaptureRequest : Java.Lang.Object
    {
        private CaptureRequest(List<Surface> targets, Dictionary<Key, Java.Lang.Object> values)
        {
            Targets = targets;
            Values = values;
        }

        internal List<Surface> Targets { get; }

        internal Dictionary<Key, Java.Lang.Object> Values { get; }

        public static Key ControlAfMode { get; } = new Key("android.control.afMode");

        public sealed class Key : Java.Lang.Object
        {
            internal Key(string name)
            {
                Name = name;
            }

            public string Name { get; }
        }

        public class Builder : Java.Lang.Object
        {
            private readonly List<Surface> targets = new List<Surface>();
            private readonly Dictionary<Key, Java.Lang.Object> values = new Dictionary<Key, Java.Lang.Object>();

            internal Builder()
            {
            }

            public void AddTarget(Surface outputTarget)
            {
                targets.Add(outputTarget);
            }

            public void Set(Key key, Java.Lang.Object value)
            {
                values[key] = value;
            }

            public CaptureRequest Build()
            {
                return new CaptureRequest(new List<Surface>(targets), new Dictionary<Key, Java.Lang.Object>(values));
            }
        }
    }
}

namespace Android.Hardware.Camera2.Params
{
    public sealed class StreamConfigurationMap : Java.Lang.Object
    {
        private static readonly int[][] Sizes =
        {
            new[] { 4000, 3000 },
            new[] { 1920, 1080 },
            new[] { 1280, 720 },
            new[] { 640, 480 },
        };

        internal StreamConfigurationMap()
        {
        }

        private static Size[] All()
        {
            var result = new Size[Sizes.Length];
            for (int i = 0; i < Sizes.Length; i++)
            {
                result[i] = new Size(Sizes[i][0], Sizes[i][1]);
            }
            return result;
        }

        /// <summary>
        /// Both overloads return the same four sizes whatever class or format is asked for, where
        /// Android lists the sizes the device supports for that format.
        /// </summary>
        public Size[] GetOutputSizes(Java.Lang.Class klass) => All();

        public Size[] GetOutputSizes(int format) => All();
    }
}
