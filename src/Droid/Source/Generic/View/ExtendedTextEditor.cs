using Android.Content.Res;
using Android.Graphics;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using Google.Android.Material.Internal;
using Google.Android.Material.TextField;
using System;

namespace Mobile4.Droid.Source.Generic.View
{
	/// <summary>
	/// Provides a nicer interface to <see cref="TextInputEditText"/> and <see cref="TextInputLayout"/>
	/// that can be used as enhanced <see cref="EditText"/>s.
	/// </summary>
	public class ExtendedTextEditor
	{
		/// <summary>
		/// <see cref="Editor"/> gets reset when calling <see cref="IsPasswordEditor"/> or <see cref="IsUrlEditor"/>.
		/// <see cref="Editor"/> loses custom typefaces when calling <see cref="IsPasswordEditor"/> or <see cref="IsUrlEditor"/>.
		/// <see cref="Editor"/> is by reference used in cases of "read-only" use case.
		/// </summary>
		public TextInputEditText Editor { get; private set; } = null;

		/// <summary>
		/// <see cref="Extender"/> gets reset when calling <see cref="IsPasswordEditor"/> or <see cref="IsUrlEditor"/>.
		/// <see cref="Editor"/> is by reference used in cases of "read-only" use case.
		/// </summary>
		public TextInputLayout Extender { get; private set; } = null;

		/// <summary>
		/// An indicator can be shown. The message is displayed beneath the text editor. By default, the <see cref="ErrorMessage"/>
		/// value is <see langword="null"/> which results in no indication being shown.
		/// Setting the message automatically enables the error indicator (<see cref="IsIndicatingError"/> set to <see langword="true"/>).
		/// </summary>
		/// <remarks>
		/// Beware that this <see cref="ErrorMessage"/> is different from <see cref="ErrorMessageDisplay"/>.
		/// </remarks>
		public string ErrorMessage
		{
			// Both accessors go straight to the layout, so they throw if Extender is null. Check
			// IsValid before using them.
			get => Extender.Error;
			set => Extender.Error = value;
		}

		/// <summary>
		/// The indicator is always geometrically reserved to be shown. By default, an indication cannot be shown, e.g. the error message
		/// (<see cref="ErrorMessage"/>) is always <see langword="null"/> upon object initialization.
		/// </summary>
		/// <remarks>
		/// Even if <see cref="IndicatesError"/> is set to <see langword="true"/>, the geometric reservation lasts only while the message
		/// (<see cref="ErrorMessage"/>) is not <see langword="null"/>. To always showcase the geometric reservation, set the error
		/// message contents to <see cref="ErrorIndicatorMessage"/>.
		/// </remarks>
		public bool IndicatesError
		{
			get => Extender.ErrorEnabled;
			set => Extender.ErrorEnabled = value;
		}

		/// <summary>
		/// The indicator can currently be shown, if a non-empty message is created.
		/// By default, an indication cannot be shown, e.g. the error message (<see cref="ErrorMessage"/>) is always <see langword="null"/>
		/// upon object initialization.
		/// </summary>
		public bool IsIndicatingError
		{
			// A message made of one space counts as an active error. That is how FlagError shows
			// the error state without visible text.
			get => !string.IsNullOrEmpty(ErrorMessage);

			// True stores the one-space placeholder and false stores null. Any custom message text
			// is lost either way.
			set => ErrorMessage = value ? ErrorIndicatorMessage : null;
		}

		private bool clearsErrorUponSubsequentEditing = false;
		/// <summary>
		/// Clears the editor's current error (<see cref="IsIndicatingError"/>) upon a subsequent text editing event.
		/// </summary>
		public bool ClearsErrorUponSubsequentEditing
		{
			get => clearsErrorUponSubsequentEditing;
			set
			{
				// Returning early on an unchanged value keeps the handler from being attached
				// twice. A second attach would run ClearError twice per edit and would need two
				// detaches.
				if (value == clearsErrorUponSubsequentEditing)
				{
					return;
				}

				clearsErrorUponSubsequentEditing = value;
				if (value)
				{
					// After this, any text change clears the error, including changes made in code
					// through Text.
					Editor.TextChanged += ProcessTextChanged;
				}
				else
				{
					Editor.TextChanged -= ProcessTextChanged;
				}
			}
		}

		/// <summary>
		/// Clears the editor's current error (<see cref="IsIndicatingError"/>).
		/// </summary>
		public void ClearError()
		{
			IsIndicatingError = false;
		}

