using Android.OS;
using Android.Views;
using Mobile4.Droid.Dashboard;
using Mobile4.Droid.Uploads;
namespace Mobile4.Droid.Uploads
{
    public class UploadsFragment : BaseFragment
    {
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // attachToRoot is false because the fragment manager adds the view to the container.
            return inflater.Inflate(Resource.Layout.Fragment_Uploads, container, false);
        }

        /// <summary>
        /// Marks this screen as the Uploads entry of the drawer.
        /// </summary>
        internal override DrawerFunction Function => DrawerFunction.Uploads;

        public override void SynchronizeUI()
        {
        }
    }
}
