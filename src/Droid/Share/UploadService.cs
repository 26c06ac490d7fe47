/*
 * Uploads shared files to a file cabinet from an Android service that runs in the foreground, with
 * one progress notification per file grouped under a summary notification. OnStartCommand finds
 * the current account's cabinet and records a SessionWrapper under the first file's session id. It
 * then builds the notifications through RegisterForegroundService and starts UploadAsync for each
 * file, handling every result in a continuation. A finished file is dropped from ShareHelper and
 * its notification is cancelled. A bound client watching the same cabinet gets an "Upload"
 * broadcast; otherwise the stored upload record is deleted and the session's last file posts a
 * completed or failed notification. UploadServiceConnection fills in the UploadBinder that OnBind
 * creates, UploadServiceReceiver passes the broadcasts to an IUploadProgress listener, and the
 * service stops itself once ShareHelper holds no files.
 */
using AndroidX.Core.Content;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Util;
using System.IO;
using AndroidX.Core.App;
using DocuWare.Platform.ServerClient;
using Mobile4.Droid.Localization;
using Mobile4.PlatformWrappers;
using Android.Widget;
using Android.Text.Style;
using Android.Text;
using Newtonsoft.Json;
using OperationCanceledException = System.OperationCanceledException;

namespace Mobile4.Droid.Share
{
    [Service]
    public class UploadService : Service
    {
        /// <summary>
        /// Next notification id to hand out, starting at 1000 so it stays apart from Summary_Id
        /// (1). It grows by one after each per-file notification and after each completion
        /// notification, so later notifications never replace earlier ones.
        /// </summary>
        int notificationId = 1000;

        private NotificationManager notificationManager;

        /// <summary>
        /// Makes sure the two notification channels are created only once for each service
        /// instance.
        /// </summary>
        bool channelsCreated = false;

        /// <summary>
        /// Registered in OnCreate for the "Upload_Notification" action and unregistered in
        /// OnDestroy.
        /// </summary>
        private NotificationReceiver receiver;

        /// <summary>
        /// Keyed by upload session id. An entry is added when a start command arrives and removed
        /// when the session's last file finishes or is dropped. Dictionary.Add requires that the
        /// session id is not already present.
        /// </summary>
        private Dictionary<string, SessionWrapper> sessionFileCabinetMap;

        /// <summary>
        /// One builder per file, added in RegisterForegroundService and removed when that file's
        /// upload ends or is dropped.
        /// </summary>
        private Dictionary<string, NotificationCompat.Builder> notificationMap;

        /// <summary>
        /// The summary channel (low importance) carries the progress notifications and the group
        /// summary. The completed channel (high importance) carries the end-of-session result.
        /// </summary>
        private static readonly string Channel_Summary_Id = "DocuWare.Upload.Channel.Summary";
        private static readonly string Channel_Completed_Id = "DocuWare.Upload.Channel.Completed";
        private static readonly string Channel_Name = "DocuWare.Upload.Channel";
        private static readonly string Group_Id = "DocuWare.Upload.Group";

        /// <summary>
        /// Id of the group summary notification that StartForeground posts; it is cancelled once no
        /// files remain.
        /// </summary>
        private static readonly int Summary_Id = 1;

        /// <summary>
        /// Static flag, true from OnCreate until OnDestroy, so other code can check the service's
        /// state without binding to it.
        /// </summary>
        public static bool IsRunning;

        public override void OnCreate()
        {
            base.OnCreate();

            sessionFileCabinetMap = new Dictionary<string, SessionWrapper>();
            notificationMap = new Dictionary<string, NotificationCompat.Builder>();
            notificationManager = (NotificationManager)GetSystemService(NotificationService);

            receiver = new NotificationReceiver();
            RegisterReceiver(receiver, new IntentFilter("Upload_Notification"));

            IsRunning = true;

            // ShareHelper receives this service as its context before any start command is
            // handled.
            ShareHelper.Instance.SetServiceAsContext(this);
        }

