/*
 * Shows an instruction screen ahead of QR scanning, whose single continue action starts the scan
 * activity through StartActivityForwardResult. Continue, the toolbar back arrow and the system
 * back button each log a timestamped UI event and an analytics navigation event: true for
 * continue, false for either way back. Both back paths share ProcessNavigatedBackward, so they log
 * the same event key.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Mobile4.Droid.Localization;
using System;

using DebugInfoBackend;
using Android.Content.PM;

namespace Mobile4.Droid.Scan
{
    [Activity(Label = "QrCodeGuideDisplay", ScreenOrientation=ScreenOrientation.Portrait)]
    public class QrCodeGuideDisplay : BaseActivity
    {
        protected override string SingleTextActionText
        {
            get
            {
                return StringResources.continue_button;
            }
        }

        /// <summary>
        /// The timestamp is taken before base.OnCreate, so it marks the start of creation. Init
        /// runs after SetContentView because it looks up views in the inflated layout.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            DateTime onCreateStart = DateTime.Now;
            UILogger.Instance.LogUIEvent(onCreateStart, UILogger.Instance.GetMappingTable().getByUIEvent("QrCodeGuideDisplay.OnCreate"));
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.QrCodeGuideLayout);
            Init();
        }

        /// <summary>
        /// Fills the toolbar title and the message text from the localized string resources.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            SetupToolbar();
            FindViewById<TextView>(Resource.Id.messageTextView).Text = StringResources.instruction_text;
        }

        private void SetupToolbar()
        {
            SetupToolbar(StringResources.instruction_title, Resource.Drawable.ic_arrow_back, true);
        }

        /// <summary>
        /// The base class gets the item first. Only if the base declines is the event logged and
        /// Home handled, which logs the back navigation and closes this screen; other items return
        /// false.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item )
        {
            if (base.OnOptionsItemSelected(item))
            {
                return true;
            }
            
            DateTime onOptionsItemSelectedStart = DateTime.Now;
            UILogger.Instance.LogUIEvent(onOptionsItemSelectedStart, UILogger.Instance.GetMappingTable().getByUIEvent("QrCodeGuideDisplay.OnOptionsItemSelected"));
            int id = item.ItemId;
            if (id == Android.Resource.Id.Home)
            {
                ProcessNavigatedBackward();
                Finish();
                return true;
            }
            return false;
        }

        private static void LogAnalyticsUserNavigationActionEvent(bool continuedOrWentBack)
        {
            LogAnalyticsUserNavigationActionEvent("Login Instruction - User Action", continuedOrWentBack);
        }
            
        /// <summary>
        /// Logs the continue choice for both the UI logger and analytics before starting the
        /// scanner.
        /// </summary>
        protected override void ProcessSingleTextActionInvoked()
        {
            DateTime continuePressedStart = DateTime.Now;
            UILogger.Instance.LogUIEvent(continuePressedStart, UILogger.Instance.GetMappingTable().getByUIEvent("QrCodeGuideDisplay.ContinuePressed"));
            LogAnalyticsUserNavigationActionEvent(true);
            Intent intent = new Intent(this, typeof(QRScanActivity));
            StartActivityForwardResult(intent);
        }

        public override void SynchronizeUI()
        {
            // Nothing to synchronize.
        }

        /// <summary>
        /// Logs the back navigation before base.OnBackPressed takes its default action.
        /// </summary>
        public override void OnBackPressed()
        {
            ProcessNavigatedBackward();
            base.OnBackPressed();
        }

        private void ProcessNavigatedBackward()
        {
            DateTime homeButtonPressedStart = DateTime.Now;
            UILogger.Instance.LogUIEvent(homeButtonPressedStart, UILogger.Instance.GetMappingTable().getByUIEvent("QrCodeGuideDisplay.HomeButtonPressed"));
            LogAnalyticsUserNavigationActionEvent(false);
        }
    }
}