		/// <summary>
		/// Notifies the editor's current error (<see cref="IsIndicatingError"/>).
		/// </summary>
		public void FlagError()
		{
			IsIndicatingError = true;
		}

		/// <summary>
		/// Contents of this <see cref="TextView"/> are not displayed if they are an empty string.
		/// </summary>
		public const string ErrorIndicatorMessage = " ";

		/// <summary>
		/// Signature matches the TextChanged event so the same method can be both attached and
		/// detached.
		/// </summary>
		private void ProcessTextChanged(object sender, Android.Text.TextChangedEventArgs e)
		{
			ClearError();
		}

		/// <summary>
		/// The symbols help besides the editor. By default, the <see cref="SymbolsCountDisplay"/> value is <see langword="null"/>
		/// which results in no indication being shown.
		/// </summary>
		/// <remarks>
		/// Beware that the <see cref="SymbolsCountDisplay"/> is different from <see cref="ErrorMessage"/>.
		/// </remarks>
		private AppCompatTextView SymbolsCountDisplay
		{
			// Looks the view up on every access. It is null if the layout has no view with this
			// id, and callers handle that case.
			get => Extender.FindViewById<AppCompatTextView>(Resource.Id.symbols_count_hint);
		}

		/// <summary>
		/// The visibility of the counter for the number of symbols help components.
		/// </summary>
		public ViewStates SymbolsCountDisplayVisibility
		{ 
			// A missing counter view reads as Gone, and setting a visibility on it is quietly
			// ignored.
			get => SymbolsCountDisplay?.Visibility ?? ViewStates.Gone;
			set
			{
				if (SymbolsCountDisplay == null)
				{
					return;
				}

				SymbolsCountDisplay.Visibility = value;
			}
		}

		/// <summary>
		/// The actual visual indicator of the password show/hide trigger for a password editor.
		/// </summary>
		public CheckableImageButton PasswordToggle 
		{ 
			// This relies on the Material layout's internal id for the toggle, and is null while
			// no toggle is enabled.
			get => Extender.FindViewById<CheckableImageButton>(Resource.Id.password_toggle);
		}

		/// <summary>
		/// Sets whether to show or hide the password for the password editor, depending on the state of the given variable.
		/// If this setting does not match the <see cref="IsPasswordVisible"/> setting, the <see cref="PasswordToggle"/> gets toggled.
		/// </summary>
		public bool IsPasswordVisible
		{
			get => PasswordToggle?.Checked ?? false;
			set
			{
				// Clicking the toggle is the only way the text is shown or hidden. Clicking when
				// the state already matches would flip it the wrong way.
				if (PasswordToggle == null || value == PasswordToggle.Checked)
				{
					return;
				}

				PasswordToggle.PerformClick();
			}
		}

		private bool hidesPasswordOnLostFocus = false;
		/// <summary>
		/// When a password editor loses focus, the password should be hidden again.
		/// </summary>
		public bool HidesPasswordOnLostFocus
		{
			get => hidesPasswordOnLostFocus;
			set
			{
				// Same guard as for error clearing, so the focus handler is attached at most once.
				if (value == hidesPasswordOnLostFocus)
				{
					return;
				}

				hidesPasswordOnLostFocus = value;
				if (value)
				{
					// Hides the password right away as well, in case the editor has no focus when
					// this is switched on.
					Editor.FocusChange += HidePasswordIfNeeded;
					HidePasswordIfNeeded();
				}
				else
				{
					Editor.FocusChange -= HidePasswordIfNeeded;
				}
			}
		}

		/// <summary>
		/// An indicator can be shown. The message is displayed above the text editor. By default, the <see cref="ErrorMessageDisplay"/>
		/// value is <see langword="null"/> which results in no indication being shown.
		/// </summary>
		/// <remarks>
		/// Beware that this <see cref="ErrorMessageDisplay"/> is different from <see cref="ErrorMessage"/>.
		/// </remarks>
		private AppCompatTextView ErrorMessageDisplay
		{
			// Looked up by id on each access, like SymbolsCountDisplay, and may be null.
			get => Extender.FindViewById<AppCompatTextView>(Resource.Id.error_message_hint);
		}

		/// <summary>
		/// The visibility of the view for the error output help components.
		/// </summary>
		public ViewStates ErrorMessageVisibility
		{ 
			get => ErrorMessageDisplay?.Visibility ?? ViewStates.Gone;

			set
			{
				if (ErrorMessageDisplay == null)
				{
					return;
				}

				ErrorMessageDisplay.Visibility = value;
			}
		}

