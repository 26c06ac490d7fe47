/*
 * Receives files or text shared from other apps as single or multiple sends of image or
 * application types. It checks that the current account can take uploads, then forwards upload
 * descriptions to the dashboard. OnCreate finds the stored account matching the current one. It
 * shows an error icon and message and stops if there is no such account, the license is disabled,
 * or no visible basket file cabinet exists. Otherwise ShareHelper turns each shared stream or text
 * into an upload info string under one shared upload id. The list is sent to DashboardActivity in
 * the "Upload" extra and this activity finishes. ShareHelper is disposed when creating the upload
 * fails or when the user leaves through the toolbar.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AndroidX.AppCompat.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;

using Mobile4.Droid.Dashboard;
using Mobile4.Droid.DialogFields;
using Mobile4.Droid.Localization;
using Mobile4.PlatformWrappers;

namespace Mobile4.Droid.Share
{
    [Android.App.IntentFilter(new string[] { Android.Content.Intent.ActionSend, Android.Content.Intent.ActionSendMultiple}, Categories = new string[] { Android.Content.Intent.CategoryDefault }, DataMimeType = "image/*")]
    [Android.App.IntentFilter(new string[] { Android.Content.Intent.ActionSend, Android.Content.Intent.ActionSendMultiple }, Categories = new string[] { Android.Content.Intent.CategoryDefault }, DataMimeType = "application/*")]
    [Android.App.Activity(Label = "DocuWare")]
    public class ShareActivity : AppCompatActivity
    {
        private ImageView image;
        private TextView message;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            DebugInfoBackend.UILogger.Instance.LogUIEvent(DateTime.Now, DebugInfoBackend.UILogger.Instance.GetMappingTable().getByUIEvent("ShareActivity.OnCreate"));

            SetContentView(Resource.Layout.share);

            Google.Android.Material.AppBar.AppBarLayout appBarLayout = FindViewById<Google.Android.Material.AppBar.AppBarLayout>(Resource.Id.appBarLayout);
            AndroidX.AppCompat.Widget.Toolbar toolbar = appBarLayout.FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            toolbar.SetNavigationIcon(Resource.Drawable.icon_back);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetHomeButtonEnabled(true);
            Title = StringResources.upload_to_docuware;

            image = FindViewById<ImageView>(Resource.Id.image);
            message = FindViewById<TextView>(Resource.Id.message);

            // With no extras, or neither EXTRA_STREAM nor EXTRA_TEXT, only the toolbar is set up
            // and no error is shown.
            if (Intent.Extras != null)
            {
                if (Intent.Extras.ContainsKey(Intent.ExtraStream) || Intent.Extras.ContainsKey(Intent.ExtraText))
                {
                    RealmAccount storageLocationAccount = null;
                    // Reads the local Realm store. No stored accounts, no current account and no
                    // matching account all lead to the same "no accounts" error.
                    List<RealmAccount> accounts = RealmHelper.Instance.Realm.All<RealmAccount>().ToList();
                    if (accounts.Count > 0)
                    {
                        AccountsList.Account account = Connect.ConnectorHelper.LoadCurrentAccount(this);
                        if (account != null)
                        {
                            storageLocationAccount = accounts.FirstOrDefault(r => r.IsEqualToAccount(account));
                        }
                    }
                    if (storageLocationAccount == null)
                    {
                        ShowError(Resource.Drawable.empty_upload_file_cabinets, StringResources.upload_no_accounts);
                        return;
                    }

                    if (storageLocationAccount.Organization.BookedLicense == LicenseLevels.Disabled)
                    {
                        ShowError(Resource.Drawable.empty_documents, StringResources.upload_no_license);
                        return;
                    }

                    // An upload needs at least one visible basket file cabinet to go to.
                    if (storageLocationAccount.Organization.FileCabinets.Where(f => f.IsBasket && f.IsVisible).Count() == 0)
                    {
                        ShowError(Resource.Drawable.empty_trays, StringResources.upload_no_trays);
                        return;
                    }

                    try
                    {
                        List<string> uris = new List<string>();
                        // One id is shared by every item of this share, so they belong to a single
                        // upload.
                        string uploadId = Guid.NewGuid().ToString();
                        // Any action other than ActionSend is handled as a multiple send.
                        if (Intent.Action == Intent.ActionSend)
                        {
                            if (Intent.Extras.ContainsKey(Intent.ExtraStream))
                            {
                                // The stream extra is a parcelable, so its string form is what
                                // gets passed to ShareHelper.
                                uris.Insert(0, ShareHelper.Instance.CreateFileUploadInfo(this, Intent.Extras.GetParcelable(Intent.ExtraStream).ToString(), uploadId));
                            }
                            else
                            {
                                uris.Insert(0, ShareHelper.Instance.CreateFileUploadInfo(this, Intent.Extras.GetString(Intent.ExtraText), uploadId));
                            }
                        }
                        else
                        {
                            if (Intent.Extras.ContainsKey(Intent.ExtraStream))
                            {
                                List<IParcelable> parcelables = Intent.Extras.GetParcelableArrayList(Intent.ExtraStream).ToList<IParcelable>();
                                foreach (IParcelable parcelable in parcelables)
                                {
                                    // Inserting at index 0 reverses the order: shared items A, B,
                                    // C end up in the list as C, B, A.
                                    uris.Insert(0, ShareHelper.Instance.CreateFileUploadInfo(this, parcelable.ToString(), uploadId));
                                }
                            }
                            else
                            {
                                foreach (string extraText in Intent.Extras.GetStringArrayList(Intent.ExtraText))
                                {
                                    uris.Insert(0, ShareHelper.Instance.CreateFileUploadInfo(this, extraText, uploadId));
                                }
                            }
                        }

                        Intent intent = new Intent(this, typeof(DashboardActivity));
                        intent.PutStringArrayListExtra("Upload", uris);
                        // The paper-scan flag and its document ids are forwarded only when the
                        // sender set that flag.
                        if (Intent.GetBooleanExtra("com.docuware.android.paperscan", false))
                        {
                            intent.PutExtra("com.docuware.android.paperscan", true);
                            intent.PutIntegerArrayListExtra("documentIds", Intent.GetIntegerArrayListExtra("documentIds"));
                        }
                        StartActivity(intent);
                        // Finishing means going back from the dashboard does not return to this
                        // screen.
                        Finish();
                    }
                    catch (Exception ex)
                    {
                        // Disposes ShareHelper before showing the exception message in place of
                        // the upload.
                        ShareHelper.Instance.Dispose();
                        ShowError(Resource.Drawable.error_upload, ex.Message);
                    }
                }
            }
        }

        // Every menu item, including the home/up button, disposes ShareHelper and closes the
        // screen; returning true marks it handled.
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            base.OnOptionsItemSelected(item);

            ShareHelper.Instance.Dispose();
            Finish();
            return true;
        }

        // Every abort path uses this to show an icon and message in the activity's own layout
        // instead of leaving.
        private void ShowError(int icon, string text)
        {
            image.Visibility = ViewStates.Visible;
            message.Visibility = ViewStates.Visible;
            image.SetImageResource(icon);
            message.Text = text;
        }
    }
}
