/*
 * Edits one text dialog field and offers select-list and Intellix suggestions while the user
 * types. Init sets the label, hint and initial text, the length counter, password input and mask,
 * then registers the view as its own text watcher and focus listener. Each edit runs
 * BeforeTextChanged, which clears italics and any error, then AfterTextChanged, which updates the
 * Intellix indicator and refreshes the select list with the typed text as a prefix. Check
 * validates length, then the mask, then emptiness, and shows at most one error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Android.Graphics;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using DocuWare.Platform.ServerClient;
using Google.Android.Material.TextField;
using Mobile4.PlatformWrappers;
using Mobile4.Droid.Localization;
using Mobile4.Droid.Util;
using static Xamarin.Essentials.Permissions;

namespace Mobile4.Droid.DialogFields
{
	public class TextFieldView: AbsSelectableFieldView, ITextWatcher
	{
		private TextInputEditText field;
		private TextInputLayout layout;
		private TextView label;
		private string mask;
		private string maskErrorText;
		private string sampleEditText;
		private ImageButton selectListButton;
        //Value, which will be used as preset value for padding of counter
        static private readonly int paddingCounter = (int)Util.Util.PxFromDp(BaseActivity.CurrentActivity, 4);
		private bool isAutoNumber;

		public TextFieldView(Android.Content.Context context) : base(context)
		{
		}

		public string Text => this.field.Text;

		public override bool IsDynamicValue => isAutoNumber;

		public override string StringValue => this.field.Text;

		internal override void Init(IDialogField iDialogField, ExtendedDialogTypes dialogType)
		{
			base.Init(iDialogField, dialogType);
			if (iDialogField.TextField == null)
			{
				throw new ArgumentException();
			}

			Inflate(Context, Resource.Layout.dialog_text, this);
			label = FindViewById<TextView>(Resource.Id.label);
			layout = FindViewById<TextInputLayout>(Resource.Id.layout);
			field = FindViewById<TextInputEditText>(Resource.Id.field);
			selectListButton = FindViewById<ImageButton>(Resource.Id.selectListButton);

			var divider = FindViewById<View>(Resource.Id.divider);

			selectListButton.Click += (sender, e) =>
			{
				// Tracks usage only when the tap opens the list, not when it closes an open one.
				if (selectListManager == null || !selectListManager.IsShowing)
				{
                    AppCenterAnalytics.TrackEventReleaseOnly("Select list used",
                        new Dictionary<string, string>()
                        {
                            { "Field type", "Text" }
                        }
                    );
				}
				OnSelectListClick(EventArgs.Empty);
			};

			if (iDialogField.NotEmpty)
			{
				label.Text = iDialogField.Label + " *";
			}
			else if (iDialogField.Name == TaskFormFieldWrapper.RequestCommentField_Id)
			{
				label.Text = StringResources.comment;
			}
			else
			{
				label.Text = iDialogField.Label;
			}

			var samplePreset = !string.IsNullOrEmpty(iDialogField.TextField.SampleEditText);
			if (samplePreset)
			{
				sampleEditText = iDialogField.TextField.SampleEditText;
				field.Hint = sampleEditText;
			}
            
            if (!String.IsNullOrEmpty(iDialogField.TextField.PrefilledValue))
                field.Text = iDialogField.TextField.PrefilledValue;
            
			// For Store and info dialogs a non-empty current text overrides the prefilled value
			// set just above.
			if (dialogType == ExtendedDialogTypes.Store || dialogType == ExtendedDialogTypes.InfoDialog)
			{
				if (!string.IsNullOrEmpty(iDialogField.TextField.Text))
				{
					field.Text = iDialogField.TextField.Text;
				}
			}

			// Italics mark that only the sample hint is visible; they are removed on the first
			// edit in BeforeTextChanged.
			if (samplePreset && string.IsNullOrEmpty(field.Text))
			{
				field.SetTypeface(null, TypefaceStyle.Italic);
			}

			// Counter stays off for read-only fields and for editable fields whose Length is 0 or
			// less, which also disables the length check in Check.
			layout.CounterEnabled = false;
			if (iDialogField.ReadOnly)
			{
				field.Focusable = false;
				field.FocusableInTouchMode = false;
				field.SetTextColor(readOnlyColor);
				field.SetBackgroundColor(Color.Transparent);
				field.SetCursorVisible(false);

			}
			else
			{
				divider.Visibility = ViewStates.Gone;

				if (iDialogField.TextField.Length > 0)
				{
					layout.CounterEnabled = true;
					layout.CounterMaxLength = iDialogField.TextField.Length;
				}
			}
           
			if (iDialogField.FieldType == DialogFieldTypeEnum.Password)
			{
				field.InputType = InputTypes.ClassText | InputTypes.TextVariationPassword;
			}


           
            mask = iDialogField.TextField.Mask;
			maskErrorText = iDialogField.TextField.MaskErrorText;
			isAutoNumber = iDialogField.TextField.IsAutoNumber;
			selectListType = (SelectListType)iDialogField.TextField.SelectListType;

			// Registered after the initial text is set, so filling the field here does not trigger
			// the watcher or a select-list refresh.
			field.AddTextChangedListener(this);
			field.OnFocusChangeListener = this;

			if (iDialogField.ReadOnly || !iDialogField.HasSelectList)
			{
				selectListButton.Visibility = ViewStates.Gone;
			}

            //Set up of counter padding
            for (var x = 0; x < layout.ChildCount; x++)
            {
                var child = layout.GetChildAt(x);
                
                if (child is ViewGroup viewGrp && 
                    viewGrp.PaddingRight > 0
                    )
                {
                    viewGrp.SetPadding(viewGrp.PaddingLeft, viewGrp.PaddingTop, paddingCounter, viewGrp.PaddingBottom);
                    return;
                }
            }
        }

        public override bool HasValue()
		{
			return !string.IsNullOrEmpty(field.Text);
		}

		public override void Check()
		{
			Error = false;
			if (HasValue())
			{
				// Length is checked before the mask, so an over-long value shows only the length
				// error; its message is a single space rather than a text.
				if (layout.CounterEnabled && field.Text.Length > layout.CounterMaxLength)
				{
					ShowError(" ");
				}
				else if (!string.IsNullOrEmpty(mask))
				{
					// Anchors the mask so the whole text must match: mask "\d{3}" accepts "123"
					// but rejects "1234" and "12".
					var regex = new Regex("^(?:" + mask + ")$");
					if (!regex.IsMatch(field.Text))
					{
						ShowError(maskErrorText);
					}
				}
			}
			else if (notEmpty)
			{
				ShowError(StringResources.field_empty_error);
			}

			if (!Error)
			{
				layout.Error = null;
				label.SetTextColor(readOnlyColor);
			}
		}

		internal override View AnchorView => this.field;

		internal override View SelectListButton => selectListButton;

        /// <summary>
        /// Filtering is offered only when the field allows it and the list type is not Strict.
        /// </summary>
        internal override bool ShowFiltering => iDialogField.TextField.AllowFiltering && selectListType != SelectListType.Strict;

		internal override async void UpdateSelectList()
		{
			if (selectListManager?.IsShowing ?? false)
			{
				base.UpdateSelectList();
				// With typed text "ab" the request prefix becomes "ab*"; with an empty field the
				// prefix is left unchanged here.
				if (field.Text.Length > 0)
				{
					expression.ValuePrefix = field.Text + "*";
				}
				try
				{
					var items = await iDialogField.GetSelectListEntriesAsync<string>(expression, tokenSource.Token);
					var textSuggestions = new List<String>();
					
					// Keeps only non-empty string suggestions that start with the typed text,
					// ignoring case; an empty field keeps all of them.
					suggestions?.ForEach((s) =>
					{
						if (s is string text &&
							!string.IsNullOrEmpty(text) &&
							(field.Text.Length == 0 || text.StartsWith(field.Text, StringComparison.InvariantCultureIgnoreCase)))
						{
							textSuggestions.Add(text);
						}
					});
					
					// For user, role and substitution-rule fields the fetched items are also
					// filtered by the typed prefix on the client side, ignoring case.
					if (field.Text.Length > 0 
						&& (iDialogField.FieldType == DialogFieldTypeEnum.User
							|| iDialogField.FieldType == DialogFieldTypeEnum.Role
							|| iDialogField.FieldType == DialogFieldTypeEnum.SubstitutionRule	
						)
					)
					{
						items = items.Where(e => e.StartsWith(field.Text, StringComparison.InvariantCultureIgnoreCase))
							.ToList<string>();	
					}

                    // Passes filtered items as entries and the text suggestions separately, with
                    // no preselected entries.
                    selectListManager.Refresh(items, textSuggestions, null);
                }
                catch (Exception e)
				{
					DismissSelectList();
					ExceptionHandler.Handle(e);
				}
			}
		}


		protected override void OnEntrySelected(string entry)
		{
			field.Text = entry;
			// Moves the cursor to the end of the selected entry.
			field.SetSelection(field.Text.Length);

			if (intellixLayout != null)
			{
				intellixLayout.Visibility = IsIntellixSuggestion() ? ViewStates.Visible : ViewStates.Invisible;
			}
		}

        #region | ITextWatcher |

        public void AfterTextChanged(IEditable s)
		{

			// An empty field shows the hint again, so italics come back to match the state set in
			// Init.
			if (field.Text.Length == 0)
			{
				field.SetTypeface(null, TypefaceStyle.Italic);
			}

			if (intellixLayout != null)
			{
				intellixLayout.Visibility = IsIntellixSuggestion() ? ViewStates.Visible : ViewStates.Invisible;
			}
			// Every edit, including OnEntrySelected setting the text, refreshes the list; it only
			// fetches while the list is showing.
			UpdateSelectList();
		}

		public void BeforeTextChanged(Java.Lang.ICharSequence s, int start, int count, int after)
		{
			if (field.Typeface != null && field.Typeface.Style == TypefaceStyle.Italic)
			{
				field.SetTypeface(null, TypefaceStyle.Normal);
			}
			// Typing clears a shown error at once; the value is checked again only on the next
			// Check.
			if (Error)
			{
				Error = false;
				layout.Error = null;
				label.SetTextColor(readOnlyColor);
			}
		}

		public void OnTextChanged(Java.Lang.ICharSequence s, int start, int before, int count)
		{
			
		}

		#endregion

		/// <summary>
		/// True when the first suggestion is null and the field is empty, or when it is a string
		/// equal to the text ignoring case, e.g. suggestion "Invoice" matches typed "invoice".
		/// </summary>
		private bool IsIntellixSuggestion()
		{
			return suggestions != null && suggestions.Count > 0
						&& (suggestions[0] == null && string.IsNullOrEmpty(field.Text)
						|| suggestions[0] is string && ((string)suggestions[0]).Equals(field.Text, StringComparison.InvariantCultureIgnoreCase)
						);
		}

		private void ShowError(string message)
		{
			Error = true;
			label.SetTextColor(errorColor);
			layout.Error = message;
		}
	}
}
