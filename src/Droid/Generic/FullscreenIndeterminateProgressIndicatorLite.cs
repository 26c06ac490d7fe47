using Android.Content;
using Android.Graphics;
using AndroidX.Core.Content;
using Android.Views;
using Android.Widget;
using Mobile4.Droid.Localization;
using System;

namespace Mobile4.Droid.Generic
{
	/// <summary>
	/// Wraps a fullscreen loading layout made of a text label, an indeterminate spinner and a
	/// cancel button.
	/// </summary>
	public class FullscreenIndeterminateProgressIndicatorLite
	{
		private TextView textualProgressIndicator = null;
		private ProgressBar graphicalProgressIndicator = null;
		private Button cancellationRequester = null;
		public event EventHandler CancelRequested;

		public FullscreenIndeterminateProgressIndicatorLite(Android.Views.View uiControl, ViewGroup parent = null)
		{
			// Any missing view leaves the object unusable: UiControl stays null, IsValid is false,
			// and every member does nothing. Nothing is added to the parent in that case.
			if (uiControl == null)
			{
				return;
			}

			var _textualProgressIndicator = uiControl.FindViewById<TextView>(Resource.Id.progress_indicator_text);

			if (_textualProgressIndicator == null)
			{
				return;
			}

			var _graphicalProgressIndicator = uiControl.FindViewById<ProgressBar>(Resource.Id.progress_indicator_graphics);

			if (_graphicalProgressIndicator == null)
			{
				return;
			}

			var _cancellationRequester = uiControl.FindViewById<Button>(Resource.Id.progress_cancellation_requester);

			if (_cancellationRequester == null)
			{
				return;
			}

			if (parent != null)
			{
				// The control is added to the parent only after all three child views are found,
				// so a partly working overlay is never attached.
				parent.AddView(uiControl, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
			}

			UiControl = uiControl;
			textualProgressIndicator = _textualProgressIndicator;
			graphicalProgressIndicator = _graphicalProgressIndicator;
			cancellationRequester = _cancellationRequester;

			cancellationRequester.Text = StringResources.cancel_button;
			cancellationRequester.Click += ProcessCancelRequested;

			// The cancel button starts hidden, and callers opt in by setting
			// HasCancellationRequester.
			HasCancellationRequester = false;
		}
		private void ProcessCancelRequested(object sender, EventArgs e)
		{
			// The overlay is not hidden here. Handling the cancel request is left to subscribers.
			CancelRequested?.Invoke(this, EventArgs.Empty);
		}
		
		/// <summary>
		/// The layout is inflated without a root, so the full-size layout parameters come from the
		/// constructor that adds it to the parent.
		/// </summary>
		public FullscreenIndeterminateProgressIndicatorLite(LayoutInflater layoutInflater, ViewGroup parent = null) : this(layoutInflater.Inflate(Resource.Layout.screen_fullscreen_progress_indicator, null), parent)
		{
		}
		
		public FullscreenIndeterminateProgressIndicatorLite(Context context, ViewGroup parent = null) : this(LayoutInflater.From(context), parent)
		{
		}

		/// <summary>
		/// <see cref="UiControl"/> is the layout we display fullscreen when we're loading something.
		/// </summary>
		/// 
		public bool IsValid
		{
			get
			{
				return UiControl != null;
			}
		}

		/// <summary>
		/// if you want to completely hide (or show) the UI control, you may use this property
		/// </summary>
		public bool IsAvailableAndVisible
		{
			get
			{
				return IsValid && Util.Util.IsAvailableAndVisible(UiControl);
			}
			set
			{
				if (!IsValid)
				{
					return;
				}

				Util.Util.SetIsAvailableAndVisible(UiControl, value);
			}
		}

		public Android.Views.View UiControl { get; private set; } = null;

		/// <summary>
		/// <see cref="UiControl"/> gives the general indication that something is loading. We can then indicate what's loading with
		/// the use of <see cref="Text"/> below.
		/// </summary>
		public string Text
		{
			get
			{
				if (!IsValid)
				{
					return null;
				}

				return textualProgressIndicator.Text;
			}
			set
			{
				if (!IsValid)
				{
					return;
				}

				textualProgressIndicator.Text = value;
			}
		}

		/// <summary>
		/// <see cref="HasCancellationRequester"/> when <see langword="true"/> displays the option to cancel the task that we requested.
		/// </summary>
		/// 
		private static ViewStates CancellationRequesterVisibility(bool isCancellable)
		{
			if (!isCancellable)
			{
				return ViewStates.Gone;
			}

			return ViewStates.Visible;
		}

		public bool HasCancellationRequester
		{
			// True only while the button is Visible. A button that is Invisible counts as having
			// no cancel option.
			get => IsValid && cancellationRequester.Visibility == CancellationRequesterVisibility(true);

			set
			{
				if (!IsValid)
				{
					return;
				}
				
				cancellationRequester.Visibility = CancellationRequesterVisibility(value);
			}
		}

		#region coloring

		public enum ColorScheme
		{
			/// <summary>
			/// Shows fullscreen control with the usual white background and dark (e.g. black colored) graphics and letters.
			/// </summary>
			Light = 0,
			/// <summary>
			/// Shows fullscreen control with a dark background and light colored graphics and letters.
			/// </summary>
			Dark = 1,
		}
		
		private static int BackgroundColor(ColorScheme colorScheme)
		{
			switch (colorScheme)
			{
				case ColorScheme.Light:
					return Resource.Color.ReverseBackground;
				case ColorScheme.Dark:
					return Resource.Color.Background;
				default:
					// -1 is not a valid colour resource, so ColorFromResource would fail for any
					// scheme not listed here.
					return -1;
			}
		}

		private static int TextColor(ColorScheme colorScheme)
		{
			switch (colorScheme)
			{
				case ColorScheme.Light:
					return Resource.Color.AlmostBlack;
				case ColorScheme.Dark:
					return Resource.Color.ReverseBackground;
				default:
					return -1;
			}
		}

		private static int GraphicsColor(ColorScheme colorScheme)
		{
			switch (colorScheme)
			{
				case ColorScheme.Light:
					return Resource.Color.LightText;
				case ColorScheme.Dark:
					return Resource.Color.ReverseBackground;
				default:
					return -1;
			}
		}

		/// <summary>
		/// Resolves the colour through the control's context, so it needs a valid UiControl.
		/// SetColorScheme checks IsValid first.
		/// </summary>
		private Color ColorFromResource(int colorResourceId)
		{
			return new Color(ContextCompat.GetColor(UiControl.Context, colorResourceId));
		}

		public void SetColorScheme(ColorScheme colorScheme)
		{
			if (!IsValid)
			{
				return;
			}

			UiControl.SetBackgroundColor(ColorFromResource(BackgroundColor(colorScheme)));

			// The label and the cancel button share one text colour, while the spinner gets its
			// own tint.
			var textColor = ColorFromResource(TextColor(colorScheme));
			textualProgressIndicator.SetTextColor(textColor);
			cancellationRequester.SetTextColor(textColor);
			graphicalProgressIndicator.IndeterminateTintList = Android.Content.Res.ColorStateList.ValueOf(ColorFromResource(GraphicsColor(colorScheme)));
		}
		#endregion coloring
	}
}
