/*
 * Runs one camera pipeline for an activity. StartCameraTexture binds a TextureView; once both the
 * texture and the camera permission are there, OpenCamera builds an ImageReader sized by
 * SelectResolution and opens the first camera id. DeviceCallback and SessionCallback then create
 * one capture session that repeatedly fills both the preview surface and the reader, and
 * FrameListener hands each new reader frame to aquireAndProcessFrame. The fields cameraDevice,
 * captureSession and imageReader are the shared state: OpenCamera returns early while the device
 * or reader is set, CloseCamera clears all three, and the asynchronous callbacks check them to
 * drop a device or session that arrives after a close. Subclasses must call StartCameraTexture
 * first, because OnResume and the permission result only act once a texture is known.
 */
using System.Collections.Generic;
using System.Linq;
using Android.Content.PM;
using Android.Hardware.Camera2;
using Android.Hardware.Camera2.Params;
using Android.Media;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Mobile4.Droid.Generic.View
{
    /// <summary>
    /// A screen that shows the back camera's preview in a TextureView and hands every camera
    /// frame to aquireAndProcessFrame. The camera opens once the texture is ready and the camera
    /// permission is granted (asked for once), and closes while the screen is paused.
    /// </summary>
    public abstract class SimpleCamera2Activity : BaseActivity, TextureView.ISurfaceTextureListener
    {
        /// <summary>
        /// Request code that lets OnRequestPermissionsResult ignore answers to the activity's other
        /// permission requests.
        /// </summary>
        private const int CameraPermissionRequestId = 42;
        private const string Tag = "SimpleCamera2Activity";

        /// <summary>
        /// Set by subclasses to log the chosen camera and frame size, device errors and failed
        /// session setup through Log.Debug.
        /// </summary>
        protected bool verbose;

        /// <summary>
        /// Null until StartCameraTexture runs, which keeps OnResume and the permission result from
        /// opening the camera before then.
        /// </summary>
        private TextureView texture;
        /// <summary>
        /// Last known texture size, passed to SelectResolution; the texture callbacks update it,
        /// but it is only read when the camera next opens.
        /// </summary>
        private int textureWidth;
        private int textureHeight;
        /// <summary>
        /// Makes the permission dialog appear at most once per activity instance; after a denial,
        /// StartCamera only opens the camera if the permission has since been granted.
        /// </summary>
        private bool permissionRequested;
        /// <summary>
        /// Set in CreateSession once the device has opened, not when OpenCamera asks for it;
        /// OpenCamera and StartPreview treat null as closed.
        /// </summary>
        private CameraDevice cameraDevice;
        private CameraCaptureSession captureSession;
        /// <summary>
        /// Created first in OpenCamera, so it also marks an open in progress:
        /// DeviceCallback.OnOpened closes a device that arrives after CloseCamera has nulled this.
        /// </summary>
        private ImageReader imageReader;

        /// <summary>
        /// The listener is set before IsAvailable is checked: a texture that is not ready yet
        /// starts the camera later through OnSurfaceTextureAvailable, and one already ready starts
        /// it here.
        /// </summary>
        protected void StartCameraTexture(TextureView texture)
        {
            this.texture = texture;
            texture.SurfaceTextureListener = this;
            if (texture.IsAvailable)
            {
                textureWidth = texture.Width;
                textureHeight = texture.Height;
                StartCamera();
            }
        }

        /// <summary>
        /// Picks the frame size from the camera's sizes; by default the largest one.
        /// </summary>
        protected virtual Size SelectResolution(int widthTexture, int heightTexture, Size[] resolutions)
        {
            // The area is computed in long so the product cannot overflow int; for 1920x1080
            // (2,073,600) and 1280x960 (1,228,800) the first is chosen, and among equal areas the
            // earlier size wins because the ordering is stable. The texture size is not used by
            // this default, and First() throws when the camera reports no sizes.
            return resolutions.OrderByDescending(s => (long)s.Width * s.Height).First();
        }

        /// <summary>
        /// Called with true each time StartCamera finds the permission already granted, and with
        /// the user's answer after a request; the default does nothing.
        /// </summary>
        protected virtual void ProcessCameraPermissionResult(bool wasPermissionGranted)
        {
        }

        /// <summary>
        /// A camera screen shows no server data, so a new connection changes nothing on it.
        /// </summary>
        public override void SynchronizeUI()
        {
        }

        /// <summary>
        /// Called for every new frame; the image must be taken from the reader and closed.
        /// </summary>
        internal virtual void aquireAndProcessFrame(ImageReader imageReader)
        {
            // AcquireLatestImage gives null when no new image is ready. Closing the image returns
            // its buffer; without this the reader, which holds only two images, stops receiving
            // frames.
            imageReader.AcquireLatestImage()?.Close();
        }

        protected override void OnResume()
        {
            base.OnResume();
            // After a pause, the camera reopens here only if the texture is still available;
            // otherwise OnSurfaceTextureAvailable starts it.
            if (texture != null && texture.IsAvailable)
            {
                StartCamera();
            }
        }

        protected override void OnPause()
        {
            // Releases the session, device and reader on every pause; OnResume reopens them.
            CloseCamera();
            base.OnPause();
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            // Only the camera request is handled; results of other request codes go to the base
            // alone.
            if (requestCode != CameraPermissionRequestId)
            {
                return;
            }

            // An empty result array, which Android gives when the request is interrupted, counts
            // as denied.
            bool granted = grantResults.Length > 0 && grantResults[0] == Permission.Granted;
            ProcessCameraPermissionResult(granted);
            if (granted && texture != null && texture.IsAvailable)
            {
                // Goes straight to OpenCamera because the permission is now known to be granted;
                // without an available texture, OnSurfaceTextureAvailable opens the camera later
                // through StartCamera.
                OpenCamera();
            }
        }

        private void StartCamera()
        {
            if (CheckSelfPermission(global::Android.Manifest.Permission.Camera) == Permission.Granted)
            {
                ProcessCameraPermissionResult(true);
                OpenCamera();
            }
            else if (!permissionRequested)
            {
                permissionRequested = true;
                RequestPermissions(new[] { global::Android.Manifest.Permission.Camera }, CameraPermissionRequestId);
            }
        }

        private void OpenCamera()
        {
            // OnResume, OnSurfaceTextureAvailable and the permission result can all reach this
            // point; the reader is already set while the device is still opening, so a second open
            // is refused.
            if (cameraDevice != null || imageReader != null)
            {
                return;
            }

            var manager = (CameraManager)GetSystemService(CameraService);
            // The first listed camera id is always used, and its lens facing is not checked; an
            // empty id list throws IndexOutOfRangeException.
            var cameraId = manager.GetCameraIdList()[0];
            var characteristics = manager.GetCameraCharacteristics(cameraId);
            var map = (StreamConfigurationMap)characteristics.Get(CameraCharacteristics.ScalerStreamConfigurationMap);
            // The sizes offered for YUV_420_888, the format the reader is created with, so the
            // chosen size is one the camera can deliver.
            var size = SelectResolution(textureWidth, textureHeight, map.GetOutputSizes((int)global::Android.Graphics.ImageFormatType.Yuv420888));
            if (verbose)
            {
                Log.Debug(Tag, $"Camera {cameraId}, frames of {size.Width}x{size.Height}");
            }

            // Two images let the newest frame be taken while an older one is still held.
            imageReader = ImageReader.NewInstance(size.Width, size.Height, global::Android.Graphics.ImageFormatType.Yuv420888, 2);
            // A null handler means the listener runs on the calling thread's looper.
            imageReader.SetOnImageAvailableListener(new FrameListener(this), null);
            // The preview buffer gets the frame size, so both outputs of the session use one
            // resolution.
            texture.SurfaceTexture.SetDefaultBufferSize(size.Width, size.Height);
            // Asynchronous: DeviceCallback.OnOpened continues with CreateSession.
            manager.OpenCamera(cameraId, new DeviceCallback(this), null);
        }

        /// <summary>
        /// Closes in the order session, device, reader and nulls each field, so the guards in
        /// OpenCamera, OnOpened and StartPreview see the camera as closed; a device that is still
        /// opening is not held yet and is closed in OnOpened instead.
        /// </summary>
        private void CloseCamera()
        {
            captureSession?.Close();
            captureSession = null;
            cameraDevice?.Close();
            cameraDevice = null;
            imageReader?.Close();
            imageReader = null;
        }

        private void CreateSession(CameraDevice device)
        {
            cameraDevice = device;
            // A new Surface wraps the texture for each session; it is passed to SessionCallback so
            // StartPreview targets the same surface the session was configured with.
            var previewSurface = new Surface(texture.SurfaceTexture);
            var surfaces = new List<Surface> { previewSurface, imageReader.Surface };
            device.CreateCaptureSession(surfaces, new SessionCallback(this, previewSurface), null);
        }

        private void StartPreview(CameraCaptureSession session, Surface previewSurface)
        {
            // A session configured after CloseCamera has nulled the device is closed at once, and
            // no repeating request is started.
            if (cameraDevice == null)
            {
                session.Close();
                return;
            }

            captureSession = session;
            // Both outputs are targets of the preview template, so every repeated capture feeds
            // the screen and the reader.
            var builder = cameraDevice.CreateCaptureRequest(CameraTemplate.Preview);
            builder.AddTarget(previewSurface);
            builder.AddTarget(imageReader.Surface);
            builder.Set(CaptureRequest.ControlAfMode, (int)ControlAFMode.ContinuousPicture);
            // Capture results are not observed; frames reach subclasses only through the reader
            // listener.
            session.SetRepeatingRequest(builder.Build(), null, null);
        }

        public void OnSurfaceTextureAvailable(global::Android.Graphics.SurfaceTexture surface, int width, int height)
        {
            // Recorded before StartCamera so that OpenCamera passes this size to SelectResolution.
            textureWidth = width;
            textureHeight = height;
            StartCamera();
        }

        public bool OnSurfaceTextureDestroyed(global::Android.Graphics.SurfaceTexture surface)
        {
            // Returning true tells the TextureView that nothing renders into the surface after
            // this call, so the camera drawing into it is closed first.
            CloseCamera();
            return true;
        }

        public void OnSurfaceTextureSizeChanged(global::Android.Graphics.SurfaceTexture surface, int width, int height)
        {
            // Only stored; a running camera keeps its frame size until it is next opened.
            textureWidth = width;
            textureHeight = height;
        }

        public void OnSurfaceTextureUpdated(global::Android.Graphics.SurfaceTexture surface)
        {
        }

        /// <summary>
        /// Continues OpenCamera as the device's state changes, reading and clearing the owner's
        /// fields directly.
        /// </summary>
        private class DeviceCallback : CameraDevice.StateCallback
        {
            private readonly SimpleCamera2Activity owner;

            public DeviceCallback(SimpleCamera2Activity owner)
            {
                this.owner = owner;
            }

            public override void OnOpened(CameraDevice camera)
            {
                // The screen may have been paused while the camera was opening.
                if (owner.imageReader == null)
                {
                    camera.Close();
                    return;
                }
                owner.CreateSession(camera);
            }

            public override void OnDisconnected(CameraDevice camera)
            {
                camera.Close();
                // The device is closed and forgotten, but imageReader stays set, so OpenCamera
                // returns early until CloseCamera (on pause or texture destruction) clears it.
                owner.cameraDevice = null;
            }

            public override void OnError(CameraDevice camera, [GeneratedEnum] CameraError error)
            {
                if (owner.verbose)
                {
                    Log.Debug(Tag, $"Camera error {error}");
                }
                camera.Close();
                owner.cameraDevice = null;
            }
        }

        private class SessionCallback : CameraCaptureSession.StateCallback
        {
            private readonly SimpleCamera2Activity owner;
            private readonly Surface previewSurface;

            public SessionCallback(SimpleCamera2Activity owner, Surface previewSurface)
            {
                this.owner = owner;
                this.previewSurface = previewSurface;
            }

            /// <summary>
            /// Hands the configured session to StartPreview together with the preview surface the
            /// session was built for.
            /// </summary>
            public override void OnConfigured(CameraCaptureSession session)
            {
                owner.StartPreview(session, previewSurface);
            }

            public override void OnConfigureFailed(CameraCaptureSession session)
            {
                // A failed configuration is only logged: no preview starts, and the device stays
                // open until CloseCamera.
                if (owner.verbose)
                {
                    Log.Debug(Tag, "Camera session could not be configured");
                }
            }
        }

        /// <summary>
        /// Adapts the reader's Java listener interface, which requires deriving from
        /// Java.Lang.Object to be passed to Android.
        /// </summary>
        private class FrameListener : Java.Lang.Object, ImageReader.IOnImageAvailableListener
        {
            private readonly SimpleCamera2Activity owner;

            public FrameListener(SimpleCamera2Activity owner)
            {
                this.owner = owner;
            }

            public void OnImageAvailable(ImageReader reader)
            {
                owner.aquireAndProcessFrame(reader);
            }
        }
    }
}
