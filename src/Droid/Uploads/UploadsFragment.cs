/*
 * Drawer page for uploads. Its root view is refilled with one TextView listing each ShareHelper
 * file as its name, two spaces, its progress and a percent sign, one file per line, e.g. "scan.pdf
 * 40 %". Progress and removal events rebuild the view on the UI thread.
 */
using System.Linq;
using Android.OS;
using Android.Views;
using Android.Widget;
using Mobile4.Droid.Dashboard;
using Mobile4.Droid.Share;
using Mobile4.Droid.Uploads;
namespace Mobile4.Droid.Uploads
{
    public class UploadsFragment : BaseFragment
    {
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.Fragment_Uploads, container, false);
        }

        internal override DrawerFunction Function => DrawerFunction.Uploads;

        public override void OnResume()
        {
            base.OnResume();
            SynchronizeUI();
        }

        /// <summary>
        /// Shows each file still being uploaded with its progress, and follows the progress and the
        /// files' leaving the list when their upload ends.
        /// </summary>
        public override void SynchronizeUI()
        {
            var container = View as ViewGroup;
            if (container == null)
            {
                return;
            }
            container.RemoveAllViews();
            var files = ShareHelper.Instance.Files;
            container.AddView(new TextView(Activity) { Text = string.Join("\n", files.Select(f => f.Name + "  " + f.Progress + " %")) });
            // Removing each handler before adding it keeps one subscription per handler, since
            // this method runs again on every event and every resume.
            ShareHelper.Instance.FileRemoved -= OnFileRemoved;
            ShareHelper.Instance.FileRemoved += OnFileRemoved;
            foreach (var file in files)
            {
                file.OnProgress -= OnFileProgress;
                file.OnProgress += OnFileProgress;
            }
        }

        private void OnFileProgress(object sender, int progress)
        {
            // Activity is null once the fragment is detached, and the update is then dropped.
            Activity?.RunOnUiThread(SynchronizeUI);
        }

        private void OnFileRemoved(object sender, System.EventArgs e)
        {
            Activity?.RunOnUiThread(SynchronizeUI);
        }
    }
}