        /// <summary>
        /// Handles one batch of files. The intent must carry the cabinet id extra and a non-empty
        /// "Upload" string list, because files[0] is read directly. A stored account must also
        /// match the current account, since account.Organization is dereferenced with no check.
        /// Calls that arrive while earlier uploads are still running add their notifications and
        /// session to the same maps.
        /// </summary>
        [return: GeneratedEnum]
        public override StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId)
        {
            base.OnStartCommand(intent, flags, startId);

            var accounts = Mobile4.PlatformWrappers.RealmHelper.Instance.Realm.All<RealmAccount>().ToList();

            var account = accounts.FirstOrDefault(r => r.IsEqualToAccount(Mobile4.Connect.Connector.Instance.CurrentAccount));

            // FirstOrDefault gives null when no cabinet has the id from the intent, and
            // fileCabinet.Id is read a few lines later.
            FileCabinetWrapper fileCabinet = account.Organization.FileCabinets.FirstOrDefault(f => f.Id == intent.GetStringExtra(Util.Constants.FileCabinet_Id_Key));

            IList<string> files = intent.GetStringArrayListExtra("Upload");

            // The first file's session id stands for the whole batch. The exception list's
            // capacity is set to the file count, and the completion handler compares against it
            // later.
            sessionFileCabinetMap.Add(ShareHelper.Instance.File(files[0]).SessionId, new SessionWrapper(fileCabinet, files.Count));

            // Notifications must be registered before the uploads start: this is where each file's
            // NotificationId is set and its OnProgress handler attached, and both are used by the
            // continuation below.
            RegisterForegroundService(files, fileCabinet.Id);

            foreach (var f in files)
            {
                var fileUploadInfo = ShareHelper.Instance.File(f);
                var fileUploadId = fileUploadInfo.Id;
                var filePath = fileUploadInfo.Name;
                var id = fileUploadInfo.NotificationId;

                var fileUploadSessionId = fileUploadInfo.SessionId;
                // The cabinet id for this file's session, compared later with the bound client's
                // cabinet id.
                var fileCabinetId = sessionFileCabinetMap[fileUploadSessionId].FileCabinet.Id;

                // Three outcomes: upload when the file is not already uploading and the user is
                // logged in; drop the file when logged out (else-if below); do nothing for a file
                // that is already uploading.
                if (fileUploadInfo != null
                    && !fileUploadInfo.IsUploading
                    && Mobile4.Connect.Connector.Instance.IsLoggedIn)
                {
                    // GetAwaiter plus OnCompleted lets OnStartCommand return at once while the
                    // continuation runs after each upload ends. The paperscan flag and document
                    // ids are read now and captured for that continuation.
                    var awaiter = fileCabinet.UploadAsync(fileUploadInfo, fileUploadInfo.CancellationToken).GetAwaiter();
                    var isPaperScanSourced = intent.GetBooleanExtra("com.docuware.android.paperscan", false);
                    var documentIds = intent.GetIntegerArrayListExtra("documentIds");
                    
                    awaiter.OnCompleted(() =>
                    {
                        var success = false;

                        try
                        {
                            // GetResult rethrows the task's exception, so success becomes true
                            // only when the upload finished without throwing.
                            awaiter.GetResult();
                            success = true;
                        }
                        catch (Exception e)
                        {
                            SessionWrapper sessionWrapper = sessionFileCabinetMap[fileUploadSessionId];

                            // A 401 response is stored as AccountDataHasChangedException, which
                            // later marks the session as account-changed. Every other exception,
                            // cancellations included, is stored as it is.
                            if (e is DocuWare.Services.Http.Client.HttpClientRequestException &&
                                ((DocuWare.Services.Http.Client.HttpClientRequestException)e).StatusCode == System.Net.HttpStatusCode.Unauthorized)
                            {
                                sessionWrapper.Exceptions.Add(new AccountDataHasChangedException(e.StackTrace));
                            }
                            else
                            {
                                sessionWrapper.Exceptions.Add(e);
                            }
                        }
                        finally
                        {
                            var uniqueFiles = new List<string>();
                            // Analytics are gathered before this file is removed, so the count and
                            // the largest size include the current file and any others still
                            // queued.
                            var biggestFileSize = (long)0;
                            foreach (var file in ShareHelper.Instance.Files)
                            {
                                biggestFileSize = Math.Max(file.Length, biggestFileSize);
                            }

                            Dictionary<string, string> attributes = new Dictionary<string, string>
                            {
                                { "Number of files", ShareHelper.Instance.Files.Count().ToString() },
                                { "Biggest file size", FileSizeExtension.SizeClass(biggestFileSize) }
                            };

                            AppCenterAnalytics.TrackEventReleaseOnly("Upload", attributes);

                            // The file is removed first, so every Files.Count check below sees
                            // only the files still pending.
                            ShareHelper.Instance.Remove(fileUploadId);
                            notificationMap.Remove(fileUploadId);

                            notificationManager.Cancel(fileUploadInfo.NotificationId);

                            if (ShareHelper.Instance.Files.Count == 0)
                            {
                                notificationManager.Cancel(Summary_Id);
                            }

                            // True while another file from the same session is still pending,
                            // which means this completion is not the session's last.
                            var otherFiles = ShareHelper.Instance.Files.Count != 0 &&
                                             ShareHelper.Instance.Files.FirstOrDefault(f => f.SessionId == fileUploadSessionId) != null;

                            // The paperscan completion broadcast is sent only on success and
                            // carries the document ids from the starting intent.
                            if (isPaperScanSourced && success)
                            {
                                Log.Debug("UploadService", "broadcast completion of upload to paperscan");
                                var paperScanIntent = new Intent();
                                paperScanIntent.SetAction("com.docuware.android.paperscan.uploadfinished");
                                paperScanIntent.PutIntegerArrayListExtra("documentIds", documentIds);
                                SendBroadcast(paperScanIntent);
                            }

                            // When a client is bound with the same cabinet id, it alone is told
                            // the outcome (Completed or Error). Deleting the record and posting
                            // the completion notification are then skipped.
                            if (Binder != null && Binder.FileCabinetId == fileCabinetId)
                            {
                                Intent uploadNotificationIntent = new Intent();
                                uploadNotificationIntent.SetAction("Upload");
                                uploadNotificationIntent.PutExtra(Util.Constants.Document_Id_Key, fileUploadId);
                                uploadNotificationIntent.PutExtra(Util.Constants.Upload_Status_Key, success ? (int)UploadStatusEnum.Completed : (int)UploadStatusEnum.Error);
                                SendBroadcast(uploadNotificationIntent);
                            }
                            else
                            {
                                bool noAccount = false;
                                // A Realm object whose IsValid is false can no longer be read. In
                                // that case no record is deleted, and the notification is treated
                                // as having no account.
                                if (fileCabinet.IsValid)
                                {
                                    // Realm objects are tied to their thread, so the cabinet is
                                    // passed to the callback as a ThreadSafeReference and resolved
                                    // there. The matching upload record, found by UploadTaskID, is
                                    // unlinked and deleted in one write transaction.
                                    var fileCabinetReference = Realms.ThreadSafeReference.Create(fileCabinet);

                                    DB.Instance.PerformAsync(realm =>
                                    {
                                        var fileCabinet = realm.ResolveReference(fileCabinetReference);
                                        var uploadDocument = fileCabinet.Uploads.FirstOrDefault(u => u.UploadTaskID == fileUploadId);

                                        if (uploadDocument != null)
                                        {
                                            using (var transaction = realm.BeginWrite())
                                            {
                                                fileCabinet.Uploads.Remove(uploadDocument);
                                                uploadDocument.Remove();
                                                transaction.Commit();
                                            }
                                        }
                                    }).GetAwaiter().OnCompleted(() => { });
                                }
                                else
                                {
                                    noAccount = true;
                                }

                                // Only the session's last file builds the result notification, and
                                // the session entry is dropped here.
                                if (otherFiles == false)
                                {
                                    SessionWrapper sessionWrapper = sessionFileCabinetMap[fileUploadSessionId];
                                    sessionFileCabinetMap.Remove(fileUploadSessionId);

                                    Intent repeatIntent = new Intent(ApplicationContext, typeof(Dashboard.DashboardActivity));

                                    // If the first recorded exception is the 401 marker, the
                                    // intent is flagged "Upload_Error_401" and the cabinet name
                                    // and id extras are left out.
                                    if (sessionWrapper.Exceptions.Count > 0 &&
                                        sessionWrapper.Exceptions.First() is AccountDataHasChangedException)
                                    {
                                        noAccount = true;
                                        repeatIntent.PutExtra("Upload_Error_401", true);
                                    }

                                    repeatIntent.PutExtra(Util.Constants.Upload_Notification_Key, true);

                                    if (!noAccount)
                                    {
                                        repeatIntent.PutExtra(Util.Constants.FileCabinet_Key, sessionWrapper.FileCabinet.Name);
                                        repeatIntent.PutExtra(Util.Constants.FileCabinet_Id_Key, sessionWrapper.FileCabinet.Id);
                                    }

                                    // Needed because the activity is started from a service
                                    // context; ClearTask replaces any existing dashboard task.
                                    repeatIntent.SetFlags(ActivityFlags.NewTask | ActivityFlags.ClearTask);

                                    var createNotification = true;

                                    var numberOfExceptions = sessionWrapper.Exceptions.Count;
                                    if (numberOfExceptions > 0)
                                    {
                                        // The list capacity equals the session's file count, so
                                        // this test holds when every file failed. Example: three
                                        // files, capacity 3. If all three were cancelled, Count 3
                                        // equals Capacity 3 and no non-cancellation exception is
                                        // found, so no notification is posted. If two were
                                        // cancelled and one succeeded, Count 2 differs from 3 and
                                        // a failed notification is shown.
                                        if (sessionWrapper.Exceptions.Capacity == numberOfExceptions)
                                        {
                                            if (sessionWrapper.Exceptions.FirstOrDefault
                                                    (e => e.GetType() != typeof(OperationCanceledException) && e.GetType() != typeof(TaskCanceledException))
                                                == null)
                                            {
                                                createNotification = false;
                                            }
                                        }

                                        var exceptions = new List<string>();

                                        foreach (var e in sessionWrapper.Exceptions)
                                        {
                                            // Each exception is tagged with Upload_Errors_Key in
                                            // its Data. It is serialized with TypeNameHandling.All
                                            // so the receiving activity can rebuild its concrete
                                            // type from the JSON.
                                            e.Data.Add(Util.Constants.Upload_Errors_Key, true);
                                            var serializedExc = JsonConvert.SerializeObject(e, e.GetType(), Formatting.Indented, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All });
                                            exceptions.Add(serializedExc);
                                        }

                                        repeatIntent.PutStringArrayListExtra(Util.Constants.Upload_Errors_Key, exceptions);
                                    }

                                    if (createNotification == true)
                                    {
                                        // The notification id is used as the request code, so each
                                        // completion notification gets its own PendingIntent.
                                        var intentPending = PendingIntent.GetActivity(ApplicationContext, notificationId,
                                            repeatIntent, PendingIntentFlags.OneShot);

                                        var completedNotificationBuilder = new NotificationCompat.Builder(this, Channel_Completed_Id)
                                            .SetSmallIcon(Resource.Drawable.ic_stat_ic_launcher)
                                            .SetColor(ContextCompat.GetColor(this, Resource.Color.primary))
                                            .SetContentIntent(intentPending)
                                            .SetAutoCancel(true);

                                        Notification completedNotification = null;

                                        // Any recorded exception, including cancellations when not
                                        // every file was cancelled, produces the failed variant.
                                        // Its short text says there is no account when noAccount
                                        // is set.
                                        if (sessionWrapper.Exceptions.Count > 0)
                                        {
                                            completedNotification = completedNotificationBuilder.SetContentTitle(StringResources.upload_failed_title)
                                                .SetContentText(noAccount ? StringResources.upload_no_accounts : StringResources.upload_failed_message)
                                                .SetStyle(new NotificationCompat.BigTextStyle().BigText(StringResources.upload_failed_message))
                                                .SetLargeIcon(BitmapFactory.DecodeResource(Resources, Resource.Drawable.ic_failed))
                                                .Build();
                                        }
                                        else
                                        {
                                            completedNotification = completedNotificationBuilder.SetContentTitle(StringResources.upload_completed_title)
                                                .SetContentText(StringResources.upload_completed_message)
                                                .Build();
                                        }

                                        notificationManager.Notify(notificationId, completedNotification);
                                        // Incremented after posting so the next session's result
                                        // gets its own notification.
                                        notificationId++;
                                    }
                                }
                            }

                            // Once no files remain, StopForeground(true) removes the foreground
                            // notification and StopSelf ends the service.
                            if (ShareHelper.Instance.Files.Count == 0)
                            {
                                StopForeground(true);
                                StopSelf();
                            }
                        }
                    });
                }
                else if (fileUploadInfo != null
                    && !Mobile4.Connect.Connector.Instance.IsLoggedIn)
                {
                    // When logged out, the file is dropped without uploading and without a result
                    // notification. Its session entry goes once none of its files remain.
                    ShareHelper.Instance.Remove(fileUploadId);
                    notificationMap.Remove(fileUploadId);
                    notificationManager.Cancel(id);

                    if (ShareHelper.Instance.Files.FirstOrDefault(x => x.SessionId == fileUploadSessionId) == null)
                    {
                        sessionFileCabinetMap.Remove(fileUploadSessionId);
                    }

                    if (ShareHelper.Instance.Files.Count == 0)
                    {
                        notificationManager.Cancel(Summary_Id);
                        StopForeground(true);
                        StopSelf();
                    }
                }
            }