		/// <summary>
		/// Current text setting for <see cref="Editor"/>.
		/// </summary>
		public string Text
		{
			get => Editor.Text;
			set => Editor.Text = value;
		}

		/// <summary>
		/// <see cref="TextView.TextChanged"/> event for <see cref="Editor"/>.
		/// </summary>
		public event EventHandler<TextChangedEventArgs> TextChanged
		{
			add => Editor.TextChanged += value;
			remove => Editor.TextChanged -= value;
		}

		/// <summary>
		/// Current hint setting for <see cref="Extender"/>.
		/// </summary>
		public string Hint
		{
			get => Extender.Hint;
			set => Extender.Hint = value;
		}

		/// <summary>
		/// Id used by the constructors that find the editor inside the layout.
		/// </summary>
		public const int EditorResIdDefault = Resource.Id.text_input_editor;

		public ExtendedTextEditor(TextInputEditText editor, TextInputLayout extender)
		{
			Editor = editor;
			Extender = extender;
		}

		/// <summary>
		/// The editor is looked up inside the layout, so it must be a descendant with editorResId.
		/// Otherwise Editor is null and IsValid is false.
		/// </summary>
		public ExtendedTextEditor(TextInputLayout extender, int editorResId = EditorResIdDefault) : this(extender.FindViewById<TextInputEditText>(editorResId), extender)
		{
			
		}

		/// <summary>
		/// Throws if the layout id is missing, because extender.FindViewById is then called on
		/// null.
		/// </summary>
		public ExtendedTextEditor(Android.Views.View parent, int extenderResId, int editorResId = EditorResIdDefault) : this(parent.FindViewById<TextInputLayout>(extenderResId), editorResId)
		{

		}
		public ExtendedTextEditor(Android.App.Activity parent, int extenderResId, int editorResId = EditorResIdDefault) : this(parent.FindViewById<TextInputLayout>(extenderResId), editorResId)
		{

		}

		/// <summary>
		/// Input types are the text class combined with one variation. A variation of 0 adds no
		/// bits, leaving plain ClassText.
		/// </summary>
		private static InputTypes EditorType(InputTypes textVariation = 0)
		{
			return InputTypes.ClassText | (textVariation == 0 ? InputTypes.Null : textVariation);
		}

		private static InputTypes StandardTextEditorType()
		{
			return EditorType(InputTypes.TextVariationNormal);
		}

		private static InputTypes PasswordEditorType()
		{
			return EditorType(InputTypes.TextVariationPassword);
		}

		private static InputTypes UrlEditorType()
		{
			return EditorType(InputTypes.TextVariationUri);
		}

		/// <summary>
		/// Most I/O methods require this.
		/// </summary>
		public bool IsValid
		{
			get => Editor != null && Extender != null;
		}

		/// <summary>
		/// Anything but <see langword="false"/> intializes this hybrid view as a password type.
		/// </summary>
		public bool IsPasswordEditor
		{
			// This needs both the exact password input type and the visibility toggle. Setting
			// only one of them through the views reads as false.
			get => Editor.InputType == PasswordEditorType() && Extender.PasswordVisibilityToggleEnabled;
			set
			{
				// The typeface is captured first because setting InputType can replace it.
				var typeFace = Editor.Typeface;
				Editor.InputType = value ? PasswordEditorType() : StandardTextEditorType();

				// In this case the UI framework would apply <see cref="TextView.InputType"/> after determining <see cref="TextView.Typeface"/>.
				if (value)
				{
					// The typeface is restored only for password mode. Switching back to standard
					// text keeps whatever typeface InputType applied.
					Editor.Typeface = typeFace;
				}
				
				// Enabling the toggle creates the PasswordToggle view, so IsPasswordVisible has no
				// effect before this has run with true.
				Extender.PasswordVisibilityToggleEnabled = value;
			}
		}

		public bool IsUrlEditor
		{
			get => Editor.InputType == UrlEditorType();
			set
			{
				// Setting false switches to the standard text type even if the editor was a
				// password editor. The password toggle is not turned off.
				Editor.InputType = value ? UrlEditorType() : StandardTextEditorType();
			}
		}

		private void HidePasswordIfNeeded()
		{
			// Only hides the password while the editor is unfocused, so the toggle keeps working
			// during typing.
			if (Editor.HasFocus)
			{
				return;
			}

			IsPasswordVisible = false;
		}

		private void HidePasswordIfNeeded(object sender, Android.Views.View.FocusChangeEventArgs eventArgs)
		{
			HidePasswordIfNeeded();
		}
	}
}
