/*
 * Shows a live Camera2 preview on this TextureView and decodes QR codes from a second, heavily
 * downscaled YUV stream of the same camera. When the surface texture becomes available, the view
 * starts a background handler thread, picks a preview size and a reader size, and opens the first
 * listed camera. CameraStateListener then builds the capture session, and
 * CameraCaptureSessionCallback starts a repeating request that feeds both the preview surface and
 * the ImageReader. ImageAvailableListener copies each frame's luminance plane and decodes it on a
 * task. The view and the listeners share isAnalyzing, resultFound, lastPreviewAnalysis and
 * processingTask across threads, and Release closes the session, the camera and the reader.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Hardware.Camera2;
using Android.Hardware.Camera2.Params;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Java.Lang;
using Java.Nio;
using Java.Util;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using Result = ZXing.Result;

namespace Mobile4.Droid.Scan
{
    public class Scanner2View : TextureView, TextureView.ISurfaceTextureListener
    {
        /// <summary>
        /// Invoked from a decode task rather than the UI thread, with null when decoding returns no
        /// result or empty text.
        /// </summary>
        internal Action<Result> scanResultCallback;
        private Activity activity;
        public bool isAnalyzing;
        /// <summary>
        /// Together with lastPreviewAnalysis, pauses analysis for 2500 ms after a successful
        /// decode.
        /// </summary>
        internal bool resultFound;
        internal BarcodeReaderGeneric barcodeReader;
        /// <summary>
        /// Holds the latest decode task; while it is unfinished, new frames are skipped without
        /// being acquired, so at most one decode runs at a time.
        /// </summary>
        internal Task processingTask;

        /// <summary>
        /// Registering itself as the surface listener defers all camera setup until the texture
        /// exists.
        /// </summary>
        public Scanner2View(Activity activity, Action<Result> scanResultCallback) : base(activity.ApplicationContext)
        {
            this.activity = activity;
            this.scanResultCallback = scanResultCallback;
            SurfaceTextureListener = this;
            qrReader = new QRCodeReader();
        }
        /// <summary>
        /// Timestamp of the last successful decode; it starts at construction time and is only
        /// consulted while resultFound is set.
        /// </summary>
        internal DateTime lastPreviewAnalysis = DateTime.UtcNow;


        internal CameraDevice cameraDevice;
        private CameraManager manager;
        private CameraCharacteristics characteristics;
        internal HandlerThread backgroundThread;
        internal Handler backgroundHandler;
        internal CameraStateListener stateCallback;

        //zxing
        internal CameraCaptureSession captureSession;
        internal CaptureRequest.Builder previewRequestBuilder;
        internal CaptureRequest previewRequest;
        internal ImageReader imageReader;
        internal ImageAvailableListener imageAvailableListener;

        internal QRCodeReader qrReader;
        private Size videoRes;

        /// <summary>
        /// Any leftover camera is closed first. If setup throws, a toast is shown and isAnalyzing
        /// stays false, so incoming frames are ignored.
        /// </summary>
        public void OnSurfaceTextureAvailable(SurfaceTexture surface, int width, int height)
        {
            try
            {
                if (cameraDevice != null)
                {
                    cameraDevice.Close();
                    cameraDevice = null;
                }
            }
            catch
            {
            }

            try
            {
                isAnalyzing = true;
                StartBackgroundThread();
                stateCallback = new CameraStateListener(this);
                imageAvailableListener = new ImageAvailableListener(this);
                manager = (CameraManager)activity.ApplicationContext.GetSystemService(Context.CameraService);

                //Open the first camera available (We'll assume its the correct back-facing camera)
                var cameraId = manager.GetCameraIdList()[0];
                characteristics = manager.GetCameraCharacteristics(cameraId);


                StreamConfigurationMap map = (StreamConfigurationMap)characteristics.Get(CameraCharacteristics.ScalerStreamConfigurationMap);
                // The preview buffer size is chosen by aspect ratio and applied later in
                // CreateCameraPreviewSession.
                videoRes = GetBestRatioPreviewSize(map.GetOutputSizes(Java.Lang.Class.FromType(typeof(SurfaceTexture))));

                Size imageSize;
                var sizes = map.GetOutputSizes((int)Android.Graphics.ImageFormatType.Yuv420888);
                // Picks the largest YUV_420_888 output size by area, using CompareSizesByArea.
                imageSize = (Size)Collections.Max(Arrays.AsList(sizes), new CompareSizesByArea());
                // Each dimension is divided by 16, so 4032x3024 becomes a 252x189 reader holding
                // at most 2 images. Its callbacks run on the background thread.
                imageReader = ImageReader.NewInstance(imageSize.Width / 16, imageSize.Height / 16, ImageFormatType.Yuv420888, 2);
                imageReader.SetOnImageAvailableListener(imageAvailableListener, backgroundHandler);

                // Opening is asynchronous; setup continues in CameraStateListener.OnOpened. Index
                // 0 is the same camera whose characteristics were read above.
                manager.OpenCamera(manager.GetCameraIdList()[0], stateCallback, backgroundHandler);
            }
            catch (System.Exception e)
            {
                isAnalyzing = false;
                // Handle any exceptions that may occur
                Toast.MakeText(activity.ApplicationContext, $"Error starting camera preview: {e.Message}", ToastLength.Short).Show();
            }
        }

        /// <summary>
        /// Returning true lets the platform release the texture; the camera is not closed here, so
        /// Release has to be called separately.
        /// </summary>
        public bool OnSurfaceTextureDestroyed(SurfaceTexture surface)
        {
            return true;
        }

        public void OnSurfaceTextureSizeChanged(SurfaceTexture surface, int width, int height)
        {
        }

        public void OnSurfaceTextureUpdated(SurfaceTexture surface)
        {
        }

        /// <summary>
        /// The session is closed before its device. The background thread is stopped only when a
        /// device was open, and the reader is closed last.
        /// </summary>
        public void Release()
        {
            isAnalyzing = false;
            
            if (captureSession != null)
            {
                captureSession.Close();
                captureSession = null;
            }
            

            if (cameraDevice != null)
            {
                cameraDevice.Close();
                cameraDevice = null;
                StopBackgroundThread();
            }
            

            if (imageReader != null)
            {
                imageReader.Close();
                imageReader = null;
            }
        }

        /// <summary>
        /// Display height/width is compared with each size's width/height. On a 1080x2340 screen
        /// the target is 2.1667, so 1920x1080 (1.7778) has a diff of 0.389. It returns null for an
        /// empty list.
        /// </summary>
        Size GetBestRatioPreviewSize(IList<Size> sizes)
        {
            Size result = null;
            int resultSize = 0;

            double ratio = 0.0;
            var metrics = new DisplayMetrics();
            activity.WindowManager.DefaultDisplay.GetMetrics(metrics);
            var height = metrics.HeightPixels;
            var width = metrics.WidthPixels;

            var goodRatio = (double)height / (double)width;
            foreach (var size in sizes)
            {
                var newRatio = (double)size.Width / (double)size.Height;
                var diff = System.Math.Abs(newRatio - goodRatio);

                // The first size always becomes the baseline, and any strictly smaller ratio
                // difference replaces it.
                if (result == null || diff < ratio)
                {
                    result = size;
                    ratio = diff;
                    resultSize = size.Width * size.Height;
                }
                else if (System.Math.Abs(diff - ratio) < 0.00001 && size.Width * size.Height > resultSize)
                {
                    result = size;
                    ratio = diff;
                    resultSize = size.Width * size.Height;
                }
            }

            return result;
        }

        /// <summary>
        /// Called from OnOpened on the background thread once cameraDevice is set. It relies on
        /// videoRes and imageReader from OnSurfaceTextureAvailable.
        /// </summary>
        public void CreateCameraPreviewSession()
        {
            try
            {
                SurfaceTexture surfaceTexture = SurfaceTexture;
                //This is the resolution that we're gonna use to show preview
                surfaceTexture.SetDefaultBufferSize(videoRes.Width, videoRes.Height);

                Surface previewSurface = new Surface(surfaceTexture);
                // Both surfaces must be declared when the session is created in order to be usable
                // as request targets.
                List<Surface> surfaceArray = new List<Surface>
                {
                    previewSurface, imageReader.Surface
                };

                // The builder is kept on the view; OnConfigured adds the focus mode and builds the
                // request.
                previewRequestBuilder = cameraDevice.CreateCaptureRequest(CameraTemplate.Preview);
                previewRequestBuilder.AddTarget(previewSurface);
                previewRequestBuilder.AddTarget(imageReader.Surface);


                //Open Preview Session 
                cameraDevice.CreateCaptureSession(surfaceArray, new CameraCaptureSessionCallback(this), backgroundHandler);
            }
            catch (CameraAccessException ex)
            {
                ex.PrintStackTrace();
            }

        }

        /// <summary>
        /// Start Background Thread
        /// </summary>
        private void StartBackgroundThread()
        {
            // The Handler is created after Start so that the thread's Looper exists.
            backgroundThread = new HandlerThread("CameraBackground");
            backgroundThread.Start();
            backgroundHandler = new Handler(backgroundThread.Looper);
        }

        /// <summary>
        /// Stop Background Thread
        /// </summary>
        private void StopBackgroundThread()
        {
            // On API 18 and later, QuitSafely lets already-due messages finish; earlier versions
            // can only Quit.
            if(Build.VERSION.SdkInt >= BuildVersionCodes.JellyBeanMr2)
            {
                backgroundThread.QuitSafely();
            }
            else
            {
                backgroundThread.Quit();
            }
            
            try
            {
                // Waits for the thread to end; the fields are cleared only if Join does not throw.
                backgroundThread.Join();
                backgroundThread = null;
                backgroundHandler = null;
            }
            catch
            {
            }
        }
    }

    public class CameraStateListener : CameraDevice.StateCallback
    {
        Scanner2View owner;

        public CameraStateListener(Scanner2View owner)
        {
            this.owner = owner;
        }

        public override void OnOpened(CameraDevice cameraDevice)
        {
            // A null reader means Release ran while opening was pending, so the new device is
            // closed instead of being kept.
            if (owner.imageReader == null)
            {
                cameraDevice.Close();
                return;
            }
            owner.cameraDevice = cameraDevice;
            owner.CreateCameraPreviewSession();
        }
        public override void OnDisconnected(CameraDevice cameraDevice)
        {
            // Clearing cameraDevice makes a later OnConfigured return without starting the
            // preview.
            cameraDevice.Close();
            owner.cameraDevice = null;
        }

        public override void OnError(CameraDevice cameraDevice, [GeneratedEnum] CameraError error)
        {
            cameraDevice.Close();
            owner.cameraDevice = null;
        }
    }

    public class CameraCaptureSessionCallback : CameraCaptureSession.StateCallback
    {
        Scanner2View owner;

        public CameraCaptureSessionCallback(Scanner2View owner)
        {
            this.owner = owner;
        }

        public override void OnConfigureFailed(CameraCaptureSession session)
        {
        }

        /// <summary>
        /// Runs on the background handler after CreateCaptureSession succeeds.
        /// </summary>
        public override void OnConfigured(CameraCaptureSession session)
        {
            // The camera is already closed
            if (owner.cameraDevice == null)
                return;

            // When the session is ready, we start displaying the preview.
            owner.captureSession = session;
            try
            {
                // Auto focus should be continuous for camera preview.
                owner.previewRequestBuilder.Set(CaptureRequest.ControlAfMode, (int)ControlAFMode.ContinuousPicture);

                // Finally, we start displaying the camera preview.
                owner.previewRequest = owner.previewRequestBuilder.Build();
                // No per-capture callback is set; frames stream to both targets until the session
                // is closed.
                owner.captureSession.SetRepeatingRequest(owner.previewRequest, null, owner.backgroundHandler);
            }
            catch (CameraAccessException ex)
            {
                ex.PrintStackTrace();
            }
        }
    }

    /// <summary>
    /// Orders sizes by area for Collections.Max.
    /// </summary>
    public class CompareSizesByArea :Java.Lang.Object, IComparator
    {
        public int Compare(Java.Lang.Object lhs, Java.Lang.Object rhs)
        {
            // We cast here to ensure the multiplications won't overflow
            var leftSize = (Size)lhs;
            var rightSize = (Size)rhs;
            // Long multiplication avoids int overflow, and Signum reduces the difference to -1, 0
            // or 1.
            return Java.Lang.Long.Signum((long)leftSize.Width * leftSize.Height -
                (long)rightSize.Width * rightSize.Height);
        }
    }

    public class ImageAvailableListener : Java.Lang.Object, ImageReader.IOnImageAvailableListener
    {
        Scanner2View owner;
        public ImageAvailableListener(Scanner2View fragment)
        {
            owner = fragment;
        }

        /// <summary>
        /// The gates apply in order: analysis must be active, no decode may be running, and the
        /// post-success pause must have elapsed.
        /// </summary>
        public void OnImageAvailable(ImageReader reader)
        {
            if(!owner.isAnalyzing)
            {
                return;
            }

            if (owner.processingTask is Task task && !task.IsCompleted)
            {
                //we are still processing a previous frame
                return;
            }

            if (owner.resultFound)
            {
                if ((DateTime.UtcNow - owner.lastPreviewAnalysis).TotalMilliseconds < 2500)
                {
                    //skip analysis until time passed
                    return;
                }
            }

            // Once the pause has passed, the flag is cleared so the next success restarts the 2500
            // ms window.
            owner.resultFound = false;

            // Returns the newest queued frame, dropping older ones, or null when none is queued.
            Image image = reader.AcquireLatestImage();
            if (image is null)
            {
                return;
            }

            owner.processingTask = Task.Factory.StartNew(() =>
            {
                try
                {
                    // Plane 0 is the Y (luminance) plane of YUV_420_888; the U and V planes are
                    // not read.
                    ByteBuffer buffer = image.GetPlanes()[0].Buffer;
                    int rowStride = image.GetPlanes()[0].RowStride;

                    int w = image.Width;
                    int h = image.Height;

                    byte[] imageBytes = new byte[w * h];
                    // Copies row by row because rowStride can exceed the width. With width 252 and
                    // stride 256, the 4 padding bytes at the end of each row are skipped, giving a
                    // tightly packed w*h array.
                    for (int y = 0; y < h; y++)
                    {
                        buffer.Position(y * rowStride);
                        buffer.Get(imageBytes, y * w, w);
                    }

                    var source = new PlanarYUVLuminanceSource2(imageBytes, w, h);
                    var binarizer = new HybridBinarizer(source);
                    var bitmap = new BinaryBitmap(binarizer);

                    // A ZXing "not found" result surfaces as a ReaderException, which is caught
                    // below without invoking the callback.
                    Result result = owner.qrReader.decode(bitmap);
                    if (result is null || string.IsNullOrEmpty(result.Text))
                    {
                        owner.scanResultCallback(null);
                        return;
                    }
                    // The flag and timestamp are set before the callback so that frames arriving
                    // meanwhile see the pause.
                    owner.resultFound = true;
                    owner.lastPreviewAnalysis = DateTime.UtcNow;

                    owner.scanResultCallback(result);
                }
                catch (ZXing.ReaderException)
                {
                }
                catch (System.Exception)
                {
                }
                finally
                {
                    // Closing the frame frees its slot in the two-image reader whether decoding
                    // succeeded or threw.
                    image.Close();
                }
            });

        }
    }

    /// <summary>
    /// Serves ZXing a tightly packed, single-byte-per-pixel luminance array without any conversion.
    /// </summary>
    public class PlanarYUVLuminanceSource2 : LuminanceSource
    {
        byte[] mYuvData;

        public PlanarYUVLuminanceSource2(byte[] yuvData, int width, int height) : base(width, height)
        {
            mYuvData = yuvData;
        }

        public override byte[] Matrix => mYuvData;

        /// <summary>
        /// Throws for rows outside the image. The caller's buffer is reused when it is large
        /// enough; otherwise a new one is allocated.
        /// </summary>
        public override byte[] getRow(int y, byte[] row)
        {
            if (y < 0 || y >= Height)
            {
                throw new IllegalArgumentException("Requested row is outside the image: " + y);
            }

            int width = Width;
            if (row == null || row.Length < width)
            {
                row = new byte[width];
            }

            // Since the rows are packed, row y starts at y*width; for example, row 3 of a 252-wide
            // image starts at 756.
            int offset = y * width;
            System.Array.Copy(mYuvData, offset, row, 0, width);

            return row;
        }

        public override bool CropSupported => true;
    }
}
