using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System;
using Mobile4.Droid;

namespace Mobile4.Droid.Licenses
{
	[Activity(Label = "LicensesActivity")]
	public class LicensesActivity : BaseActivity
	{
		// placeholder for the copyright, which is defined in the valuse
		private static readonly String Copyright_Placeholder = "[COPYRIGHT]";

        #region overrides
        /// <summary>
        /// SetContentView must run before Init and every FindViewById call, because otherwise the
        /// lookups return null and setting Text throws.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // The event key is looked up by its string name in the logger's mapping table, so the
            // key must match an entry there.
            DebugInfoBackend.UILogger.Instance.LogUIEvent(
                    DateTime.Now,
                     DebugInfoBackend.UILogger.Instance.GetMappingTable().getByUIEvent("LicensesActivity.OnCreate"));


            SetContentView(Resource.Layout.licenses_screen);

            Init();

            TextView opensource_license_4 = FindViewById<TextView>(Resource.Id.textview_opensource_license_4);
            // The MIT template is read again for each view and only its placeholder is swapped. No
            // view is null-checked, so the layout must contain every id used here.
            opensource_license_4.Text = Resources.GetString(Resource.String.mit_license_text).Replace(Copyright_Placeholder, "2015 Alex Q. Sample");

            TextView opensource_license_2 = FindViewById<TextView>(Resource.Id.textview_opensource_license_2);
            opensource_license_2.Text = Resources.GetString(Resource.String.mit_license_text).Replace(Copyright_Placeholder, "2013 Jamie Example");

            TextView opensource_license_10 = FindViewById<TextView>(Resource.Id.textview_opensource_license_10);
            opensource_license_10.Text = Resources.GetString(Resource.String.mit_license_text).Replace(Copyright_Placeholder, "Robin Placeholder and contributors");

            TextView opensource_license_1 = FindViewById<TextView>(Resource.Id.textview_opensource_license_1);
            opensource_license_1.Text = Resources.GetString(Resource.String.mit_license_text).Replace(Copyright_Placeholder, "2007 Morgan Sample-Doe");

            // The Apache template is read once and reused, and Replace returns a new string, so
            // the template stays reusable for each entry.
            String apache2_license_text = Resources.GetString(Resource.String.apache2_license_text);

            TextView license_1 = FindViewById<TextView>(Resource.Id.textview_license_1);
            license_1.Text = apache2_license_text.Replace(Copyright_Placeholder, "priletor IT GmbH");

            TextView opensource_license_8 = FindViewById<TextView>(Resource.Id.textview_opensource_license_8);
            opensource_license_8.Text = Resources.GetString(Resource.String.mit_license_text).Replace(Copyright_Placeholder, ".NET Foundation Contributors");

            TextView opensource_license_3 = FindViewById<TextView>(Resource.Id.textview_opensource_license_3);
            opensource_license_3.Text = apache2_license_text.Replace(Copyright_Placeholder, "2015-2016 Casey Example");

            TextView opensource_license_9 = FindViewById<TextView>(Resource.Id.textview_opensource_license_9);
            opensource_license_9.Text = apache2_license_text.Replace(Copyright_Placeholder, "Square .NET Development Addict");

            TextView opensource_license_12 = FindViewById<TextView>(Resource.Id.textview_opensource_license_12);
            opensource_license_12.Text = apache2_license_text.Replace(Copyright_Placeholder, "Square .NET Development Addict");

            TextView opensource_license_13 = FindViewById<TextView>(Resource.Id.textview_opensource_license_13);
            opensource_license_13.Text = apache2_license_text.Replace(Copyright_Placeholder, "2012 The Apache Software Foundation");

            // These two views get the same Apache notice, filled in a loop.
            int[] xamarin_license_ids = { Resource.Id.license5, Resource.Id.license8 };
            foreach (int id in xamarin_license_ids)
            {
                TextView xamarin_item = FindViewById<TextView>(id);
                xamarin_item.Text = apache2_license_text.Replace(Copyright_Placeholder, "2017-2018 Taylor Sample & Jordan Example");
            }
        }

        /// <summary>
        /// Adds the progress indicator and sets up the toolbar with the back-arrow icon, after the
        /// base setup.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            AddProgressIndicator(null, false);
            SetupToolbar(null, Resource.Drawable.ic_arrow_back_24dp, true);
        }

        /// <summary>
        /// The base handler runs first and its result is ignored, so this method's return value
        /// depends only on the item id check.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            base.OnOptionsItemSelected(item);

            // Logged for every selected item, before the item is checked.
            DebugInfoBackend.UILogger.Instance.LogUIEvent(
                    DateTime.Now,
                     DebugInfoBackend.UILogger.Instance.GetMappingTable().getByUIEvent("LicensesActivity.OnOptionsItemSelected"));

            int id = item.ItemId;

            // home button pressing
            if (id == 16908332)
            {
                DebugInfoBackend.UILogger.Instance.LogUIEvent(
                    DateTime.Now,
                    DebugInfoBackend.UILogger.Instance.GetMappingTable().getByUIEvent("LicensesActivity.HomeButtonPressed"));

                // Closes this activity, returning to whatever screen started it.
                Finish();
                return true;
            }

            // Any other item is reported as not handled.
            return false;
        }

        public override void SynchronizeUI()
        {
        }
        #endregion overrides
    }
}
