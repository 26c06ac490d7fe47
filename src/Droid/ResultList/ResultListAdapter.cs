/*
 * Binds a paged list of search or task results to an Android RecyclerView, in one of two modes. In
 * Fields mode each row is a card with field values that can expand. In Thumbnails mode each row is
 * a block of 2, 3 or 6 document tiles. Update() pulls results from the IResultList, works out the
 * delete-right flag, rebuilds the row blocks and refreshes the view. Binding starts async loads
 * for thumbnails, fields and the next chunk of results, each cancelled when its holder is rebound.
 * Finished loads refresh rows by index, and documents still being processed are polled every 10
 * seconds until done.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using AndroidX.RecyclerView.Widget;
using Android.Views;
using Mobile4.PlatformWrappers;
using System.Threading.Tasks;
using Mobile4.Connect;
using Mobile4.Droid.ResultList;
using Android.Graphics.Drawables;
using Android.Widget;
using AndroidX.Core.Content;
using Android.Views.Animations;
using AndroidX.CoordinatorLayout.Widget;
using Mobile4.Droid.Generic;
using Xamarin.Essentials;
using Mobile4.Droid.Util;
using DocuWare.Platform.ServerClient;
using Mobile4.Droid.Share;
using Android.Graphics;
using Android.Runtime;
using AndroidX.Interpolator.View.Animation;
using AndroidX.ViewPager.Widget;

namespace Mobile4.Droid.ResultList
{
	/// <summary>
	/// RecyclerView adapter whose row count and row type depend on PresentationType. Fields rows
	/// map one-to-one to resultItems. Thumbnail rows map to blockItems, and each block covers a
	/// 1-based range of resultItems.
	/// </summary>
	public class ResultListAdapter : RecyclerView.Adapter
    {
        /// <summary>
        /// Source of results, paging, the HasMoreResults flag and the presentation type. Its
        /// concrete type (dialog, workflow, file cabinet or query proxy) decides where permissions
        /// come from.
        /// </summary>
        private IResultList iResultList;
        /// <summary>
        /// Recomputed in Update() from the list's file cabinet rights. It gates result clicks and
        /// thumbnail loading. For the SimpleTasks_Id and WorkflowRequests_Id workflows it is taken
        /// per task instead.
        /// </summary>
        private bool hasFileCabinetPermission;

        /// <summary>
        /// Number of document tiles in one thumbnail row. It also converts a 0-based result index
        /// to its row position: index / itemsForRow.
        /// </summary>
        private readonly int itemsForRow;
        private readonly ResultDisplay format;

        /// <summary>
        /// Thumbnail-mode rows: inclusive 1-based From/To ranges into resultItems. A block of (0,
        /// 0) marks a row that only triggers loading of the next chunk.
        /// </summary>
        private List<ResultBlockItem> blockItems;
        /// <summary>
        /// Same list instance as iResultList.Results, reassigned on every Update(). Holder Index
        /// values and async callbacks look items up in it.
        /// </summary>
        private List<ResultItem> resultItems;

        /// <summary>
        /// Raised by OnResultClick with the clicked document and its position in resultItems.
        /// </summary>
        public Action<DocumentWrapper, int> ResultClick;

        /// <summary>
        /// Card height in pixels when only the three main fields show (110 dp). Each extra field
        /// adds extraFieldHeight (18 dp) to the expanded height.
        /// </summary>
        private readonly int collapsedItemHeight;
        private readonly int extraFieldHeight;

        /// <summary>
        /// Set when the adapter is attached to a RecyclerView.
        /// </summary>
        private RecyclerView recyclerView;

        /// <summary>
        /// Cancels the 10-second polling loop of UpdateIntellixProgress. A new source is created
        /// each time Update() starts polling.
        /// </summary>
        private CancellationTokenSource intellixProgressCts;
        /// <summary>
        /// Result items whose processing was in progress when Update() ran. Polling removes each
        /// item once its trust state changes, and the whole list is set to null when the loop ends
        /// normally.
        /// </summary>
        private List<ResultItem> documentsInProgress;
        /// <summary>
        /// Passed to CreateFields when fields are rebuilt for a document. Taken from the file
        /// cabinet in Update().
        /// </summary>
        private DialogWrapper intellixDialog;

        /// <summary>
        /// Public constructor: the private constructor first fixes format, tile count and pixel
        /// heights. Then the initial presentation type is copied from the result list.
        /// </summary>
        public ResultListAdapter(ResultDisplay format, IResultList iResultList) : this(format)
        {
            this.iResultList = iResultList;
            PresentationType = (DialogPresentationTypeEnum) iResultList.PresentationType;
        }

        /// <summary>
        /// Maps the display format to tiles per row: 3X2 gives 2, 1X6 gives 6, and any other format
        /// gives 3. The dp sizes become pixels using the current activity's display metrics.
        /// </summary>
        private ResultListAdapter(ResultDisplay format)
        {
            this.format = format;

            switch (format)
            {
                case ResultDisplay.Format_3X2:
                    itemsForRow = 2;
                    break;

                case ResultDisplay.Format_1X6:
                    itemsForRow = 6;
                    break;

                default:
                    itemsForRow = 3;
                    break;
            }

            collapsedItemHeight = (int) Util.Util.PxFromDp(BaseActivity.CurrentActivity, 110f);
            extraFieldHeight = (int) Util.Util.PxFromDp(BaseActivity.CurrentActivity, 18f);
        }

        /// <summary>
        /// Every row returns the same view type, the current PresentationType. After
        /// SwitchPresentationType the RecyclerView therefore needs new holders of the other kind
        /// from OnCreateViewHolder.
        /// </summary>
        public override int GetItemViewType(int position)
        {
            return (int) PresentationType;
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemLayout = null;
            ResultCardViewHolder vh;

            // Fields mode uses one card layout for all formats and wires expand, click and
            // cancel-upload callbacks into the holder. The extra-fields container starts invisible
            // until DisplayFields decides whether the card has more than three fields.
            if (viewType == (int) DialogPresentationTypeEnum.Fields)
            {
                itemLayout = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.fields_result_item,
                    parent, false);

                vh = new ResultCardViewHolder(itemLayout, new ExpandListener(ExpandClick),
                    new ResultClickListener(OnResultClick), new CancelUploadClickListener(OnCancelUploadClick));
                vh.All_Fields_Layout.Visibility = ViewStates.Invisible;

                return vh;
            }

            // Thumbnail mode picks the row layout matching the format, so the number of tiles in
            // the holder matches itemsForRow.
            switch (format)
            {
                case ResultDisplay.Format_3X2:
                    itemLayout = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.thumbnail_result_item_format_3x2,
                        parent, false);
                    break;
                case ResultDisplay.Format_1X6:
                    itemLayout = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.thumbnail_result_item_format_1x6,
                        parent, false);
                    break;

                default:
                    itemLayout = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.thumbnail_result_item_format_1x3,
                        parent, false);
                    break;
            }

            ResultItemViewHolder tvh = new ResultItemViewHolder(itemLayout, format,
                new ResultClickListener(OnResultClick));

            return tvh;
        }

        /// <summary>
        /// A recycled holder may still have loads running for its old position. Its stored
        /// CancellationTokenSource is cancelled, and a new one is stored in the item view's Tag.
        /// The new token is passed to every load started during this bind, so the next rebind can
        /// stop them.
        /// </summary>
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            if (holder.ItemView.Tag != null)
            {
                var tagholder = holder.ItemView.Tag.JavaCast<JWrapper<CancellationTokenSource>>();
                var cts = tagholder.Data;
                if (cts != null && !cts.IsCancellationRequested)
                {
                    cts.Cancel();
                }
            }

            var context = new CancellationTokenSource();
            var token = context.Token;
            holder.ItemView.Tag = new JWrapper<CancellationTokenSource>
            {
                Data = context
            };

            if (PresentationType == DialogPresentationTypeEnum.Fields)
            {
                var vh = (ResultCardViewHolder) holder;

                vh.Card_Layout.SetBackgroundResource(Resource.Drawable.border_dialog_document);
                vh.Intellix_Trust.SetBackgroundColor(Color.Transparent);
                vh.Index = position;

                var resultItem = resultItems[position];
                vh.Document_Name.Text = resultItem.Document != null ? resultItem.Document.Title : string.Empty;
                DisplayUploadProgress(resultItem.Document, vh.UploadProgressBar, vh.UploadCancelButton);

                // The trust colour strip is shown only for real documents (not DB records) in a
                // file cabinet list that has a processing dialog. Otherwise it stays transparent
                // from the reset above.
                if (resultItem.Document != null && !resultItem.Document.IsDBRecord && iResultList is FileCabinetWrapper && (iResultList as FileCabinetWrapper).IntellixDialog != null)
                {
                    vh.Intellix_Trust.SetBackgroundColor(GetColorFromIntellixTrust((IntellixTrust) resultItem.Document.IntellixTrust));
                }

                bool deleteRight = hasFileCabinetPermission;

                // For these two workflows, permission comes from the task at the same position.
                // This assumes Tasks and resultItems are indexed alike.
                if (this.iResultList is WorkflowWrapper workflow)
                {
                    if (workflow.Id == "SimpleTasks_Id" || workflow.Id == "WorkflowRequests_Id")
                    {
                        deleteRight = workflow.Tasks[position].RequestTask.FileCabinet?.Rights.Contains(9) ?? false;
                    }
                }

                DisplayThumbnail(resultItem.Document, vh.Document_Image, deleteRight, token);
                    
                DisplayFields(vh, resultItem, token);

                // When the last loaded card is bound and the server has more results, a spinner is
                // shown and the next chunk is requested. LoadNextChunk then calls Update(), which
                // refreshes the list.
                if (Connector.Instance.IsLoggedIn && iResultList.HasMoreResults &&
                    position == resultItems.Count - 1)
                {
                    vh.Progress_Layout.Visibility = ViewStates.Visible;
                        LoadNextChunk(token);
                }
                else
                {
                    vh.Progress_Layout.Visibility = ViewStates.Gone;
                }

                return;
            }

            // Thumbnail mode: for a block (4, 6), size = 6 - 4 + 1 = 3. Slot i shows resultItems[4
            // - 1 + i], that is indexes 3, 4 and 5. The marker block (0, 0) gives size 0, so every
            // slot goes to the empty branch.
            var tvh = (ResultItemViewHolder) holder;
            bool downloadMarker = false;
            var blockItem = blockItems[position];
            int size =
                blockItem.To > 0
                    ? blockItem.To - blockItem.From + 1
                    : 0;

            // Tiles are reset on each bind because holders are reused. A border, extension badge
            // or trust colour from a previous document would otherwise remain.
            for (int i = 0; i < tvh.Document_Items.Length; i++)
            {
                tvh.Document_Items[i].Document_Image.ShowBorder = false;
                tvh.Document_Items[i].Document_Image.ExtensionType = ExtensionType.NONE;
                tvh.Document_Items[i].Intellix_Trust.SetBackgroundColor(Color.Transparent);

                if (i < size)
                {
                    int index = blockItem.From - 1 + i;
                    var documentWrapper = resultItems[index].Document;
                    tvh.Document_Items[i].Index = index;

                    DisplayDocument(tvh.Document_Items[i], documentWrapper);
                    DisplayUploadProgress(documentWrapper, tvh.Document_Items[i].Upload_Progress, null);
                    if (!documentWrapper.IsDBRecord && iResultList is FileCabinetWrapper && (iResultList as FileCabinetWrapper).IntellixDialog != null)
                    {
                        tvh.Document_Items[i].Intellix_Trust.SetBackgroundColor(GetColorFromIntellixTrust((IntellixTrust) documentWrapper.IntellixTrust));
                    }

                    // Workflow task lists use the task's own cabinet rights and skip the shared
                    // permission call below via continue.
                    if (iResultList is WorkflowWrapper workflow)
                    {
                        if (workflow.Id == "SimpleTasks_Id" || workflow.Id == "WorkflowRequests_Id")
                        {
                            var tasks = (this.iResultList as WorkflowWrapper).Tasks;
                            var deleteRight = tasks[index].RequestTask.FileCabinet?.Rights.Contains(9) ?? false;
                            DisplayThumbnail(documentWrapper, tvh.Document_Items[i].Document_Image, deleteRight, token);

                            continue;
                        }
                    }

                    DisplayThumbnail(documentWrapper, tvh.Document_Items[i].Document_Image, hasFileCabinetPermission, token);
                }
                else
                {
                    // An Index of -1 marks an empty slot; OnResultClick ignores negative
                    // positions. Only the first empty slot of a row becomes a loading placeholder,
                    // guarded by downloadMarker. The remaining empty slots are hidden.
                    tvh.Document_Items[i].Index = -1;
                    if (Connector.Instance.IsLoggedIn && !downloadMarker && iResultList.HasMoreResults)
                    {
                        downloadMarker = true;

                        DisplayDocument(tvh.Document_Items[i], null);
                        LoadNextChunk(token);
                    }
                    else
                    {
                        tvh.Document_Items[i].Document_Layout.Visibility = ViewStates.Invisible;
                    }
                }
            }
        }

        /// <summary>
        /// Both controls are hidden first, so a reused view shows no stale progress. They are shown
        /// again only when ShareHelper still tracks an upload for this document's UploadTaskID. The
        /// cancel button is hidden once progress reaches 100. A null cancelButton (thumbnail tiles)
        /// shows only the bar.
        /// </summary>
        private void DisplayUploadProgress(DocumentWrapper documentWrapper, ProgressBar progressBar, View cancelButton)
        {
            if (progressBar != null)
            {
                progressBar.Visibility = ViewStates.Gone;
            }

            if (cancelButton != null)
            {
                cancelButton.Visibility = ViewStates.Gone;
            }

            if (documentWrapper != null 
                && progressBar != null
                && documentWrapper.IsValid 
                && documentWrapper.UploadTaskID != null 
                && ShareHelper.Instance.File(documentWrapper.UploadTaskID) != null)
            {
                progressBar.Visibility = ViewStates.Visible;
                progressBar.Progress = ShareHelper.Instance.File(documentWrapper.UploadTaskID).Progress;

                if (cancelButton != null)
                {
                    cancelButton.Visibility = progressBar.Progress >= 100 ? 
                        ViewStates.Gone :
                        ViewStates.Visible;
                }
            }
        }

        /// <summary>
        /// Texts are cleared first so a reused card never shows another document's values while
        /// fields load.
        /// </summary>
        private void DisplayFields(ResultCardViewHolder vh, ResultItem resultItem, CancellationToken ct)
        {
            vh.Document_Field_1.Text = string.Empty;
            vh.Document_Field_2.Text = string.Empty;
            vh.Document_Field_3.Text = string.Empty;
            vh.IntellixProgressBar.Visibility = ViewStates.Gone;

            // Fields are fetched lazily, only once per item in file cabinet lists. Documents still
            // being processed or uploaded are skipped. Those in progress are refreshed by
            // UpdateIntellixProgress instead.
            if (iResultList is FileCabinetWrapper && !resultItem.FieldsFetched && resultItem.Document.IsValid && resultItem.Document.IntellixTrust != (long) IntellixTrust.InProgress && resultItem.Document.UploadTaskID == null)
            {
                vh.Arrow.Visibility = ViewStates.Gone;

                if (Connector.Instance.IsLoggedIn)
                {
                    // The callback does not touch vh, because the holder may be rebound by then.
                    // It marks the item fetched, builds its fields and requests a rebind by the
                    // item's current index, if the item is still in the list.
                    var awaiter = resultItem.Document.UpdateDocumentFromSelfRelationAsync(ct).GetAwaiter();
                    awaiter.OnCompleted(() =>
                    {
                        try
                        {
                            awaiter.GetResult();
                            resultItem.FieldsFetched = true;

                            if (resultItem.Document.IsValid)
                            {
                                resultItem.Fields = resultItem.Document.CreateFields(intellixDialog);
                                if (resultItems.Contains(resultItem))
                                {
                                    NotifyItemChanged(resultItems.IndexOf(resultItem));
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            if (Connector.Instance.IsLoggedIn)
                            {
                                ExceptionHandler.Handle(e);
                            }
                        }
                    });

                    // Returns with the fields blank. The NotifyItemChanged in the callback above
                    // brings the card back here and into the else branch. If the user is not
                    // logged in, nothing is fetched and the fields stay blank.
                    return;
                }
            }
            else
            {
                vh.Document_Field_1.SetText(resultItem.FieldValue(0), TextView.BufferType.Spannable);
                vh.Document_Field_2.SetText(resultItem.FieldValue(1), TextView.BufferType.Spannable);

                // Fields 0–2 have fixed text views, and each field after the third goes into the
                // extra-fields container. Example: 5 fields give moreFieldsCount 2. With one
                // existing child, child 0 shows field 3 and one new TextView is added for field 4.
                int moreFieldsCount = resultItem.Fields.Count > 3 ? resultItem.Fields.Count - 3 : 0;

                for (int i = 0; i < vh.All_Fields_Layout.ChildCount; i++)
                {
                    if (i < moreFieldsCount)
                    {
                        var resultField = vh.All_Fields_Layout.GetChildAt(i) as TextView;
                        resultField.SetText(resultItem.FieldValue(i + 3), TextView.BufferType.Spannable);

                        vh.All_Fields_Layout.GetChildAt(i).Visibility = ViewStates.Visible;
                    }
                    else
                    {
                        vh.All_Fields_Layout.GetChildAt(i).Visibility = ViewStates.Gone;
                    }
                }

                // Child views are reused across binds and only added, never removed. Surplus
                // children are hidden by the loop above.
                var childCount = vh.All_Fields_Layout.ChildCount;
                var difference = moreFieldsCount - childCount;
                for (int i = 0; i < difference; i++)
                {
                    var resultField = new TextView(BaseActivity.CurrentActivity);
                    resultField.SetSingleLine(true);
                    resultField.SetMaxLines(1);
                    resultField.Ellipsize = Android.Text.TextUtils.TruncateAt.End;
                    resultField.SetMinHeight(extraFieldHeight);
                    resultField.SetMaxHeight(extraFieldHeight);
                    resultField.SetTextSize(Android.Util.ComplexUnitType.Sp, 14f);
                    resultField.SetText(resultItem.FieldValue(childCount + i + 3), TextView.BufferType.Spannable);

                    vh.All_Fields_Layout.AddView(resultField);
                }

                // Collapsed == false means the card should be open. The arrow is turned without
                // animation, and the card height is set to collapsedItemHeight plus 18 dp per
                // extra field. Example: 2 extra fields give 110 + 2 × 18 dp in pixels.
                if (moreFieldsCount > 0)
                {
                    vh.Arrow.Visibility = ViewStates.Visible;

                    if (!resultItem.Collapsed)
                    {
                        vh.Document_Field_3.SetText(resultItem.FieldValue(2), TextView.BufferType.Spannable);

                        vh.Arrow.Animate().Rotation(180)
                            .SetDuration(0);

                        int expandedHeight = collapsedItemHeight + moreFieldsCount * extraFieldHeight;

                        // An already expanded holder whose measured height differs from the target
                        // gets CollapseView with the expanded height and zero duration. This
                        // resizes it to match the current field count.
                        if (vh.IsExpanded)
                        {
                            if (vh.Card_Layout.MeasuredHeightAndState != expandedHeight)
                            {
                                vh.CollapseView(expandedHeight, 0);
                            }
                        }
                        else
                        {
                            vh.ExpandView(expandedHeight, 0);
                        }
                    }
                    else
                    {
                        // A collapsed card with hidden fields shows "..." in the third slot,
                        // hinting that more fields exist.
                        vh.Document_Field_3.Text = "...";
                        vh.Arrow.Animate().Rotation(0)
                            .SetDuration(0);

                        if (vh.IsExpanded)
                        {
                            vh.CollapseView(collapsedItemHeight, 0);
                        }
                    }
                }
                else
                {
                    // With three or fewer fields there is nothing to expand. A holder still open
                    // from an earlier item is shrunk back to the base height.
                    vh.Arrow.Visibility = ViewStates.Gone;
                    vh.Document_Field_3.SetText(resultItem.FieldValue(2), TextView.BufferType.Spannable);

                    vh.All_Fields_Layout.Visibility = ViewStates.Invisible;
                    if (resultItem.Document != null && resultItem.Document.IntellixTrust == (long) IntellixTrust.InProgress)
                    {
                        vh.IntellixProgressBar.Visibility = ViewStates.Visible;
                    }

                    if (vh.IsExpanded)
                    {
                        vh.CollapseView(collapsedItemHeight, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Maps the four handled trust states to colour resources. Any other value gives a
        /// transparent strip.
        /// </summary>
        private Color GetColorFromIntellixTrust(IntellixTrust intellixTrust)
        {
            switch (intellixTrust)
            {
                case IntellixTrust.InProgress:
                    return new Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.intellix_progress));
                case IntellixTrust.Failed:
                    return new Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.intellix_failed));
                case IntellixTrust.Success:
                    return new Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.intellix_success));
                case IntellixTrust.UserCanceled:
                    return new Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.intellix_resync));
            }
            return Color.Transparent;
        }

        /// <summary>
        /// A null document turns the tile into a loading placeholder: the border is invisible, the
        /// image is hidden and cleared, the name is gone and the spinner is visible.
        /// </summary>
        private void DisplayDocument(DocumentViewHolder vh, DocumentWrapper documentWrapper)
        {
            vh.Document_Layout.Visibility = ViewStates.Visible;
            vh.Document_Layout.SetBackgroundResource(documentWrapper != null ? Resource.Drawable.border_dialog_document : 
                Resource.Drawable.border_dialog_document_invisible);
                
            vh.Document_Image.Visibility = documentWrapper != null ? ViewStates.Visible : ViewStates.Invisible;
                
            vh.Document_Progress.Visibility = documentWrapper != null ? ViewStates.Gone : ViewStates.Visible;

            // display document name
            if (documentWrapper != null)
            {
                vh.Document_Name.Text = documentWrapper.Title;
                vh.Document_Name.Visibility = ViewStates.Visible;
            }
            else
            {
                vh.Document_Name.Visibility = ViewStates.Gone;

                vh.Document_Image.SetImageBitmap(null);
            }
        }

        // displaying of thumbnail
        private void DisplayThumbnail(DocumentWrapper documentWrapper, ThumbnailView imageView, bool hasPermission, CancellationToken ct)
        {
            if (documentWrapper == null || documentWrapper.IsDBRecord) // its new index document
            {
                imageView.RemoveBitmap();
                imageView.SetScaleType(ImageView.ScaleType.FitCenter);
                imageView.SetImageResource(Resource.Drawable.new_index_document);
            }
            else
            {
                // Documents being uploaded, or shown without permission, get only a border and
                // extension badge with no bitmap. No thumbnail download starts for them.
                bool noRigths = !hasPermission || documentWrapper.UploadTaskID != null;

                // dolazi do promjene o dostupnosti, pa prvo brisemo staru thumbnail sliku 
                if (noRigths) 
                {
                    imageView.SetImageBitmap(null);
                    imageView.ShowBorder = true;
                    imageView.ExtensionType = documentWrapper.GetExtensionType();
                    imageView.SetScaleType(ImageView.ScaleType.FitCenter);
                }
                else if (documentWrapper.Thumbnail != null)
                {
                    SetBitmapToThumbnail(documentWrapper, imageView);
                }
                else 
                {
                    imageView.RemoveBitmap();
                    imageView.SetImageResource(Android.Resource.Color.Transparent);

                    if (Connector.Instance.IsLoggedIn)
                    {
                        // The downloaded thumbnail is not set directly. Instead the row holding
                        // the document is rebound, and the next bind finds Thumbnail set. Example:
                        // index 7 with 3 tiles per row rebinds row 2. A cancelled token or failure
                        // while logged out is dropped silently.
                        var awaiter = documentWrapper.GetDocumentThumbnailAsync(ct).GetAwaiter();
                        awaiter.OnCompleted(() =>
                        {
                            try
                            {
                                awaiter.GetResult();
                                if (!documentWrapper.IsValid)
                                {
                                    return;
                                }

                                var idx = resultItems.FindIndex(resultItem => documentWrapper == resultItem.Document);

                                if (idx >= 0)
                                {
                                    NotifyItemChanged(PresentationType == DialogPresentationTypeEnum.Fields ? idx : idx / itemsForRow);
                                }
                            }
                            catch (Exception e)
                            {
                                if (Connector.Instance.IsLoggedIn)
                                {
                                    ExceptionHandler.Handle(e);
                                }
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Decodes the stored thumbnail bytes on every call. The result is not cached as a Bitmap.
        /// </summary>
        private void SetBitmapToThumbnail(DocumentWrapper documentWrapper, ThumbnailView imageView)
        {
            if (documentWrapper.Thumbnail == null)
            {
                return;
            }

            Bitmap bitmap = BitmapFactory.DecodeByteArray(
                documentWrapper.Thumbnail,
                0,
                documentWrapper.Thumbnail.Length);

            imageView.ShowBorder = true;
            imageView.ExtensionType = documentWrapper.GetExtensionType();
            imageView.SetScaleType(ImageView.ScaleType.FitCenter);
            imageView.SetImageBitmap(bitmap);
        }

        /// <summary>
        /// Requests the next page from the result list. On success Update() rebuilds resultItems
        /// and the blocks and refreshes everything. Errors are reported only while logged in. If
        /// handling the error logs the user out, the list is redrawn so placeholder rows stop
        /// requesting more.
        /// </summary>
        private void LoadNextChunk(CancellationToken ct)
        {
            var awaiter = iResultList.FetchNextChunkAsync(ct).GetAwaiter();
            awaiter.OnCompleted(() =>
            {
                try
                {
                    awaiter.GetResult();
                    Update();
                }
                catch (Exception e)
                {
                    if (Connector.Instance.IsLoggedIn)
                    {
                        ExceptionHandler.Handle(e);

                        if (!Connector.Instance.IsLoggedIn)
                        {
                            NotifyDataSetChanged();
                        }
                    }
                }
            });
        }

        public override int ItemCount
        {
            get
            {
                // Returns 0 before the first Update(), when resultItems or blockItems are still
                // null.
                return PresentationType == DialogPresentationTypeEnum.Fields ? resultItems?.Count ?? 0 : blockItems?.Count ?? 0;
            }
        }

        /// <summary>
        /// Rebuilds the adapter from iResultList. Any running processing poll is cancelled first,
        /// so only one poll loop runs at a time. For the two per-task workflows the permission is
        /// left unchanged here and is set during binding and clicks.
        /// </summary>
        public void Update()
        {
            CancelIntellixInProgress();

            if (iResultList is DialogWrapper dialog)
            {
                hasFileCabinetPermission = dialog.FileCabinet?.Rights.Contains(9) ?? false;
            }
            else if (iResultList is WorkflowWrapper workflow)
            {
                if (workflow.Id != "SimpleTasks_Id" && workflow.Id != "WorkflowRequests_Id")
                {
                    hasFileCabinetPermission = workflow.FileCabinet != null && workflow.FileCabinet.Rights.Contains(9);
                }
            }
            else if (iResultList is FileCabinetWrapper fileCabinet)
            {
                hasFileCabinetPermission = fileCabinet.Rights.Contains(9);
            }
            else if (iResultList is FileCabinetQueryProxy proxy)
            {
                hasFileCabinetPermission = proxy.FileCabinet?.Rights.Contains(9) ?? false;
            }

            resultItems = iResultList.Results;
            if (PresentationType == DialogPresentationTypeEnum.Fields)
            {
                // An empty Fields list is redrawn at once. This skips block building and does not
                // start polling.
                if (iResultList.ResultsCount == 0)
                {
                    NotifyDataSetChanged();
                    return;
                }

                if (iResultList is FileCabinetWrapper fileCabinet)
                {
                    intellixDialog = fileCabinet.IntellixDialog;
                    if (intellixDialog != null)
                    {
                        // Only Fields mode in a file cabinet with a processing dialog collects
                        // in-progress documents to poll.
                        documentsInProgress = resultItems.Where(i => i.Document.IntellixTrust == (long) IntellixTrust.InProgress).ToList();
                    }
                }
            }

            // Runs even in Fields mode, but PrepareBlockItems only acts in Thumbnails mode. In
            // Fields mode the old blocks are left untouched.
            PrepareBlockItems();

            NotifyDataSetChanged();

            // Polling starts only when not reconnecting and logged in. Cancellation ends the loop
            // by an exception, which is swallowed here. In that case documentsInProgress keeps its
            // remaining items.
            if (!BaseActivity.isConnecting && Connector.Instance.IsLoggedIn && documentsInProgress != null && documentsInProgress.Count > 0)
            {
                intellixProgressCts = new CancellationTokenSource();
                var awaiter = UpdateIntellixProgress(intellixProgressCts.Token).GetAwaiter();
                awaiter.OnCompleted(() =>
                {
                    try
                    {
                        awaiter.GetResult();

                        documentsInProgress = null;
                    }
                    catch
                    {
                    }
                });
            }
        }

        /// <summary>
        /// Splits ResultsCount into full rows plus a partial row. Example: 7 results at 3 per row
        /// give (1,3), (4,6), (7,7). With 6 results and more on the server, the rows are (1,3),
        /// (4,6) and a (0,0) row whose first slot triggers the next chunk.
        /// </summary>
        private void PrepareBlockItems()
        {
            if (PresentationType == DialogPresentationTypeEnum.Thumbnails)
            {
                int count = iResultList.ResultsCount;
                if (blockItems == null)
                {
                    blockItems = new List<ResultBlockItem>();
                }
                else
                {
                    blockItems.Clear();
                }

                if (count > 0)
                {
                    int rowticks = count / itemsForRow;

                    for (int i = 0; i < rowticks; i++)
                    {
                        var from = i * itemsForRow + 1;
                        var to = from + (itemsForRow - 1);

                        blockItems.Add(new ResultBlockItem(from, to));
                    }

                    int rest = count % itemsForRow;

                    if (rest != 0)
                    {
                        var from = rowticks * itemsForRow + 1;
                        var to = from + (rest - 1);
                        blockItems.Add(new ResultBlockItem(from, to));
                    }
                    else
                    {
                        // ovo znaci da broj zapisa je djeljiv bez ostatka, pa je potreban zadnji blok koji radi download narednih
                        if (iResultList.HasMoreResults)
                        {
                            blockItems.Add(new ResultBlockItem(0, 0));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called on upload status changes. In Progress state only the matching row is refreshed.
        /// Any other status, or no match, rebuilds the whole list. Lists that are not file cabinets
        /// ignore the call.
        /// </summary>
        public void OnProgressUpdate(string id, UploadStatusEnum uploadStatus)
        {
            if (iResultList is FileCabinetWrapper fileCabinetWrapper)
            {
                ResultItem changedItem = null;

                if (uploadStatus == UploadStatusEnum.Progress)
                {
                    // Only the uploaded document items are in front
                    var uploadingItems = fileCabinetWrapper.Uploads.Count;

                    if (resultItems != null)
                    {
                        // GetRange needs resultItems to contain at least Uploads.Count items.
                        var uploads = resultItems.GetRange(0, uploadingItems);
                        changedItem = uploads.FirstOrDefault(r => r.Document.IsValid && r.Document.UploadTaskID != null && r.Document.UploadTaskID == id);
                    }
                }

                // If no uploading item matches (or the status is not Progress), the whole list is
                // rebuilt instead of refreshing one row.
                if (changedItem == null)
                {
                    Update();

                    return;
                }
                
                // In thumbnail mode the item index is divided by itemsForRow to get its row.
                // Example: item 4 with 2 per row is row 2.
                var index = PresentationType == DialogPresentationTypeEnum.Fields ? resultItems.IndexOf(changedItem) : resultItems.IndexOf(changedItem) / itemsForRow;

                if (index >= 0)
                {
                    NotifyItemChanged(index);
                }
            }
        }

        /// <summary>
        /// Every 10 seconds, reloads each tracked document still present in resultItems. When a
        /// document leaves the in-progress state, its fields are rebuilt and its position is
        /// refreshed. The loop iterates over a copy, so removing items during the pass is allowed.
        /// Cancelling the token ends the loop with an exception at the delay or the reload.
        /// </summary>
        private async Task UpdateIntellixProgress(CancellationToken token)
        {
            while (documentsInProgress.Count > 0)
            {
                await Task.Delay(10000, token);

                foreach (var dip in documentsInProgress.ToList())
                {
                    var index = resultItems.IndexOf(dip);
                    if (index >= 0)
                    {
                        await dip.Document.UpdateDocumentFromSelfRelationAsync(token);

                        if (dip.Document.IntellixTrust != (long) IntellixTrust.InProgress)
                        {
                            documentsInProgress.Remove(dip);

                            dip.FieldsFetched = true;
                            dip.Fields = dip.Document.CreateFields(intellixDialog);
                            NotifyItemChanged(index);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Safe to call when no poll is running; the null source is skipped.
        /// </summary>
        public void CancelIntellixInProgress()
        {
            intellixProgressCts?.Cancel();
            intellixProgressCts = null;
        }

        public override void OnAttachedToRecyclerView(RecyclerView recyclerView)
        {
            base.OnAttachedToRecyclerView(recyclerView);

            this.recyclerView = recyclerView;
        }

        /// <summary>
        /// Toggles between Fields and Thumbnails, then rebuilds. Update() fills blockItems for the
        /// thumbnail grid and redraws with the new view type.
        /// </summary>
        public void SwitchPresentationType()
        {
            PresentationType = PresentationType == DialogPresentationTypeEnum.Fields
                ? DialogPresentationTypeEnum.Thumbnails
                : DialogPresentationTypeEnum.Fields;
            Update();
        }

        public DialogPresentationTypeEnum PresentationType { get; private set; }

        /// <summary>
        /// Clicks are ignored for empty slots (-1), for uploads in progress, and without
        /// permission. For the two per-task workflows, the clicked task's rights replace the shared
        /// permission flag before the check.
        /// </summary>
        public void OnResultClick(int position)
        {
            if (position < 0)
            {
                return;
            }

            if (this.iResultList is WorkflowWrapper workflow)
            {
                if (workflow.Id == "SimpleTasks_Id" || workflow.Id == "WorkflowRequests_Id")
                {
                    this.hasFileCabinetPermission = workflow.Tasks[position].RequestTask.FileCabinet?.Rights.Contains(9) ?? false;
                }
            }

            if (hasFileCabinetPermission && resultItems[position].Document != null && resultItems[position].Document.UploadTaskID == null)
            {
                ResultClick?.Invoke(resultItems[position].Document, position);
            }
        }

        /// <summary>
        /// Toggles the card with a 250 ms animation and stores the new state in the item's
        /// Collapsed flag, which DisplayFields reads on the next bind. Collapsing replaces the
        /// third field with "..." only after 250 ms, so its text stays visible while the card
        /// shrinks.
        /// </summary>
        public void ExpandClick(ResultCardViewHolder viewHolder, int position)
        {
            if (resultItems[position].Collapsed)
            {
                int moreFieldsCount = resultItems[position].Fields.Count > 3 ? resultItems[position].Fields.Count - 3 : 0;
                int expandedHeight = collapsedItemHeight + moreFieldsCount * extraFieldHeight;

                viewHolder.Arrow.Animate().Rotation(180)
                    .SetDuration(250);

                viewHolder.ExpandView(expandedHeight, 250);
                viewHolder.Document_Field_3.SetText(resultItems[position].FieldValue(2), TextView.BufferType.Spannable);
            }
            else
            {
                viewHolder.Arrow.Animate().Rotation(0)
                    .SetDuration(250);

                viewHolder.CollapseView(collapsedItemHeight, 250);
                viewHolder.Document_Field_3.PostDelayed(() =>
                {
                    viewHolder.Document_Field_3.Text = "...";
                }, 250);
            }

            resultItems[position].Collapsed = !resultItems[position].Collapsed;
        }

        /// <summary>
        /// Positions past the list end are ignored. The upload is cancelled only if ShareHelper
        /// still tracks it under the document's UploadTaskID.
        /// </summary>
        public void OnCancelUploadClick(int position)
        {
            if (position < resultItems.Count)
            {
                var uploadTaskId = resultItems[position].Document.UploadTaskID;
                var upload = ShareHelper.Instance.File(uploadTaskId);
                upload?.Cancel();
            }
        }
    }
}
