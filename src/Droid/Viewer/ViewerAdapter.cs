/*
 * Binds the pages of one document section to RecyclerView items and loads their images in stages.
 * An embedded preview is decoded at once; otherwise a cached thumbnail is shown and the preview is
 * fetched, or both are downloaded in turn. When binding nears the end of the loaded pages it
 * fetches the next chunk, and when a page's platform data is missing from the cache it restores
 * that page's 50-page block. Both kinds of request are kept in dictionaries so a key already
 * present is not requested again, and CancelRequests cancels them together. While ViewerState is
 * Fling no images load, and leaving Fling rebinds every item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using DocuWare.Platform.ServerClient;
using Mobile4.Connect;
using Mobile4.Droid.ResultList;
using Mobile4.Droid.Util;
using Mobile4.PlatformWrappers;

namespace Mobile4.Droid.Viewer
{
    public class ViewerAdapter : RecyclerView.Adapter
    {
        #region Fields
        /// <summary>
        /// Screen size is read once at construction and used as the target bounds when decoding
        /// previews, so a later rotation does not change it.
        /// </summary>
        private int screenWidth;
        private int screenHeight;

        /// <summary>
        /// Index of this section in the viewer; only stamps whose SectionWithStamp matches it are
        /// shown by this adapter.
        /// </summary>
        private int sectionPosition;
        private IStampReceiver stampReceiver;
        private DocumentSectionWrapper section;
        private string fileCabinetId;
        /// <summary>
        /// Binding a position past this index triggers the next chunk fetch; -1 turns chunk loading
        /// off.
        /// </summary>
        private int newChunkThreshold;
        /// <summary>
        /// Pending chunk fetches keyed by the threshold that started them, so the same threshold is
        /// not fetched twice.
        /// </summary>
        private Dictionary<int, CancellationTokenSource> newChunkRequests;
        /// <summary>
        /// Pending block restores keyed by block index (page number divided by 50).
        /// </summary>
        private Dictionary<int, CancellationTokenSource> restorePagesRequests;
        private ViewerState viewerState;
        /// <summary>
        /// Previous state, kept so the setter can detect the step out of Fling.
        /// </summary>
        private ViewerState viewerStateOld;
        #endregion

        #region Events
        /// <summary>
        /// Receives the height-to-width ratios of the most recently fetched block of pages, in page
        /// order.
        /// </summary>
        public delegate void PageBlockObtained(List<float> aspectRatios);
        public event PageBlockObtained OnPageBlockObtained;
        #endregion

        #region Constructor
        public ViewerAdapter(IStampReceiver stampReceiver, DocumentSectionWrapper section, int sectionPosition)
        {
            // Data Members 
            this.stampReceiver = stampReceiver;
            this.section = section;
            this.sectionPosition = sectionPosition;
            this.fileCabinetId = section.GetFileCabinetId();
            // Screen Size
            screenWidth = (int)Util.Util.GetScreenWidth(BaseActivity.CurrentActivity);
            screenHeight = (int)Util.Util.GetScreenHeight(BaseActivity.CurrentActivity);
            // Requests
            newChunkRequests = new Dictionary<int, CancellationTokenSource>();
            restorePagesRequests = new Dictionary<int, CancellationTokenSource>();
        }

        #endregion

        #region Methods
        /// <summary>
        /// Replacing the section recomputes the chunk threshold before rebinding, so bindings on
        /// the new data compare against its own page count.
        /// </summary>
        public void Update(DocumentSectionWrapper section)
        {
            this.section = section;
            CalculateNewChunkThreshold();
            NotifyDataSetChanged();
        }
        private void CalculateNewChunkThreshold()
        {
            try
            {
                // Example: 50 pages loaded with more on the server gives threshold 40, so binding
                // position 41 starts a fetch. When every page is already loaded there is nothing
                // to fetch and the value is -1. With 10 or fewer pages loaded the value is 0 or
                // below, and OnBindViewHolder never fetches.
                if (!section.HaveMorePages && section.PageCount == section.Pages.Count)
                    newChunkThreshold = -1;
                else
                    newChunkThreshold = (int)(section.Pages.Count - 10);
            }
            catch
            {
                // Any exception while reading the section also disables chunk loading instead of
                // propagating out of Update.
                newChunkThreshold = -1;
            }
        }
        #endregion

        #region Adapter Methods
        public override int ItemCount
        {
            get
            {
                // A missing or invalid section shows an empty list rather than throwing on Pages.
                if (section == null || !section.IsValid)
                    return 0;
                return section.Pages.Count;
            }

        }
        public ViewerState ViewerState
        {
            get { return viewerState; }
            set
            {
                viewerStateOld = viewerState;
                viewerState = value;
                // Bindings made during a fling skip image loading, so the first state after a
                // fling rebinds all items to load what was skipped.
                if (viewerState != ViewerState.Fling &&
                    viewerStateOld == ViewerState.Fling)
                    NotifyDataSetChanged();
            }
        }
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.ListItem_Page, parent, false);
            return new PageViewHolder(itemView, stampReceiver);
        }
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            // View Holder
            PageViewHolder viewHolder = holder as PageViewHolder;
            // The old image is cleared first so a recycled holder never shows the previous page
            // while the new one loads.
            viewHolder.Page.SetImageBitmap(null);
            // New Chunk
            if (Connector.Instance.IsLoggedIn && newChunkThreshold > 0 && position > newChunkThreshold && !newChunkRequests.ContainsKey(newChunkThreshold))
                LoadNewChunk();
            // Cancel
            if (viewHolder.ItemView.Tag != null)
            {
                // The item's tag holds the token source of its previous binding; cancelling it
                // stops loads still running for the page this holder showed before.
                JWrapper<CancellationTokenSource> oldTag = viewHolder.ItemView.Tag.JavaCast<JWrapper<CancellationTokenSource>>();
                CancellationTokenSource ctsOld = oldTag.Data;
                if (ctsOld != null && !ctsOld.IsCancellationRequested)
                    ctsOld.Cancel();
            }
            // Cancellation
            CancellationTokenSource cts = new CancellationTokenSource();
            CancellationToken ct = cts.Token;
            // The new source is stored before any early return, so the next rebind can always
            // cancel this binding's loads.
            viewHolder.ItemView.Tag = new JWrapper<CancellationTokenSource> { Data = cts };
            // Not Valid
            if (!section.IsValid)
            {
                // An invalid section still gets a blank page and a hidden offline label, but no
                // download is started.
                viewHolder.Page.SetBackgroundColor(Color.White);
                viewHolder.Offline.Visibility = ViewStates.Gone;
                return;
            }
            // Data
            string sectionId = section.Id;
            DocumentPageWrapper pageWrapper = section.Pages[position];
            viewHolder.Page.Position = position;
            // Aspect ratio is height over width, so 1.0 or more means a portrait or square page.
            viewHolder.Page.AspectRatio = (float)(pageWrapper.Height / pageWrapper.Width);
            PageTag pageTag = new PageTag
            {
                Id = sectionId + "_" + pageWrapper.Id,
                Position = position,
                CancellationToken = ct
            };
            // The content area is attached only when its width and both offsets are positive;
            // otherwise RectContentArea stays null.
            if (pageWrapper.ContentAreaRelativeWidth > 0 && pageWrapper.ContentAreaRelativeX > 0 && pageWrapper.ContentAreaRelativeY > 0)
            {
                pageTag.RectContentArea = new DWRectangle
                {
                    Top = pageWrapper.ContentAreaRelativeY,
                    Left = pageWrapper.ContentAreaRelativeX,
                    Height = pageWrapper.ContentAreaRelativeHeight,
                    Width = pageWrapper.ContentAreaRelativeWidth
                };
            }
            viewHolder.Page.Tag = new JWrapper<PageTag> { Data = pageTag };
            viewHolder.Page.SetBackgroundColor(Color.White);
            viewHolder.Offline.Visibility = ViewStates.Gone;
            // The stamp overlay is updated on every bind, including during a fling, where it is
            // hidden.
            ShowHideStampView(viewHolder, pageWrapper, position);
            // Download
            if (viewerState != ViewerState.Fling)
            {
                // Decode targets follow the page shape. Example: a 1080-wide screen and aspect
                // 1.414 ask for width 1080 and height 1526. A landscape page uses screenHeight
                // times the ratio and screenHeight as the two bounds.
                if (pageWrapper.Preview != null)
                {
                    int bitmapWidth, bitmapHeight;
                    if (viewHolder.Page.AspectRatio >= 1.0f)
                    {
                        bitmapWidth = (int)(screenWidth * viewHolder.Page.AspectRatio);
                        viewHolder.Page.SetImageBitmap(DecodeSampledBitmapFromByteArray(pageWrapper.Preview, screenWidth, bitmapWidth));
                    }
                    else
                    {
                        bitmapHeight = (int)(screenHeight * viewHolder.Page.AspectRatio);
                        viewHolder.Page.SetImageBitmap(DecodeSampledBitmapFromByteArray(pageWrapper.Preview, bitmapHeight, screenHeight));
                    }
                }
                else if (Connector.Instance.IsLoggedIn)
                {
                    // Without the page's platform object in the cache nothing can be downloaded
                    // yet. Example: PageNum 120 restores block 2. The restore ends with a rebind
                    // that retries this page.
                    if (Connector.Instance.GetCachedObject((fileCabinetId + "_" + sectionId + "_" + pageWrapper.Id), DocumentPageWrapper.Platform_ClassName) == null)
                    {
                        int currentBlockIndex = pageWrapper.PageNum / 50;
                        RestorePlatformPagesForBlock(currentBlockIndex);
                        viewHolder.Page.SetBackgroundColor(Color.White);
                        return;
                    }
                    // A stored thumbnail is shown at once while the sharper preview is fetched
                    // with this binding's token.
                    if (pageWrapper.Thumbnail != null)
                    {
                        Bitmap bitmap = BitmapFactory.DecodeByteArray(pageWrapper.Thumbnail, 0, pageWrapper.Thumbnail.Length);
                        viewHolder.Page.SetImageBitmap(bitmap);
                        DownloadPreview(pageWrapper, viewHolder.Page, ct);
                    }
                    else
                        DownloadImages(pageWrapper, viewHolder.Page, ct);
                }
                else
                {
                    // Block placeholder
                    viewHolder.Page.SetBackgroundColor(Color.White);
                    // Logged out with no stored preview, the page shows the offline label instead
                    // of an image.
                    viewHolder.Offline.Visibility = ViewStates.Visible;
                }
            }
        }

        /// <summary>
        /// Shows the stamp overlay only outside a fling, when the receiver holds a bitmap for this
        /// section and position. It then keeps the stamp position inside the page view's bounds and
        /// moves the stamp view to it.
        /// </summary>
        private void ShowHideStampView(PageViewHolder viewHolder, DocumentPageWrapper pageWrapper, int pagePosition)
        {
            if (viewerState != ViewerState.Fling &&
                stampReceiver.StampBitmap != null && stampReceiver.SectionWithStamp == sectionPosition && stampReceiver.PageWithStamp == pagePosition)
            {
                if (viewHolder.Stamp.Drawable == null || (viewHolder.Stamp.Drawable as BitmapDrawable).Bitmap == null)
                {
                    // The first time the stamp is placed, its point in page units is scaled to
                    // view pixels. Example: X 1000 on a 2000-wide page shown 1080 wide gives 540.
                    if (stampReceiver.StampPagePosition == null)
                    {
                        double x = stampReceiver.StampDWPoint.X * viewHolder.Page.Width / pageWrapper.Width;
                        double y = stampReceiver.StampDWPoint.Y * viewHolder.Page.Height / pageWrapper.Height;
                        stampReceiver.SetStampPagePosition((int)x, (int)y, viewHolder.Page.Width, viewHolder.Page.Height);
                    }
                }

                viewHolder.Stamp.Visibility = ViewStates.Visible;
            }
            else
            {
                viewHolder.Stamp.Visibility = ViewStates.Gone;
            }

            if (viewHolder.Stamp.Visibility == ViewStates.Visible &&
                stampReceiver.StampPagePosition != null && viewHolder.Stamp.Width > 0 && viewHolder.Stamp.Height > 0)
            {
                // A stamp overflowing the right or bottom edge is pushed back inside. Example: X
                // 1000 with a 200-wide stamp on a 1080-wide page becomes 880.
                if (stampReceiver.StampPagePosition.X + viewHolder.Stamp.Width > viewHolder.Page.Width ||
                    stampReceiver.StampPagePosition.Y + viewHolder.Stamp.Height > viewHolder.Page.Height)
                {
                    int x = stampReceiver.StampPagePosition.X + viewHolder.Stamp.Width > viewHolder.Page.Width ? viewHolder.Page.Width - viewHolder.Stamp.Width : stampReceiver.StampPagePosition.X;
                    int y = stampReceiver.StampPagePosition.Y + viewHolder.Stamp.Height > viewHolder.Page.Height ? viewHolder.Page.Height - viewHolder.Stamp.Height : stampReceiver.StampPagePosition.Y;
                    stampReceiver.SetStampPagePosition(x, y, viewHolder.Page.Width, viewHolder.Page.Height);
                }
            }

            // The bitmap is assigned even when the overlay is hidden, and it may be null.
            viewHolder.Stamp.SetImageBitmap(stampReceiver.StampBitmap);
            if (stampReceiver.StampPagePosition != null)
            {
                // The view is moved only when the stored position differs, which avoids needless
                // relayout on each bind.
                if (stampReceiver.StampPagePosition.X != viewHolder.Stamp.GetX() || stampReceiver.StampPagePosition.Y != viewHolder.Stamp.GetY())
                {
                    viewHolder.Stamp.SetX(stampReceiver.StampPagePosition.X);
                    viewHolder.Stamp.SetY(stampReceiver.StampPagePosition.Y);
                }
            }
        }

        /// <summary>
        /// Refreshes the page's platform properties before reading them, so the returned rectangle
        /// reflects the server state. Cancellation or failure surfaces through the awaited task.
        /// </summary>
        internal async Task<DWRectangle> LoadContentAreaData(ZoomableRecyclerView recyclerView, int position, CancellationToken ct)
        {
            DocumentPageWrapper pageWrapper = section.Pages[position];
            await pageWrapper.UpdatePlatformPropertiesAsync(ct);
            return new DWRectangle
            {
                Top = pageWrapper.ContentAreaRelativeY,
                Left = pageWrapper.ContentAreaRelativeX,
                Height = pageWrapper.ContentAreaRelativeHeight,
                Width = pageWrapper.ContentAreaRelativeWidth
            };
        }
        #endregion

        #region Async Methods
        private void LoadNewChunk()
        {
            // Not Valid
            if (!section.IsValid)
                return;
            // Cancel Request
            CancellationTokenSource newChunkCTS = new CancellationTokenSource();
            // The threshold is captured now because the completion handler recomputes the field
            // before its error path runs.
            int requestThreshold = newChunkThreshold;
            newChunkRequests.Add(requestThreshold, newChunkCTS);
            // Wait        
            TaskAwaiter newChunkAwaiter = section.FetchDocumentPageChunkAsync(newChunkCTS.Token).GetAwaiter();
            // The completion handler recomputes the threshold, rebinds, and reports the newest
            // block's aspect ratios to subscribers.
            newChunkAwaiter.OnCompleted(() =>
            {
                try
                {
                    newChunkAwaiter.GetResult();
                    CalculateNewChunkThreshold();
                    NotifyDataSetChanged();
                    newChunkRequests.Remove(newChunkThreshold);
                    // callers callback
                    if (section.IsValid)
                    {
                        int chunkNr = section.Pages.Count / 50;
                        int remainder = section.Pages.Count % 50;
                        // Locates the last block of up to 50 pages. Example: 120 pages gives chunk
                        // 2 and remainder 20, so start 100 and count 20. Exactly 100 pages gives
                        // start 50 and count 50.
                        int startIndex = remainder == 0 ? 50 * (chunkNr - 1) : 50 * chunkNr;
                        int count = remainder == 0 ? 50 : remainder;
                        List<DocumentPageWrapper> wrapperList = section.Pages.ToList().GetRange(startIndex, count);
                        List<float> aspectRatios = wrapperList.Select(pageWrapper => (float) (pageWrapper.Height / pageWrapper.Width)).ToList();
                        OnPageBlockObtained?.Invoke(aspectRatios);
                    }
                    // ERROR
                }
                catch (Exception exception)
                {
                    // Removing the key lets a later bind past the same threshold retry the fetch.
                    newChunkRequests.Remove(requestThreshold);
                    // Errors are reported only while logged in. If handling the error ends the
                    // session, rebinding switches pages to the offline placeholder.
                    if (Connector.Instance.IsLoggedIn)
                    {
                        ExceptionHandler.Handle(exception);
                        if (!Connector.Instance.IsLoggedIn)
                            NotifyDataSetChanged();
                    }
                }
            });
        }
        /// <summary>
        /// Restores the platform data of one 50-page block at most once at a time, then rebinds so
        /// the waiting pages can load their images.
        /// </summary>
        private void RestorePlatformPagesForBlock(int blockIndex)
        {
            // Rerequest are not allowed
            if (restorePagesRequests.ContainsKey(blockIndex))
                return;
            // Not valid       
            if (!section.IsValid)
                return;
            // Cancel Request
            CancellationTokenSource restorePagesCTS = new CancellationTokenSource();
            restorePagesRequests.Add(blockIndex, restorePagesCTS);
            // Wait          
            TaskAwaiter restorePagesAwaiter = section.RestorePagesBlockAsync(blockIndex, restorePagesCTS.Token).GetAwaiter();
            restorePagesAwaiter.OnCompleted(() =>
            {
                try
                {
                    restorePagesAwaiter.GetResult();
                    NotifyDataSetChanged();
                    // The key is removed on success and on failure alike, so a later miss in the
                    // same block can request it again.
                    restorePagesRequests.Remove(blockIndex);
                    // ERROR
                }
                catch (Exception exception)
                {
                    restorePagesRequests.Remove(blockIndex);
                    if (Connector.Instance.IsLoggedIn)
                    {
                        ExceptionHandler.Handle(exception);
                        if (!Connector.Instance.IsLoggedIn)
                            NotifyDataSetChanged();
                    }
                }
            });
        }

        /// <summary>
        /// Downloads the thumbnail, shows it, then chains the preview download with the same token,
        /// so rebinding the item cancels both steps.
        /// </summary>
        private void DownloadImages(DocumentPageWrapper pageWrapper, PageView view, CancellationToken token)
        {
            // Not Valid
            if (!pageWrapper.IsValid)
                return;
            // Wait
            TaskAwaiter thumbnailAwaiter = pageWrapper.GetPageThumbnailAsync(token).GetAwaiter();
            thumbnailAwaiter.OnCompleted(() =>
            {
                try
                {
                    thumbnailAwaiter.GetResult();
                    // The page may have become invalid while the request was running, in which
                    // case the result is ignored.
                    if (pageWrapper.IsValid)
                    {
                        Bitmap bitmap = BitmapFactory.DecodeByteArray(pageWrapper.Thumbnail, 0, pageWrapper.Thumbnail.Length);
                        view.SetImageBitmap(bitmap);
                        // A preview that arrived meanwhile is not fetched again.
                        if (pageWrapper.Preview == null)
                            DownloadPreview(pageWrapper, view, token);
                    }
                    // ERROR
                }
                catch (Exception exception)
                {
                    if (Connector.Instance.IsLoggedIn)
                    {
                        ExceptionHandler.Handle(exception);
                        if (!Connector.Instance.IsLoggedIn)
                            NotifyDataSetChanged();
                    }
                }
            });
        }
        /// <summary>
        /// Fetches the preview and decodes it with the same shape-dependent bounds used in
        /// OnBindViewHolder, replacing the thumbnail on the view.
        /// </summary>
        private void DownloadPreview(DocumentPageWrapper pageWrapper, PageView view, CancellationToken token)
        {
            // Not Valid
            if (!pageWrapper.IsValid)
                return;
            // Wait
            TaskAwaiter previewAwaiter = pageWrapper.GetPagePreviewAsync(token).GetAwaiter();
            previewAwaiter.OnCompleted(() =>
            {
                try
                {
                    previewAwaiter.GetResult();
                    if (pageWrapper.IsValid)
                    {
                        int bitmapWidth, bitmapHeight;
                        if (view.AspectRatio >= 1.0f)
                        {
                            bitmapWidth = (int)(screenWidth * view.AspectRatio);
                            view.SetImageBitmap(DecodeSampledBitmapFromByteArray(pageWrapper.Preview, screenWidth, bitmapWidth));
                        }
                        else
                        {
                            bitmapHeight = (int)(screenHeight * view.AspectRatio);
                            view.SetImageBitmap(DecodeSampledBitmapFromByteArray(pageWrapper.Preview, bitmapHeight, screenHeight));
                        }
                    }
                    // ERROR
                }
                catch (Exception exception)
                {
                    if (Connector.Instance.IsLoggedIn)
                    {
                        ExceptionHandler.Handle(exception);
                        if (!Connector.Instance.IsLoggedIn)
                            NotifyDataSetChanged();
                    }
                }
            });
        }

        #endregion
        #region Bitmap
        /// <summary>
        /// Decodes twice: first only the image bounds, to pick a sample size, then the pixels at
        /// that reduced size to limit memory use.
        /// </summary>
        private Bitmap DecodeSampledBitmapFromByteArray(byte[] data, int reqWidth, int reqHeight)
        {
            BitmapFactory.Options options = new BitmapFactory.Options
            {
                InJustDecodeBounds = true
            };
            // With InJustDecodeBounds set, this pass fills OutWidth and OutHeight without
            // allocating pixels.
            BitmapFactory.DecodeByteArray(data, 0, data.Length, options);
            options.InSampleSize = CalculateInSampleSize(options, reqWidth, reqHeight);
            options.InJustDecodeBounds = false;
            return BitmapFactory.DecodeByteArray(data, 0, data.Length, options);
        }
        /// <summary>
        /// Returns the largest power of two that keeps both halved dimensions at or above the
        /// requested size. Example: a 4000x3000 image with bounds 1080x810 gives 2, decoding at
        /// 2000x1500. An image already within bounds gives 1.
        /// </summary>
        private int CalculateInSampleSize(BitmapFactory.Options options, int reqWidth, int reqHeight)
        {
            int height = options.OutHeight;
            int width = options.OutWidth;
            int inSampleSize = 1;
            if (height > reqHeight || width > reqWidth)
            {
                int halfHeight = height / 2;
                int halfWidth = width / 2;
                while ((halfHeight / inSampleSize) >= reqHeight && (halfWidth / inSampleSize) >= reqWidth)
                {
                    inSampleSize *= 2;
                }
            }
            return inSampleSize;
        }
        #endregion

        #region Switch to new shared folder
        /// <summary>
        /// Cancels every pending chunk fetch and block restore and empties both maps, so later
        /// binds may request them again. Per-item image loads are left alone.
        /// </summary>
        public void CancelRequests()
        {
            // New Chunk
            foreach (int key in newChunkRequests.Keys)
            {
                CancellationTokenSource cts = newChunkRequests[key];
                cts.Cancel();    
            }
            newChunkRequests.Clear();
            // Restore Pages
            foreach (int key in restorePagesRequests.Keys)
            {
                CancellationTokenSource cts = restorePagesRequests[key];
                cts.Cancel();
            }
            restorePagesRequests.Clear();
        }
        #endregion
    }
}
