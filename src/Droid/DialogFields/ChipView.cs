/*
 * Chip is one editable text item that keeps the value it started with. ChipView is a wrapping
 * ViewGroup that draws the adapter's chips in order and treats the last chip, whose Text is null,
 * as an inline text editor. SetChipList and RemoveChip make sure there is always such a last chip,
 * which is why Count() is the adapter count minus one. Refresh rebuilds every child view from the
 * adapter and wires delete, click, focus and Done actions. OnMeasure flows the children left to
 * right, wraps them into lines and records each line's height. OnLayout replays those same wrap
 * decisions to place the children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Mobile4.Droid.DialogFields
{
    public class Chip
    {
        /// <summary>
        /// The text the chip was created with. A null value marks a chip that began empty, which
        /// the Done handler in Refresh treats differently when the chip is cleared.
        /// </summary>
        private string initialValue;
        private string text;

        public Chip(string text)
        {
            this.initialValue = text;
            this.text = text;
        }

        public string InitialValue
        {
            get { return initialValue; }
            set { initialValue = value; }
        }

        public string Text
        {
            get { return text; }
            set { text = value; }
        }
    }

    public class ChipView : ViewGroup, View.IOnClickListener, global::Android.Text.ITextWatcher
    {
        #region Fields

        private ChipViewAdapter adapter;
        /// <summary>
        /// Filled by OnMeasure with one entry per laid-out line and read in the same order by
        /// OnLayout. The two passes must wrap the same way, or OnLayout indexes past the end of
        /// this list.
        /// </summary>
        private List<int> lineHeightList;

        /// <summary>
        /// The EditText inside the last child view. Refresh sets it only when ReadOnly is false, so
        /// in read-only mode it stays null and Text returns an empty string.
        /// </summary>
        EditText fieldEdit;
        /// <summary>
        /// 64 dp, converted to pixels, subtracted from the line width to cap how wide a chip's name
        /// may grow.
        /// </summary>
        int chipMarginRight;

        /// <summary>
        /// 32 dp, converted to pixels; the editor's minimum width never drops below this.
        /// </summary>
        int editMinimunWidth;

        public event EventHandler<global::Android.Views.View.FocusChangeEventArgs> ChipFocusChanged;
        public event EventHandler OnReloaded;
        public event EventHandler OnChipTextChanged;
        #endregion

        #region Constructors

        public ChipView(Context context) : base(context)
        {
            Init(context);
        }

        public ChipView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Init(context);
        }


        private void Init(Context context)
        {
            this.lineHeightList = new List<int>();
            this.adapter = new ChipViewAdapter(context);

            chipMarginRight = (int)Util.Util.PxFromDp(this.Context, 64);

            editMinimunWidth = (int)Util.Util.PxFromDp(this.Context, 32);
        }
        #endregion

        #region Properties

        public string SampleEditText { get; set; }
        public bool ReadOnly { get; set; }
        public bool Error { get; set; }

        public global::Android.Text.ITextWatcher TextWatcher { get; set; }
        #endregion

        #region Methods

        /// <summary>
        /// This changes the caller's list by appending the empty editor chip. Refresh is then
        /// called with its default, so the editor requests focus.
        /// </summary>
        public void SetChipList(List<Chip> chipList)
        {
            chipList.Add(new Chip(null));
            adapter.SetChipList(chipList);

            Refresh();
        }

        /// <summary>
        /// Empty and null texts are skipped, so the editor chip and any chip cleared to "" never
        /// appear in the result.
        /// </summary>
        public List<string> Chips
        {
            get
            {
                List<string> chips = new List<string>();
                foreach (Chip chip in adapter.GetChipList())
                    if (!string.IsNullOrEmpty(chip.Text))
                        chips.Add(chip.Text);

                return chips;
            }
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            // MeasureChildren runs after the base measure, so MeasuredWidth holds this view's own
            // width and every child already has a measured size for the loop to read.
            base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
            this.MeasureChildren(widthMeasureSpec, heightMeasureSpec);

            int width = MeasuredWidth;
            int height = PaddingTop + PaddingBottom;
            int lineHeight = 0;

            int paddingLeft = PaddingLeft;

            lineHeightList.Clear();

            var childCount = ChildCount;
            for (int i = 0; i < childCount; i++)
            {
                global::Android.Views.View childView = GetChildAt(i);
                MarginLayoutParams lp = (MarginLayoutParams)childView.LayoutParameters;

                // True only for the last child, the editor, which closes the final line and gets
                // its width limits set here.
                var canfit = i == childCount - 1;

                // A hidden last child still records the current line, so the list keeps one entry
                // per line.
                if (childView.Visibility == ViewStates.Gone)
                {
                    if (canfit)
                    {
                        lineHeightList.Add(lineHeight);
                    }
                    continue;
                }

                if (canfit)
                {
                    var widthAvailable = (width - (lp.LeftMargin + lp.RightMargin));

                    var lineWidthForEditor = widthAvailable;
                    // Example: width 400, PaddingLeft 16, no margins and more than one child gives
                    // widthAvailable 400 and an editor minimum of 384. Any result below
                    // editMinimunWidth is raised to it, and the maximum width is always
                    // widthAvailable.
                    if (childCount > 1 && width > paddingLeft + editMinimunWidth)
                        lineWidthForEditor -= paddingLeft;
                    if (lineWidthForEditor < editMinimunWidth)
                        lineWidthForEditor = editMinimunWidth;

                    // These limits are set after the children were measured, so they do not change
                    // the sizes read in this pass.
                    var fieldEdit = childView.FindViewById<EditText>(Resource.Id.Edit);
                    fieldEdit.SetMinimumWidth(lineWidthForEditor);
                    fieldEdit.SetMaxWidth(widthAvailable);
                }

                int childWidth = childView.MeasuredWidth + lp.LeftMargin + lp.RightMargin;
                int childHeight = childView.MeasuredHeight + lp.TopMargin + lp.BottomMargin;
                // lineHeight is a running maximum that is not reset when a line wraps, so each
                // recorded line height also covers the heights seen on earlier lines.
                lineHeight = Math.Max(lineHeight, childHeight);
                // A child wider than the view widens the measured width, so the result can be
                // larger than the width this view was given.
                if (childWidth > width)
                {
                    width = childWidth;
                }

                if (!canfit)
                {
                    var chipName = childView.FindViewById<TextView>(Resource.Id.name);
                    chipName.SetMaxWidth(width - chipMarginRight);
                }

                // Example: width 250, no padding, three 100-px chips. The first two fill 0–200;
                // the third would end at 300, so a line height is recorded and the cursor restarts
                // at 100.
                if (paddingLeft + childWidth + this.PaddingRight > width)
                {//unable to fit on this line
                    lineHeightList.Add(lineHeight);
                    paddingLeft = this.PaddingLeft + childWidth;
                }
                else //can fit this line
                {
                    paddingLeft += childWidth;
                }

                if (canfit)
                {
                    lineHeightList.Add(lineHeight);
                }
            }

            foreach (var size in lineHeightList)
                height += size;

            // The height is the vertical padding plus the sum of the recorded line heights.
            SetMeasuredDimension(width, height);
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            if (adapter != null)
            {
                int width = MeasuredWidth;
                int paddingLeft = PaddingLeft;

                var childCount = ChildCount;
                var lineindex = 0;
                // Layout starts on the first recorded line and moves to the next entry at each
                // wrap, making the same fit test as OnMeasure.
                var lineHeight = lineHeightList.Count > 0 ? lineHeightList[lineindex] : 0;

                int paddingTop = PaddingTop;
                for (int i = 0; i < childCount; i++)
                {
                    Chip chip = adapter.GetChipList()[i];

                    global::Android.Views.View childView = GetChildAt(i);
                    MarginLayoutParams lp = (MarginLayoutParams)childView.LayoutParameters;
                    if (childView.Visibility == ViewStates.Gone)
                    { continue; }

                    int childWidth = childView.MeasuredWidth + lp.LeftMargin + lp.RightMargin;
                    int childHeight = childView.MeasuredHeight + lp.TopMargin + lp.BottomMargin;

                    // The same widening as in OnMeasure, so the wrap decisions below match the
                    // ones that built lineHeightList.
                    if (childWidth > width)
                    {
                        width = childWidth;
                    }
                    if (paddingLeft + childWidth + this.PaddingRight > width)
                    {//unable to fit on this line, break
                        paddingTop += lineHeight;
                        lineindex++;
                        lineHeight = lineHeightList[lineindex];
                        paddingLeft = this.PaddingLeft + childWidth;
                    }
                    else
                    {
                        paddingLeft += childWidth;
                    }
                    // paddingLeft now marks the right edge of the child's slot, so the left edge
                    // is that edge minus the child's width; margins are then taken off both sides.
                    var cl = paddingLeft - childWidth;
                    var ct = paddingTop;
                    childView.Layout(cl + lp.LeftMargin, ct + lp.TopMargin,
                                    paddingLeft - lp.RightMargin, ct + childHeight - lp.BottomMargin);

                    // When editable, the listener is set again on every layout pass, so OnClick
                    // receives the child view that was tapped.
                    if (!ReadOnly)
                        childView.SetOnClickListener(this);
                }
            }
        }

        #region OnClickListener OnFocusListener

        public void OnClick(global::Android.Views.View view)
        {
            // A child's index matches its chip's index because Refresh adds the views in adapter
            // order.
            int index = this.IndexOfChild(view);

            Chip chipToEdit = adapter.GetChipList().ElementAt(index);
            // The editor chip's Text is null, so tapping the editor does nothing here.
            if (chipToEdit.Text != null)
            {
                #region Edit
                Chip lastChip = adapter.GetLastChip();
                string text = lastChip.Text;
                // If the editor is empty, the tapped chip's text and starting value move into the
                // editor and the chip is removed. Otherwise a copy of the tapped chip is added
                // through the adapter and the original removed; after Refresh, the last chip in
                // the list is the one shown as the editor.
                if (string.IsNullOrEmpty(text))
                {
                    lastChip.Text = chipToEdit.Text;
                    lastChip.InitialValue = chipToEdit.InitialValue;
                    this.Remove(chipToEdit);
                }
                else
                {
                    Chip newChip = new Chip(chipToEdit.InitialValue);
                    newChip.Text = chipToEdit.Text;
                    this.Add(newChip);
                    this.Remove(chipToEdit);
                }

                this.Refresh();

                // After the views are rebuilt, listeners get a focus-gained event and the keyboard
                // opens, so the moved text can be edited at once.
                TriggerFocus();

                ((BaseActivity)BaseActivity.CurrentActivity).OpenKeyboard();
                #endregion
            }
        }

        #endregion

        /// <summary>
        /// Rebuilds every child view. The old editor's focus handler is removed first so an
        /// EditText that is being discarded no longer forwards focus events.
        /// </summary>
        public void Refresh(bool requestFocus = true)
        {
            if (adapter != null)
            {
                if (this.fieldEdit != null)
                    this.fieldEdit.FocusChange -= OnFocusChange;

                this.RemoveAllViews();

                // Count() + 1 equals the adapter count, so every chip is visited, and index
                // Count() is the editor.
                for (int i = 0; i < Count() + 1; i++)
                {
                    Chip chip = adapter.GetChipList()[i];
                    global::Android.Views.View view = adapter.GetView(this, i, this.ReadOnly);

                    if (view != null)
                    {
                        if (!ReadOnly)
                        {
                            if (i != Count())
                            {
                                ImageButton deleteIcon = view.FindViewById<ImageButton>(Resource.Id.deleteChip);

                                // chip is declared inside the loop, so each delete handler removes
                                // its own chip.
                                deleteIcon.Click += (sender, e) =>
                                {
                                    RemoveChip(chip);
                                };
                            }

                            if (i == Count())
                            {
                                fieldEdit = view.FindViewById<EditText>(Resource.Id.Edit);
                                // The hint text is shown in italics only while the editor is
                                // empty.
                                if (!string.IsNullOrEmpty(this.SampleEditText))
                                {
                                    fieldEdit.Hint = this.SampleEditText;
                                    if (fieldEdit.Text.Length == 0)
                                        fieldEdit.SetTypeface(null, TypefaceStyle.Italic);
                                }

                                if (requestFocus)
                                    fieldEdit.RequestFocus();

                                fieldEdit.FocusChange += OnFocusChange;

                                if (this.TextWatcher != null)
                                    fieldEdit.AddTextChangedListener(this.TextWatcher);
                                fieldEdit.AddTextChangedListener(this);

                                // Done does nothing while Error is set. With empty text, a chip
                                // that started empty only closes the keyboard, while a cleared
                                // chip is removed. With text, a new empty chip is added and the
                                // views rebuilt, so the typed chip is no longer the last one.
                                fieldEdit.EditorAction += (sender, e) =>
                                {
                                    if (e.ActionId == Android.Views.InputMethods.ImeAction.Done)
                                    {
                                        if (!Error)
                                        {
                                            if (string.IsNullOrEmpty(chip.Text))
                                            {
                                                if (chip.InitialValue == null)
                                                    ((BaseActivity)BaseActivity.CurrentActivity).CloseKeyboard();
                                                else
                                                    RemoveChip(chip);
                                            }
                                            else
                                            {
                                                Add(new Chip(null));
                                                Refresh();
                                                TriggerFocus();
                                            }
                                        }
                                    }
                                };
                            }

                        }
                        AddView(view);
                    }
                }

                this.Invalidate();

                // Raised after the new views are attached and invalidated, so listeners see the
                // rebuilt children.
                if (OnReloaded != null)
                    OnReloaded(this, new EventArgs());
            }
        }

        private void TriggerFocus()
        {
            if (ChipFocusChanged != null)
            {
                var e = new Android.Views.View.FocusChangeEventArgs(true);
                this.ChipFocusChanged(this, e);
            }
        }

        private void OnFocusChange(object sender, global::Android.Views.View.FocusChangeEventArgs e)
        {
            if (ChipFocusChanged != null)
                ChipFocusChanged(sender, e);
        }

        private void RemoveChip(Chip chip)
        {
            // Checked before Remove, because after the removal a different chip is last.
            bool wasEditor = chip == adapter.GetLastChip();
            Remove(chip);
            // Adding a fresh editor chip here keeps the rule that the list ends with an empty
            // editor, whether the list became empty or the editor itself was deleted.
            if (adapter.Count() == 0 || wasEditor)
                Add(new Chip(null));
            // Focus is requested again only if the old editor had it, so deleting a chip does not
            // move focus into the field.
            Refresh(fieldEdit.HasFocus);
        }

        public void Add(Chip chip)
        {
            adapter.Add(chip);
        }

        public void Remove(Chip chip)
        {
            adapter.Remove(chip);
        }

        public bool Exists(string email)
        {
            return adapter.Exists(email);
        }

        /// <summary>
        /// The trailing editor chip is not counted, so a list holding only the editor returns 0.
        /// </summary>
        public int Count()
        {
            return adapter.Count() - 1;
        }

        public string Text
        {
            get
            {
                return fieldEdit == null
                    ? string.Empty
                    : fieldEdit.Text;
            }
            // fieldEdit is used directly, so this needs an earlier editable Refresh. The text goes
            // into the current editor, then a new empty chip is appended and the views are
            // rebuilt, keeping the editor's focus state.
            set
            {
                fieldEdit.Text = value;
                this.Add(new Chip(null));
                this.Refresh(fieldEdit.HasFocus);
                TriggerFocus();
            }
        }

        public void SetTypefaceStyle(TypefaceStyle style)
        {
            // The typeface is reset only when the style actually differs, which avoids needless
            // changes on every call.
            if (fieldEdit.Typeface == null || fieldEdit.Typeface.Style != style)
                fieldEdit.SetTypeface(null, style);
        }

        public bool IsFocused { get { return fieldEdit != null ? fieldEdit.HasFocus : false; } }

        protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams()
        {
            // -2 is WRAP_CONTENT. All three overrides produce MarginLayoutParams, so the casts in
            // OnMeasure and OnLayout succeed.
            return new MarginLayoutParams(-2, -2);
        }

        protected override ViewGroup.LayoutParams GenerateLayoutParams(ViewGroup.LayoutParams p)
        {
            return new MarginLayoutParams(p);
        }

        public override ViewGroup.LayoutParams GenerateLayoutParams(IAttributeSet attrs)
        {
            return new MarginLayoutParams(this.Context, attrs);
        }


        /// <summary>
        /// Raised after every edit in the editor, since Refresh registers this view as its text
        /// watcher.
        /// </summary>
        public void AfterTextChanged(IEditable s)
        {
            if (OnChipTextChanged != null)
                OnChipTextChanged(this, new EventArgs());
        }

        public void BeforeTextChanged(Java.Lang.ICharSequence s, int start, int count, int after)
        { }

        public void OnTextChanged(Java.Lang.ICharSequence s, int start, int before, int count)
        { }
        #endregion
    }
}
