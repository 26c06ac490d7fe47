/*
 * Runs a portrait camera screen that looks for QR codes and turns a scanned code, or a tap on the
 * manual button, into the next connection step. The camera base class hands each frame to
 * aquireAndProcessFrame, which crops it to a centered square and binarizes it, then queues a ZXing
 * decode on the same executor. A readable code goes to SetupConnection, which stops the executor
 * before opening single sign-on, the connect screen or the manual address screen. The executor is
 * created in OnResume and shut down in OnPause, and every swap or shutdown check goes through
 * executorShutdownProtector.
 */
using System;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using DebugInfoBackend;
using Google.Android.Material.Card;
using Mobile4.Droid.Connect;
using Mobile4.Droid.Generic.View;
using Mobile4.Droid.Localization;
using Mobile4.Droid.Util;
using Xamarin.Essentials;
using UniversalConnector = Mobile4.Droid.Connect.UniversalConnector;

namespace Mobile4.Droid.Scan
{
    [Activity(Label = "QRScanActivity", ScreenOrientation = ScreenOrientation.Portrait)]
    public class QRScanActivity : SimpleCamera2Activity, View.IOnClickListener
    {
        private const int CameraPermissionRequestId = 42;

        /// <summary>
        /// Guards replacing the executor field and reading its shutdown state, which happen on both
        /// the UI thread and executor threads.
        /// </summary>
        private readonly ReaderWriterLockSlim executorShutdownProtector = new ReaderWriterLockSlim();

        private MaterialCardView cameraPreviewParent;
        private TextureView cameraFrame;
        private Button manualConnectionTrigger;
        /// <summary>
        /// Replaced by a new instance on each resume, and shut down on pause or when a connection
        /// starts.
        /// </summary>
        private DiscardingExecutor executor;
        private TextView cameraPermissionDeniedDisplay;
        private ImageView qrAreaMarker;

