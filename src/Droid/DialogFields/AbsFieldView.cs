/*
 * Base view for one field of a dialog form, built on a RelativeLayout. Init must run first: it
 * copies the field's name, required flag and dialog type from the IDialogField and applies the
 * shared size and padding. For fields whose Confidence is not NotVerified, it also converts the
 * field's suggestions into plain values. Subclasses supply the value, HasValue and the validation
 * in Check, which runs when OnFocusChange reports lost focus. Touches raise Touched, and
 * ShowConfidence tints the intellix_layout child by confidence in Store dialogs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using DocuWare.Platform.ServerClient;
using Mobile4.PlatformWrappers;

namespace Mobile4.Droid.DialogFields
{
    public abstract class AbsFieldView : RelativeLayout, View.IOnFocusChangeListener, INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// Raised by OnPropertyChanged; the Error setter is the only caller here.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised from OnInterceptTouchEvent, before any child gets the touch.
        /// </summary>
        public event EventHandler Touched;

        protected bool error;
        /// <summary>
        /// Copied from IDialogField.NotEmpty in Init so subclasses can use it in Check.
        /// </summary>
        protected bool notEmpty;

        private string dbFieldName;

        /// <summary>
        /// Shared by every field view and set once in the static constructor from the activity
        /// current at that moment; it is not recomputed if the activity or density changes later.
        /// </summary>
        protected static int minimumHeight;
        protected static int paddingHorizontal;

        public static Android.Graphics.Color readOnlyColor;
        public static Android.Graphics.Color errorColor;

        /// <summary>
        /// Minimum field height in dp; the static constructor converts it to pixels.
        /// </summary>
        private static readonly int field_height = 88;

        protected ExtendedDialogTypes dialogType;
        protected IDialogField iDialogField;
        protected View intellixLayout;
        /// <summary>
        /// Stays null unless Init saw a confidence other than NotVerified; otherwise it holds one
        /// converted entry per suggestion of a handled field type.
        /// </summary>
        protected List<object> suggestions;

        #endregion

        #region Constructors

        protected AbsFieldView(Context context) : base(context) { }

        static AbsFieldView()
        {
            // This runs when the type is first used, so BaseActivity.CurrentActivity must already
            // be set at that point or these lookups get no usable context.
            minimumHeight = (int)Util.Util.PxFromDp(BaseActivity.CurrentActivity, field_height);
            paddingHorizontal = (int)Util.Util.PxFromDp(BaseActivity.CurrentActivity, 16);

            readOnlyColor = new Android.Graphics.Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.text_color_fade));
            errorColor = new Android.Graphics.Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.colorAccent));
        }

        #endregion

        #region Properties

        public abstract string StringValue { get; }

        public bool Error
        {
            get { return error; }
            set
            {
                // PropertyChanged fires only on a real change, so setting the same value again
                // notifies nobody; CallerMemberName makes the property name "Error".
                if (error != value)
                {
                    error = value;
                    OnPropertyChanged();
                }
            }
        }
        public string DBFieldName { get { return dbFieldName; } }
        public virtual bool IsDynamicValue { get { return false; } }

        public ExtendedDialogTypes DialogType { get { return dialogType; } }
        #endregion

        #region Methods

        public abstract bool HasValue();

        public abstract void Check();

        /// <summary>
        /// Subclasses override this and call the base first, because they rely on iDialogField,
        /// dialogType and suggestions being set.
        /// </summary>
        internal virtual void Init(IDialogField iDialogField, ExtendedDialogTypes dialogType)
        {
            Focusable = true;
            FocusableInTouchMode = true;

            this.dialogType = dialogType;

            // The check comes after dialogType is stored, so a null field throws ArgumentException
            // with dialogType already set and everything else untouched.
            if (iDialogField == null)
                throw new ArgumentException();
            this.iDialogField = iDialogField;
            dbFieldName = iDialogField.Name;

            notEmpty = iDialogField.NotEmpty;

            SetMinimumHeight(minimumHeight);
            SetMinimumWidth(-1);
            SetPadding(paddingHorizontal, 0, paddingHorizontal, 0);

            // If the field is a SuggestedTextField
            if ((IntellixFieldTrust)iDialogField.Confidence != IntellixFieldTrust.NotVerified)
            {
                suggestions = new List<object>();
                // Each suggestion becomes one entry whose type depends on the field type: a string
                // for Text and Memo, a boxed number or null for the numeric types, a list of
                // keyword strings for Keyword, and a DateTime or null for the date types. Other
                // field types add nothing, so the list can be shorter than Suggestions.
                iDialogField.Suggestions.ToList().ForEach(v =>
                {
                    switch (iDialogField.FieldType)
                    {
                        case DialogFieldTypeEnum.Text:
                        case DialogFieldTypeEnum.Memo:
                            suggestions.Add(v.String);
                            break;
                        case DialogFieldTypeEnum.Numeric:
                        case DialogFieldTypeEnum.Decimal:
                        case DialogFieldTypeEnum.Integer:
                            suggestions.Add(v.Numeric.HasValue ? (object)v.Numeric.Value : null);
                            break;
                        case DialogFieldTypeEnum.Keyword:
                            suggestions.Add(v.Keywords.Select(k => k.Keyword).ToList());
                            break;
                        case DialogFieldTypeEnum.DateTime:
                        case DialogFieldTypeEnum.Date:
                            suggestions.Add(v.DateTime.HasValue ? (object)v.DateTime.Value : null);
                            break;
                    }
                });
            }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region View.IOnFocusChangeListener

        /// <summary>
        /// Losing focus is the moment validation runs; gaining focus does nothing.
        /// </summary>
        public void OnFocusChange(View v, bool hasFocus)
        {
            if (!hasFocus)
                Check();
        }

        #endregion

        /// <summary>
        /// For selectable fields, Touched is held back while their select list is open, so touches
        /// inside the open list do not count as touches on the field. The base result is returned,
        /// so interception itself is unchanged.
        /// </summary>
        public override bool OnInterceptTouchEvent(MotionEvent ev)
        {
            if (this is AbsSelectableFieldView asfv)
            {
                if (!asfv.IsSelectListShowing)
                    this.Touched?.Invoke(this, EventArgs.Empty);
            }
            else
                this.Touched?.Invoke(this, EventArgs.Empty);
            return base.OnInterceptTouchEvent(ev);
        }

        internal void ShowConfidence()
        {
            // Only fields that carry a confidence and appear in a Store dialog get a tint.
            // FindViewById searches this view and its children.
            if ((IntellixFieldTrust)iDialogField.Confidence != IntellixFieldTrust.NotVerified && dialogType == ExtendedDialogTypes.Store)
            {
                intellixLayout = FindViewById(Resource.Id.intellix_layout);
                if (intellixLayout != null)
                {
                    switch ((IntellixFieldTrust)iDialogField.Confidence)
                    {
                        // Any confidence other than the three named colours clears the tint to
                        // transparent. Unlike errorColor, these colours are resolved on every
                        // call.
                        default:
                            intellixLayout.SetBackgroundColor(Android.Graphics.Color.Transparent);
                            break;
                        case IntellixFieldTrust.Red:
                            intellixLayout.SetBackgroundColor(new Android.Graphics.Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.colorAccent)));
                            break;
                        case IntellixFieldTrust.Yellow:
                            intellixLayout.SetBackgroundColor(new Android.Graphics.Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.intellix_yellow)));
                            break;
                        case IntellixFieldTrust.Green:
                            intellixLayout.SetBackgroundColor(new Android.Graphics.Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.intellix_green)));
                            break;
                    }
                }

            }
        }
        #endregion
    }
}