            // NotSticky: if the system kills the service, it does not restart it without a new
            // start intent.
            return StartCommandResult.NotSticky;
        }

        /// <summary>
        /// Set in OnBind and cleared in OnDestroy. Its FileCabinetId decides whether results go to
        /// the bound client as broadcasts or to notifications.
        /// </summary>
        public UploadBinder Binder { get; private set; }

        public override IBinder OnBind(Intent intent)
        {
            // UploadServiceConnection.OnServiceConnected later writes the client's cabinet id into
            // this binder.
            Binder = new UploadBinder();
            return Binder;
        }
	
        public override void OnRebind(Intent intent)
        {
            base.OnRebind(intent);
        }
        
        /// <summary>
        /// Clearing the cabinet id sends later results to notifications. Returning true asks
        /// Android to call OnRebind for new clients, which receive this same binder;
        /// OnServiceConnected then sets the cabinet id again.
        /// </summary>
        public override bool OnUnbind(Intent intent)
        {
            base.OnUnbind(intent);
            if (Binder != null)
            {
                Binder.FileCabinetId = string.Empty;
            }

            return true;
        }

        /// <summary>
        /// Creates the channels once on API 26 and later. Then, for each file, it assigns a
        /// NotificationId and builds a custom RemoteViews layout with a 0–100 progress bar and a
        /// close button, posts it, and attaches a progress handler. Finally it promotes the service
        /// to the foreground with the group summary.
        /// </summary>
        private void RegisterForegroundService(IList<string> files, string fileCabinetId)
        {
            if (!channelsCreated && (int)Build.VERSION.SdkInt >= 26)
            {
                channelsCreated = true;
                var summaryChannel = new NotificationChannel(Channel_Summary_Id, Channel_Name, NotificationImportance.Low);
                summaryChannel.EnableLights(true);
                summaryChannel.LightColor = Color.Red;
                summaryChannel.SetShowBadge(true);
                summaryChannel.LockscreenVisibility = NotificationVisibility.Public;
                notificationManager.CreateNotificationChannel(summaryChannel);

                var completedChannel = new NotificationChannel(Channel_Completed_Id, Channel_Name, NotificationImportance.High);
                completedChannel.EnableLights(true);
                completedChannel.LightColor = Color.Red;
                completedChannel.SetShowBadge(true);
                completedChannel.LockscreenVisibility = NotificationVisibility.Public;
                notificationManager.CreateNotificationChannel(completedChannel);
            }

            foreach (var f in files)
            {
                var fileUploadInfo = ShareHelper.Instance.File(f);
                fileUploadInfo.NotificationId = notificationId;

                var notificationIntent = new Intent(this, typeof(NotificationReceiver));
                // Setting the action to the file entry gives each close-button intent its own
                // identifier, so the broadcast PendingIntents for different files stay distinct.
                notificationIntent.SetAction(f);

                PendingIntent contentPIntent = PendingIntent.GetBroadcast(this, fileUploadInfo.NotificationId, notificationIntent, 0);

                RemoteViews notificationLayout = new RemoteViews(PackageName, Resource.Layout.notification_upload);
                notificationLayout.SetProgressBar(Resource.Id.notificationProgressBar, 100, 0, false);
                notificationLayout.SetTextViewText(Resource.Id.notificationVendor, "DocuWare");
                notificationLayout.SetImageViewResource(Resource.Id.notificationVendorIcon, Resource.Mipmap.ic_launcher_round);
                // With more than one file, the vendor label and icon are hidden on every file's
                // notification.
                if (files.Count > 1)
                {
                    notificationLayout.SetViewVisibility(Resource.Id.notificationVendor, Android.Views.ViewStates.Gone);
                    notificationLayout.SetViewVisibility(Resource.Id.notificationVendorIcon, Android.Views.ViewStates.Gone);
                }

                SpannableString title = new SpannableString(fileUploadInfo.Name);
                // The bold span covers the whole file name, from 0 to its length.
                title.SetSpan(new StyleSpan(TypefaceStyle.Bold), 0, fileUploadInfo.Name.Length, 0);

                notificationLayout.SetTextViewText(Resource.Id.notificationTitle, title);
                notificationLayout.SetImageViewResource(Resource.Id.notificationCloseButton, Resource.Drawable.baseline_close_black_24);

                notificationLayout.SetOnClickPendingIntent(Resource.Id.notificationCloseButton, contentPIntent);

                var notificationBuilder = new NotificationCompat.Builder(this, Channel_Summary_Id)
                    .SetSmallIcon(Resource.Drawable.ic_stat_ic_launcher)
                    .SetColor(ContextCompat.GetColor(this, Resource.Color.primary))
                    .SetOnlyAlertOnce(true)
                    .SetGroup(Group_Id)
                    .SetContent(notificationLayout);

                notificationMap.Add(f, notificationBuilder);

                notificationManager.Notify(fileUploadInfo.NotificationId, notificationBuilder.Build());
                notificationId++;

                // Progress updates stop once cancellation is requested. Otherwise a bound client
                // of the same cabinet gets a Progress broadcast, and the stored layout is updated
                // from fileUploadInfo.Progress and reposted under the same id. SetOnlyAlertOnce
                // keeps these reposts silent. At 100 or more the close button becomes Invisible,
                // which keeps its layout space.
                fileUploadInfo.OnProgress += (object sender, int progress) =>
                {
                    if (fileUploadInfo.CancellationToken.IsCancellationRequested == false)
                    {
                        if (Binder != null && Binder.FileCabinetId == fileCabinetId)
                        {
                            var uploadNotificationIntent = new Intent();
                            uploadNotificationIntent.SetAction("Upload");
                            uploadNotificationIntent.PutExtra(Util.Constants.Document_Id_Key, fileUploadInfo.Id);
                            uploadNotificationIntent.PutExtra(Util.Constants.Upload_Status_Key, (int)UploadStatusEnum.Progress);
                            SendBroadcast(uploadNotificationIntent);
                        }

                        notificationLayout.SetProgressBar(Resource.Id.notificationProgressBar, 100, fileUploadInfo.Progress, false);
                        if (fileUploadInfo.Progress >= 100)
                        {
                            notificationLayout.SetViewVisibility(Resource.Id.notificationCloseButton, Android.Views.ViewStates.Invisible);
                        }
                        notificationManager.Notify(fileUploadInfo.NotificationId, notificationBuilder.Build());
                    }
                };
            }

            // SetGroupSummary with Group_Id gathers the per-file notifications under this one,
            // which StartForeground shows under Summary_Id.
            var summaryNotification = new NotificationCompat.Builder(this, Channel_Summary_Id)
                .SetSmallIcon(Resource.Drawable.ic_stat_ic_launcher)
                .SetColor(ContextCompat.GetColor(this, Resource.Color.primary))
                .SetGroup(Group_Id)
                .SetGroupSummary(true)
                .Build();

            StartForeground(Summary_Id, summaryNotification);
        }

        /// <summary>
        /// A null task id is ignored. Otherwise the task is removed from ShareHelper, and the
        /// service stops when no files remain.
        /// </summary>
        public void StopUpload(string taskId)
        {
            if (taskId != null)
            {
                ShareHelper.Instance.Remove(taskId);
                if (ShareHelper.Instance.Files.Count == 0)
                {
                    StopForeground(true);
                    StopSelf();
                }
            }
        }

        /// <summary>
        /// Binder and IsRunning are cleared first. If files are still pending, the distinct
        /// cabinets of their sessions are collected before ShareHelper is disposed, because Dispose
        /// comes before the loop over the collected cabinets. Each of those cabinets then has all
        /// its upload records removed in one write transaction.
        /// </summary>
        public override void OnDestroy()
        {
            Binder = null;
            IsRunning = false;

            base.OnDestroy();

            UnregisterReceiver(receiver);

            if (ShareHelper.Instance.Files.Count > 0)
            {
                var fileCabinetReferences = new Dictionary<string, FileCabinetWrapper>();
                foreach (var file in ShareHelper.Instance.Files)
                {
                    SessionWrapper sessionWrapper = sessionFileCabinetMap[file.SessionId];
                    if (sessionWrapper != null)
                    {
                        if (!fileCabinetReferences.ContainsKey(sessionWrapper.FileCabinet.Id))
                        {
                            fileCabinetReferences.Add(sessionWrapper.FileCabinet.Id, sessionWrapper.FileCabinet);
                        }
                    }
                }

                ShareHelper.Instance.Dispose();

                if (fileCabinetReferences.Count > 0)
                {
                    foreach (var fileCabinet in fileCabinetReferences.Values)
                    {
                        var fileCabinetReference = Realms.ThreadSafeReference.Create(fileCabinet);

                        DB.Instance.PerformAsync(realm =>
                        {
                            var fileCabinet = realm.ResolveReference(fileCabinetReference);

                            using (var transaction = realm.BeginWrite())
                            {
                                // ToList takes a copy before Clear empties the list, so each
                                // record can still be removed afterwards.
                                var uploads = fileCabinet.Uploads.ToList();
                                fileCabinet.Uploads.Clear();

                                foreach (var u in uploads)
                                {
                                    u.Remove();
                                }

                                transaction.Commit();
                            }
                        }).GetAwaiter().OnCompleted(() => { });
                    }
                }
            }

            // Called whether or not files were pending, so the foreground notification is removed.
            StopForeground(true);
        }
    }

    /// <summary>
    /// Holds the cabinet of one upload session and the exceptions from its failed files. The list's
    /// initial capacity is the session's file count, which the completion handler compares against
    /// to tell whether every file failed.
    /// </summary>
    class SessionWrapper
    {
        public SessionWrapper(FileCabinetWrapper FileCabinet, int capacity)
        {
            this.FileCabinet = FileCabinet;
            this.Exceptions = new List<Exception>(capacity);
        }

        public FileCabinetWrapper FileCabinet { get; private set; }

        public List<Exception> Exceptions { get; set; }
    }

    /// <summary>
    /// The caller sets FileCabinetId before binding; when the connection is made, the id is copied
    /// onto the service's UploadBinder.
    /// </summary>
    public class UploadServiceConnection : Java.Lang.Object, IServiceConnection
    {
        public string FileCabinetId { get; set; }

		public void OnServiceConnected(ComponentName name, IBinder service)
		{
			var service4Document = (UploadBinder)service;

            service4Document.FileCabinetId = FileCabinetId;
		}

		public void OnServiceDisconnected(ComponentName name)
		{

		}
    }

	/// <summary>
	/// Carries the bound client's cabinet id. The service compares it with a file's cabinet id to
	/// decide whether to broadcast results instead of posting notifications.
	/// </summary>
	public class UploadBinder : Binder
	{
        public string FileCabinetId { get; internal set; }
    }

    [BroadcastReceiver(Enabled = true, Exported = false)]
    public class UploadServiceReceiver : BroadcastReceiver
    {
        readonly IUploadProgress listener;

        public UploadServiceReceiver()
        {
        }

        /// <summary>
        /// Used when the receiver is registered in code with a listener for progress and status
        /// events.
        /// </summary>
        public UploadServiceReceiver(IUploadProgress listener) : this()
        {
            this.listener = listener;
        }

        /// <summary>
        /// Only "Upload" actions are handled. The document id and status are read from the extras
        /// and passed to the listener.
        /// </summary>
        public override void OnReceive(Context context, Intent intent)
        {
            if (intent.Action == "Upload")
            {
                var documentId = intent.GetStringExtra(Util.Constants.Document_Id_Key);
                // A missing status is read as Progress.
                var progress = (UploadStatusEnum)intent.GetIntExtra(Util.Constants.Upload_Status_Key, (int)UploadStatusEnum.Progress);

                listener.OnUploadProgress(documentId, progress);
            }
        }
    }
}
