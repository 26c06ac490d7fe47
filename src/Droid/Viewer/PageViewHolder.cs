/*
 * Caches the page image, offline label and stamp overlay of one inflated page item. Both the page
 * view and the stamp view get the same stamp receiver, so stamp input on either view goes to one
 * shared place.
 */
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using Mobile4.Droid.Viewer;
namespace Mobile4.Droid.Viewer
{
    public class PageViewHolder : RecyclerView.ViewHolder
    {
        public PageView Page { get; private set; }
        public TextView Offline { get; private set; }
        public StampView Stamp { get; private set; }

        /// <summary>
        /// The layout behind itemView must contain the Image, Offline and Stamp ids; a missing one
        /// leaves its property null and the next assignment throws.
        /// </summary>
        public PageViewHolder(View itemView, IStampReceiver stampReceiver) : base(itemView)
        {
            Page = itemView.FindViewById<PageView>(Resource.Id.Image);
            Offline = itemView.FindViewById<TextView>(Resource.Id.Offline);
            Stamp = itemView.FindViewById<StampView>(Resource.Id.Stamp);
            // PageView
            Page.StampReceiver = stampReceiver;
            // Stamp View
            Stamp.StampReceiver = stampReceiver;
        }
    }
}
