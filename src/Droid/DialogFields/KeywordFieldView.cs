/*
 * Turns a dialog's keyword field into an editable list of chips, with a select list of server
 * entries and suggested keywords. Init reads the field definition and builds the chips, then wires
 * the chip container's focus, reload and text events to this view. Typing goes through the
 * ITextWatcher methods: BeforeTextChanged clears any shown error, and AfterTextChanged runs Check
 * and then UpdateSelectList. Check copies the last chip's edit text into a hidden ghost field so
 * the layout's length counter can be used, then checks that length, the mask and the required
 * flag. The Error flag, the underline drawable and the label colour are kept in step by Check,
 * ShowError and the focus handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using DocuWare.Platform.ServerClient;
using Google.Android.Material.TextField;
using Mobile4.Droid.Localization;
using Mobile4.PlatformWrappers;

namespace Mobile4.Droid.DialogFields
{
    public class KeywordFieldView : AbsSelectableFieldView, ITextWatcher
    {
        /// <summary>
        /// The hidden ghost field only mirrors the text of the last chip's edit box, so that
        /// errorLayout's counter measures it against the field length.
        /// </summary>
        TextView label;
        ChipView chipContainer;
        TextInputLayout errorLayout;
        TextInputEditText ghostField;
        View underline;

        string mask;
        string maskErrorText;
        /// <summary>
        /// Tracks the chip container's last reported focus so the underline is restyled only when
        /// focus really changes.
        /// </summary>
        bool hasFocus = false;
        ImageButton selectListButton;

        public KeywordFieldView(Context context) : base(context) { }

        /// <summary>
        /// Exposes the chip container's own list, so callers see later edits to the chips.
        /// </summary>
        public List<string> Keywords => this.chipContainer.Chips;

        /// <summary>
        /// Chips joined with ", ", for example ["A", "B"] gives "A, B".
        /// </summary>
        public override string StringValue => string.Join(", ", this.chipContainer.Chips);

        /// <summary>
        /// base.Init must run first, because the handlers below use members the base class holds,
        /// such as notEmpty, selectListManager and intellixLayout.
        /// </summary>
        internal override void Init(IDialogField iDialogField, ExtendedDialogTypes dialogType)
        {
            base.Init(iDialogField, dialogType);

            if (iDialogField.KeywordField == null)
            {
                throw new ArgumentException();
            }

            Inflate(this.Context, Resource.Layout.KeywordField, this);

            this.label = FindViewById<TextView>(Resource.Id.label);
            this.chipContainer = FindViewById<ChipView>(Resource.Id.chipContainer);
            this.selectListButton = FindViewById<ImageButton>(Resource.Id.selectListButton);
            this.underline = FindViewById<View>(Resource.Id.underline);
            this.errorLayout = FindViewById<TextInputLayout>(Resource.Id.errorLayout);
            this.ghostField = FindViewById<TextInputEditText>(Resource.Id.field);

            // The counter limit is the keyword field's Length; Check compares the last chip's text
            // against this same value.
            this.errorLayout.CounterEnabled = true;
            this.errorLayout.CounterMaxLength = iDialogField.KeywordField.Length;

            this.selectListButton.Click += (sender, e) =>
            {
                // Analytics are recorded only when the click opens the list, not when the list is
                // already showing.
                if (selectListManager == null || !selectListManager.IsShowing)
                {
                    AppCenterAnalytics.TrackEventReleaseOnly("Select list used", new Dictionary<string, string>() { { "Field type", "Keyword"} });
                } 

                OnSelectListClick(EventArgs.Empty);
            };

            if (iDialogField.NotEmpty)
            {
                // Required fields get " *" added to the label.
                this.label.Text = iDialogField.Label + " *";
            }
            else
            {
                this.label.Text = iDialogField.Label;
            }

            List<Chip> chips = new List<Chip>();

            if (!string.IsNullOrEmpty(iDialogField.KeywordField.SampleEditText))
            {
                chipContainer.SampleEditText = iDialogField.KeywordField.SampleEditText;
            }

            // Prefilled keywords are the starting chips; for Store and InfoDialog any stored
            // Keywords replace them completely.
            if (iDialogField.KeywordField.PrefilledValue.Count > 0)
            {
                foreach (var keyword in iDialogField.KeywordField.PrefilledValue)
                {
                    chips.Add(new Chip(keyword.Keyword));
                }
            }

            if (dialogType == ExtendedDialogTypes.Store || dialogType == ExtendedDialogTypes.InfoDialog)
            {
                if (iDialogField.KeywordField.Keywords.Count > 0)
                {
                    // Clearing keeps the prefilled chips out of the list when stored keywords
                    // exist, so the two sets are never mixed.
                    chips.Clear();
                    foreach (var keyword in iDialogField.KeywordField.Keywords)
                    {
                        chips.Add(new Chip(keyword.Keyword));
                    }
                }
            }

            if (iDialogField.ReadOnly)
            {
                this.chipContainer.ReadOnly = true;
                this.underline.SetBackgroundResource(Resource.Drawable.readonly_line);
            }

            // The watcher is attached before the chip list is loaded.
            this.chipContainer.TextWatcher = this;
            this.chipContainer.SetChipList(chips);

            this.mask = iDialogField.KeywordField.Mask;
            this.maskErrorText = iDialogField.KeywordField.MaskErrorText;

            // The server's select list type is cast straight onto the local enum, so the two enums
            // must keep the same numeric values.
            this.selectListType = (SelectListType)iDialogField.KeywordField.SelectListType;

            this.hasFocus = false;

            this.chipContainer.ChipFocusChanged += (sender, e) =>
            {
                // On gaining focus only the underline style changes; on losing focus the field is
                // validated with Check before the underline is picked.
                if (this.hasFocus != e.HasFocus)
                {
                    this.hasFocus = e.HasFocus;
                    if (this.hasFocus)
                    {
                        if (this.Error)
                        {
                            this.underline.SetBackgroundResource(Resource.Drawable.error_line_focused);
                        }
                        else
                        {
                            this.underline.SetBackgroundResource(Resource.Drawable.accent_line_focused);
                        }
                    }
                    else
                    {
                        Check();
                        if (this.Error)
                        {
                            this.underline.SetBackgroundResource(Resource.Drawable.error_line);
                        }
                        else
                        {
                            this.underline.SetBackgroundResource(Resource.Drawable.accent_line);
                        }
                    }
                }
            };

            // After the chips reload, the suggestion marker is recomputed and the ghost field is
            // synced with the new last chip. Any failure to find that chip's edit box is
            // swallowed, so the select list is still dismissed.
            this.chipContainer.OnReloaded += (sender, e) =>
            {
                try
                {
                    if (this.intellixLayout != null)
                    {
                        this.intellixLayout.Visibility = IsIntellixSuggestion() ? ViewStates.Visible : ViewStates.Invisible;
                    }

                    View lastchip = this.chipContainer.GetChildAt(this.chipContainer.ChildCount - 1);
                    EditText etLastChip = lastchip.FindViewById<EditText>(Resource.Id.Edit);
                    this.ghostField.Text = etLastChip.Text;
                }
                catch { }

                this.DismissSelectList();
            };

            if (iDialogField.ReadOnly || !iDialogField.HasSelectList)
            {
                this.selectListButton.Visibility = ViewStates.Gone;
            }

            // The suggestion marker is rechecked on every chip text change, not only when a whole
            // chip is added.
            chipContainer.OnChipTextChanged += (sender, e) =>
            {
                if (this.intellixLayout != null)
                {
                    this.intellixLayout.Visibility = IsIntellixSuggestion() ? ViewStates.Visible : ViewStates.Invisible;
                }
            };
        }

        /// <summary>
        /// Only committed chips count; text typed in the edit box does not make the field
        /// non-empty.
        /// </summary>
        public override bool HasValue()
        {
            return chipContainer.Chips.Count > 0;
        }

        public override void Check()
        {
            this.Error = false;
            // The last child of the chip container is taken to be the edit chip holding the text
            // being typed.
            View lastchip = this.chipContainer.GetChildAt(this.chipContainer.ChildCount - 1);
            EditText etLastChip = lastchip.FindViewById<EditText>(Resource.Id.Edit);
            this.ghostField.Text = etLastChip.Text;

            if (this.HasValue())
            {
                // Too-long text gets a blank message so the layout enters its error state without
                // a text; the mask is not checked in that case.
                if (etLastChip.Text.Length > this.errorLayout.CounterMaxLength)
                {
                    ShowError(" ");
                }
                else
                {
                    if (!string.IsNullOrEmpty(mask))
                    {
                        // The mask is used as a raw regular expression anchored at both ends. For
                        // example, mask "[0-9]{3}" accepts the chip "123" but rejects "12a" and
                        // "1234".
                        foreach (string chip in chipContainer.Chips)
                        {
                            Regex regex = new Regex("^" + mask + "$");
                            if (!regex.IsMatch(chip))
                            {
                                ShowError(maskErrorText);
                            }
                        }
                    }
                }
            }
            else if (this.notEmpty)
            {
                ShowError(StringResources.field_empty_error);
            }

            // The container's error state mirrors the result so the chips can be drawn in error
            // style too.
            this.chipContainer.Error = this.Error;

            if (!this.Error)
            {
                this.errorLayout.Error = null;
                this.label.SetTextColor(AbsFieldView.readOnlyColor);

                if (this.hasFocus)
                {
                    this.underline.SetBackgroundResource(Resource.Drawable.accent_line_focused);
                }
                else
                {
                    this.underline.SetBackgroundResource(Resource.Drawable.accent_line);
                }
            }
            else
            {
                if (this.hasFocus)
                {
                    this.underline.SetBackgroundResource(Resource.Drawable.error_line_focused);
                }
                else
                {
                    this.underline.SetBackgroundResource(Resource.Drawable.error_line);
                }
            }
        }

        internal override View AnchorView => this.chipContainer;

        internal override View SelectListButton => this.selectListButton;

        internal override bool ShowFiltering => this.iDialogField.KeywordField.AllowFiltering && this.selectListType != SelectListType.ListOnly;

        /// <summary>
        /// Runs only while the select list is showing. async void lets the text watcher fire it
        /// without waiting; errors are caught below instead of reaching the caller.
        /// </summary>
        internal override async void UpdateSelectList()
        {
            if (selectListManager != null && selectListManager.IsShowing)
            {
                base.UpdateSelectList();

                if (chipContainer.Text.Length > 0)
                {
                    // The server prefix is the typed text followed by "*".
                    this.expression.ValuePrefix = chipContainer.Text + "*";
                }
            
                try
                {
                    // ConfigureAwait(true) resumes on the captured context, which the view and
                    // select list updates after the await depend on.
                    var entries = await this.iDialogField.GetSelectListEntriesAsync<string>(this.expression, this.tokenSource.Token).ConfigureAwait(true);

                    // Collect the suggested keywords
                    List<string> textSuggestions = new List<string>();
                    // Only suggestions that are string lists are used, and empty keywords and ones
                    // already collected are skipped.
                    this.suggestions?.ForEach(s =>
                    {
                        if (s != null && s is List<string> list)
                        {
                            textSuggestions.AddRange(list.Where(k => !string.IsNullOrEmpty(k) && !textSuggestions.Contains(k)));
                        }
                    });

                    // Remove the existing keywords from suggestions and entries
                    List<string> currentKeywords = this.Keywords;
                    if (currentKeywords != null && currentKeywords.Count > 0)
                    {
                        // Each pass removes at most one entry and one suggestion that match any
                        // current keyword, ignoring case. For keywords ["a","B"] and entries
                        // ["b","x","A"], the first pass removes "b", the second "A", leaving
                        // ["x"].
                        currentKeywords.ForEach(k =>
                        {
                            string e = entries.FirstOrDefault(e => currentKeywords.Any(c => c.Equals(e, StringComparison.InvariantCultureIgnoreCase)));
                            if (e != null)
                                entries.Remove(e);

                            string t = textSuggestions.FirstOrDefault(t => currentKeywords.Any(c => c.Equals(t, StringComparison.InvariantCultureIgnoreCase)));
                            if (t != null)
                                textSuggestions.Remove(t);
                        });
                    }

                    selectListManager.Refresh(entries, textSuggestions);
                }
                catch (Exception ex)
                {
                    // On a failed fetch the list is closed before the exception is handed to the
                    // shared handler.
                    this.DismissSelectList();
                    ExceptionHandler.Handle(ex);
                }
            }
        }

        protected override void OnEntrySelected(string entry)
        {
            // The chosen entry replaces the edit chip's text; it is not added as a separate chip
            // here.
            this.chipContainer.Text = entry;
            if (this.intellixLayout != null)
            {
                this.intellixLayout.Visibility = IsIntellixSuggestion() ? ViewStates.Visible : ViewStates.Invisible;
            }
        }

        #region ITextWatcher implementation

        public void AfterTextChanged(IEditable s)
        {
            // An empty edit box is shown in italics; BeforeTextChanged switches back to normal
            // style when typing starts.
            if (this.chipContainer.Text.Length == 0)
            {
                this.chipContainer.SetTypefaceStyle(TypefaceStyle.Italic);
            }

            this.Check();

            this.UpdateSelectList();
        }

        public void BeforeTextChanged(Java.Lang.ICharSequence s, int start, int count, int after)
        {
            this.chipContainer.SetTypefaceStyle(TypefaceStyle.Normal);

            // Any error is cleared as soon as the user edits, and the focused accent underline is
            // shown until the next Check.
            if (this.Error)
            {
                this.Error = false;
                this.chipContainer.Error = false;
                this.errorLayout.Error = null;
                this.label.SetTextColor(AbsFieldView.readOnlyColor);
                this.underline.SetBackgroundResource(Resource.Drawable.accent_line_focused);
            }
        }

        public void OnTextChanged(Java.Lang.ICharSequence s, int start, int before, int count)
        {
        }

        #endregion

        /// <summary>
        /// True only when there are suggestions and chips, and every chip matches a string in the
        /// suggestion lists, ignoring case. With suggestions [["Invoice","Tax"]], chips ["invoice"]
        /// gives true, while ["invoice","Other"] gives false.
        /// </summary>
        private bool IsIntellixSuggestion()
        {
            if (this.suggestions != null && this.suggestions.Count > 0 && this.chipContainer.Chips != null && this.chipContainer.Chips.Count > 0)
            {
                List<string> keywords = new List<string>();
                foreach (var s in suggestions)
                {
                    if (s is List<string> suggestion)
                    {
                        keywords.AddRange(suggestion);
                    }
                }

                return this.chipContainer.Chips.Where(c => !keywords.Any(k => k.Equals(c, StringComparison.InvariantCultureIgnoreCase))).Count() == 0;
            }

            return false;
        }

        /// <summary>
        /// Sets the flag, label colour and message only; the underline is restyled afterwards by
        /// Check.
        /// </summary>
        void ShowError(string message)
        {
            this.Error = true;

            this.label.SetTextColor(AbsFieldView.errorColor);
            this.errorLayout.Error = message;
        }
    }
}
