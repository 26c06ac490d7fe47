using Android.Content;

namespace Mobile4.Droid.Share
{
    /// <summary>
    /// Target of the cancel button of an upload notification. The intent's action is the id of
    /// the file whose upload is cancelled.
    /// </summary>
    [BroadcastReceiver(Enabled = true, Exported = false)]
    public class NotificationReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            ShareHelper.Instance.File(intent.Action)?.Cancel();
        }
    }
}