        /// <summary>
        /// Every frame and decode stage checks this first, so queued work stops once a shutdown has
        /// been requested.
        /// </summary>
        private bool IsExecutorShutdownRequested
        {
            get
            {
                return executorShutdownProtector.ReadWrite(false, () => executor.IsShutdownRequested);
            }
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("QRScanActivity.OnCreate"));
            // Set before base.OnCreate so the base setup already sees it.
            verbose = true;
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_scan_qr);
            // Init comes after SetContentView because its FindViewById lookups need the inflated
            // layout.
            Init();
        }

        protected override void Init()
        {
            base.Init();
            SetupToolbar(StringResources.scan_qr_code, Resource.Drawable.ic_qr);
            LinearLayout layout = FindViewById<LinearLayout>(Resource.Id.scanQrLayout);
            cameraPreviewParent = layout.FindViewById<MaterialCardView>(Resource.Id.cameraPreviewParent);
            cameraFrame = layout.FindViewById<TextureView>(Resource.Id.cameraFrame);
            cameraFrame.SetOpaque(false);
            cameraPermissionDeniedDisplay = layout.FindViewById<TextView>(Resource.Id.cameraPermissionDenied);
            cameraPermissionDeniedDisplay.Text = StringResources.camera_permission_error;
            qrAreaMarker = layout.FindViewById<ImageView>(Resource.Id.qr_area_marker);
            manualConnectionTrigger = layout.FindViewById<Button>(Resource.Id.manualConnectionTrigger);
            manualConnectionTrigger.Text = StringResources.connect_manually_button;
            manualConnectionTrigger.SetOnClickListener(this);
            // The camera is started only after all views are bound, since the frame and permission
            // callbacks touch them.
            StartCameraTexture(cameraFrame);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("QRScanActivity.OnOptionsItemSelected"));
            // The toolbar home button is logged like a back press, and then the activity closes.
            if (item.ItemId == Android.Resource.Id.Home)
            {
                ProcessNavigatedBackward();
                Finish();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true only when this call actually started or stopped the executor. It returns
        /// false if a shutdown is still terminating, or if the executor is already in the requested
        /// state. For example, a start while one is running and a stop while it is null or already
        /// shut down both return false. A stop on a null executor never reaches Shutdown. The
        /// lambda passes true to ReadWrite, unlike the false used by the shutdown check.
        /// </summary>
        private bool StartStopExecutor(bool shouldStart)
        {
            return executorShutdownProtector.ReadWrite(true, () =>
            {
                if (
                    (executor?.IsShutdownRequested == true && executor.IsTerminating) ||
                    shouldStart == (executor != null && !executor.IsShutdown && !executor.IsTerminated))
                {
                    return false;
                }

                if (shouldStart)
                {
                    // Math.Min caps the thread count: an 8-core device gets 2 and a single-core
                    // device gets 1.
                    executor = new DiscardingExecutor(Math.Min(Java.Lang.Runtime.GetRuntime().AvailableProcessors(), 2), 1, 100L, Java.Util.Concurrent.TimeUnit.Milliseconds);
                }
                else
                {
                    executor.Shutdown();
                }

                return true;
            });
        }

        protected override void OnResume()
        {
            base.OnResume();
            StartStopExecutor(true);
        }

        protected override void OnPause()
        {
            // The stop runs before base.OnPause so pending frame work sees the shutdown flag
            // first.
            StartStopExecutor(false);
            base.OnPause();
        }

        /// <summary>
        /// The Size is built with the height in pixels first. In this portrait-locked activity its
        /// Width therefore holds the long edge, which SelectResolution compares against the camera
        /// sizes.
        /// </summary>
        public Size getDisplaySize()
        {
            DisplayMetrics displayMetrics = new DisplayMetrics();
            WindowManager.DefaultDisplay.GetMetrics(displayMetrics);
            return new Size(displayMetrics.HeightPixels, displayMetrics.WidthPixels);
        }

        /// <summary>
        /// Can be reached from a decode task and from a button tap. Only the caller whose stop
        /// succeeds goes on, so a code decoded at the moment of a tap opens just one screen.
        /// Scanning stays off until the next OnResume. Screen changes are posted with RunOnUiThread
        /// because the caller may be on an executor thread.
        /// </summary>
        private void SetupConnection(QrCodeData qrCodeData = null)
        {
            if (!StartStopExecutor(false))
            {
                return;
            }

            bool isQrProvided = qrCodeData != null;
            string uiEvent = isQrProvided ? "QrCodeScanned" : "ManualConnectionRequested";
            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent($"QRScanActivity.{uiEvent}"));
            LogAnalyticsEvent(isQrProvided ? "QR code scanned" : "Manual connection requested");

            // Organization-id codes skip the connect screen and go straight to single sign-on.
            if (isQrProvided && qrCodeData.ModeTrait == QrCodeData.Mode.OrganizationId)
            {
                RunOnUiThread(() =>
                {
                    UniversalConnector.LogInUsingSso(this, qrCodeData.ServerWebAddress, qrCodeData.IdentityServerWebAddress, null, true);
                });
                return;
            }

            // A scanned code opens ConnectActivity with the code data serialized into the intent,
            // and a manual request opens the address editor.
            var connectionSetterUpStarter = new Intent(this, isQrProvided ? typeof(ConnectActivity) : typeof(ServerWebAddressEditActivity));

            if (isQrProvided)
            {
                QrCodeDataSerializer.Serialize(qrCodeData, connectionSetterUpStarter);
            }

            RunOnUiThread(() =>
            {
                StartActivityForwardResult(connectionSetterUpStarter);
            });
        }

        protected override Size SelectResolution(int widthTexture, int heightTexture, Size[] resolutions)
        {
            // The camera size ratio is height over width, while the texture ratio is width over
            // height. For a 1080x1920 texture the optimum is 0.5625, and a 1920x1080 camera size
            // gives exactly 0.5625.
            Func<Size, double> ratio = (s) => (double)s.Height / s.Width;
            double optimalRatio = (double)widthTexture / heightTexture;
            Func<Size, bool> closeToOptimal = (s) => Math.Abs(ratio(s) - optimalRatio) < 0.1;

            Size displaySize = getDisplaySize();

            // The bounds are at least 1920x1080, or larger if the display is. A 1080x2340 display
            // gives maxWidth 2340 and maxHeight 1080. Sizes under 500 on either side are excluded.
            int maxWidth = Math.Max(displaySize.Width, 1920);
            int maxHeight = Math.Max(displaySize.Height, 1080);
            int minWidth = 500;
            int minHeight = 500;

            Func<Size, bool> isAllowed = (s) => s.Width <= maxWidth && s.Height <= maxHeight && s.Width >= minWidth && s.Height >= minHeight;

            var closeToOptimalAllowed = resolutions.Where(s => isAllowed(s) && closeToOptimal(s));
            if (closeToOptimalAllowed.Any())
            {
                //choose the one with most pixels that fits our ratio
                return closeToOptimalAllowed.OrderByDescending(size => (long)size.Width * size.Height).First();
            }

            //no good resolution with chosen ratio -> just choose any big resolution
            var anyAllowed = resolutions.Where(s => isAllowed(s))
                .OrderByDescending(size => (long)size.Width * size.Height)
                .First();
            // The fallback ignores the ratio but still needs at least one size within the bounds,
            // because First requires a match.
            return anyAllowed;
        }

        /// <summary>
        /// Posted to the UI thread because it is called from decode tasks.
        /// </summary>
        private void DisplayOnScreenPopUpMessage(string message)
        {
            RunOnUiThread(() =>
            {
                OnScreenPopUp.Instance.Show(message, cameraPreviewParent);
            });
        }

        internal override void aquireAndProcessFrame(ImageReader imageReader)
        {
            // After a shutdown the latest image is still taken and closed so the reader is
            // drained. The IllegalStateException catch and the MaxImages check cover a reader that
            // is no longer usable.
            if (IsExecutorShutdownRequested)
            {
                try
                {
                    if (imageReader.MaxImages > 0)
                    {
                        imageReader.AcquireLatestImage()?.Close();
                    }
                } catch (Java.Lang.IllegalStateException) {}

                return;
            }

            // The second callback only drains the reader's latest image and does no decoding.
            executor.ExecuteCritical(
                imageReader,
                (ir) =>
                {
                    if (IsExecutorShutdownRequested)
                    {
                        return;
                    }

                    Image current = null;
                    // The crop is a centered square on the shorter side. For a 1920x1080 frame it
                    // is left (1920-1080)/2 = 420, top 0, size 1080x1080. For a 1080x1920 frame it
                    // is left 0, top 420.
                    Camera2LuminanceSource frameSource = new Camera2LuminanceSource(0, 0);
                    try
                    {
                        current = imageReader.MaxImages > 0 ? ir.AcquireLatestImage() : null;
                        if (current == null)
                        {
                            return;
                        }

                        int imageWidth = current.Width;
                        int imageHeight = current.Height;
                        if (imageWidth > imageHeight)
                        {
                            var (l, t, w, h) = ((imageWidth - imageHeight) / 2, 0, imageHeight, imageHeight);
                            frameSource = frameSource.crop(l, t, w, h) as Camera2LuminanceSource;
                        }
                        else
                        {
                            var (l, t, w, h) = (0, (imageHeight - imageWidth) / 2, imageWidth, imageWidth);
                            frameSource = frameSource.crop(l, t, w, h) as Camera2LuminanceSource;
                        }

                        // The full image dimensions are passed here, while the crop window was set
                        // beforehand.
                        frameSource.setLuminanceData(current, current.Width, current.Height);

                        // The image is closed as soon as setLuminanceData returns, before the
                        // decode task is queued.
                        current?.Close();
                    }
                    catch (Java.Lang.IllegalStateException)
                    {
                        current?.Close();
                        return;
                    }

                    var bitmap = new ZXing.BinaryBitmap(new ZXing.Common.GlobalHistogramBinarizer(frameSource));

                    // Decoding runs as a separate task and checks the shutdown flag again, since a
                    // connection may have stopped the executor in the meantime.
                    executor.Execute(() =>
                    {
                        if (IsExecutorShutdownRequested)
                        {
                            return;
                        }

                        ZXing.QrCode.QRCodeReader reader = new ZXing.QrCode.QRCodeReader();
                        ZXing.Result result = null;
                        try
                        {
                            // A thrown exception and a null result both mean no code was found in
                            // this frame, and later frames keep being scanned.
                            result = reader.decode(bitmap);
                        }
                        catch
                        {
                            // failed to scan, no reaction required
                            return;
                        }

                        if (result == null)
                        {
                            return;
                        }

                        string rawValue = result.Text;
                        if (string.IsNullOrEmpty(rawValue))
                        {
                            return;
                        }
                        var qrCode = rawValue.ToQrCodeData();
                        // Text that ToQrCodeData cannot use shows an error pop-up, but the
                        // executor keeps running, so scanning continues.
                        if (qrCode == null)
                        {
                            DisplayOnScreenPopUpMessage(StringResources.qr_scan_error);
                            return;
                        }

                        SetupConnection(qrCode);
                    });
                },
                (ir) =>
                {
                    // Drains the latest image the same way the shutdown branch above does.
                    try
                    {
                        if (imageReader.MaxImages > 0)
                        {
                            imageReader.AcquireLatestImage()?.Close();
                        }
                    } catch (Java.Lang.IllegalStateException) {}
                });
        }

        public void OnClick(Android.Views.View v)
        {
            // Only the manual button registers this activity as its click listener, and the check
            // compares by reference.
            if (v == manualConnectionTrigger)
            {
                SetupConnection();
            }
        }

        private static void LogAnalyticsEvent(string userActionDescription)
        {
            LogAnalyticsUserActionEvent("Scan QR code - User Action", userActionDescription);
        }

        public override void OnBackPressed()
        {
            // The back press is logged before the base handling finishes the activity.
            ProcessNavigatedBackward();
            base.OnBackPressed();
        }

        private void ProcessNavigatedBackward()
        {
            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("QRScanActivity.HomeButtonPressed"));
            LogAnalyticsEvent("Back pressed");
        }

        protected override void ProcessCameraPermissionResult(bool wasPermissionGranted)
        {
            // RunOnUiThread lets this be called from any thread. The QR marker and the denied
            // message are always set to opposite visibilities.
            RunOnUiThread(() =>
            {
                qrAreaMarker.Visibility = wasPermissionGranted ? ViewStates.Visible : ViewStates.Invisible;
                cameraPermissionDeniedDisplay.Visibility = wasPermissionGranted ? ViewStates.Invisible : ViewStates.Visible;
            });
        }
    }
}
