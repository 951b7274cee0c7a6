using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Camera.UI.View;

namespace Camera.UI.CustomInputSource
{
	/// <summary>
	/// Represents the input video source builder that captures an area of a screen.
	/// </summary>
	internal class ScreenAreaInputSourceBuilder : InputSourceBuilderBase
	{
		private int areaHeight;
		private int areaWidth;

		/// <summary>
		/// Represents the screen choice.
		/// </summary>
		public sealed class ScreenChoice
		{
			internal ScreenChoice(Screen screen, string label)
			{
				this.Screen = screen;
				this.Label = label;
			}

			/// <summary>
			/// Gets the screen.
			/// </summary>
			public Screen Screen { get; }

			/// <summary>
			/// Gets the label.
			/// </summary>
			public string Label { get; }

			/// <summary>
			/// Gets a string representation for the current object.
			/// </summary>
			/// <returns>The value of the <see cref="Label"/> property</returns>
			public override string ToString()
			{
				return Label;
			}
		}

		private Screen currentScreen;
		private int areaX;
		private int areaY;
		private readonly IList<VideoSource> liveVideoSources;

		/// <summary>
		/// Initializes the new instance of the <see cref="ScreenAreaInputSourceBuilder"/> class.
		/// </summary>
		public ScreenAreaInputSourceBuilder()
			: this(new VideoSource[0])
		{
		}

		internal ScreenAreaInputSourceBuilder(IList<VideoSource> liveVideoSources)
			: base()
		{
			this.liveVideoSources = liveVideoSources ?? new VideoSource[0];
			// Only screens that match a live screen source by GDI name are offered, so an empty
			// source list leaves no screens, no choices and a null current screen.
			this.AllScreens = Screen.AllScreens.Where(screen => ResolveLiveParent(this.liveVideoSources, screen.DeviceName) != null).ToList();
			this.ScreenChoices = AllScreens.Select(screen => new ScreenChoice(screen, GetScreenLabel(screen))).ToList();
			this.CurrentScreen = AllScreens.FirstOrDefault();
		}

		/// <summary>
		/// The live screen source of a screen, found by its device name trimmed to the GDI name.
		/// </summary>
		internal static ScreenVideoSource ResolveLiveParent(IEnumerable<VideoSource> liveVideoSources, string deviceName)
		{
			// The GDI name match uses IsEqual, while FillWithMediaSource matches screens ordinal
			// and case-insensitive.
			return liveVideoSources.OfType<ScreenVideoSource>().FirstOrDefault(source => source.DeviceType == VideoDeviceType.Screen && source.GdiName.IsEqual(deviceName.TrimExtraSymbols()));
		}

		private string GetScreenLabel(Screen screen)
		{
			string gdiName = screen.DeviceName.TrimExtraSymbols();
			var parent = ResolveLiveParent(liveVideoSources, gdiName);
			// Falls back to the trimmed GDI name when no live screen source matches.
			return parent?.Name ?? gdiName;
		}

		/// <summary>
		/// Gets all screens.
		/// </summary>
		public IList<Screen> AllScreens { get; }

		/// <summary>
		/// Gets screen choices.
		/// </summary>
		public IList<ScreenChoice> ScreenChoices { get; }

		/// <summary>
		/// Gets or sets the area height.
		/// </summary>
		public int AreaHeight
		{
			get { return areaHeight; }
			set
			{
				if (value.Equals(this.areaHeight))
					return;
				this.areaHeight = value;
				OnPropertyChanged("AreaHeight");
				OnPropertyChanged("IsReady");
			}
		}

		/// <summary>
		/// Gets or sets the area width.
		/// </summary>
		public int AreaWidth
		{
			get { return areaWidth; }
			set
			{
				if (value.Equals(this.areaWidth))
					return;
				this.areaWidth = value;
				OnPropertyChanged("AreaWidth");
				OnPropertyChanged("IsReady");
			}
		}

		/// <summary>
		/// Gets or sets the current screen.
		/// </summary>
		public Screen CurrentScreen
		{
			get { return currentScreen; }
			set
			{
				// The area is zeroed before the screen is swapped, so an area picked on one screen
				// is never checked against another screen's bounds.
				if (Equals(value, currentScreen))
					return;
				AreaWidth = 0;
				AreaHeight = 0;
				AreaX = 0;
				AreaY = 0;
				currentScreen = value;
				OnPropertyChanged("CurrentScreen");
				OnPropertyChanged("IsReady");
			}
		}

		/// <summary>
		/// Gets the type of the input video source.
		/// </summary>
		public override VideoDeviceType DeviceType
		{
			get { return VideoDeviceType.ScreenArea; }
		}

		/// <summary>
		/// Gets the name prefix.
		/// </summary>
		public override string InputSourceNamePrefix
		{
			get { return "Screen area"; }
		}

		/// <summary>
		/// Gets a value indicating if the UI is considered ready to build the video source.
		/// </summary>
		public override bool IsReady
		{
			get
			{
				// The area must be at least 32x32 pixels and no larger than the screen. X and Y
				// are only checked against the screen size, not X plus width, so with a 1920-wide
				// screen X=1900 and width 100 still counts as ready.
				return this.CurrentScreen != null &&
				       this.AreaWidth >= 32 && this.AreaWidth <= this.CurrentScreen.Bounds.Width &&
				       this.AreaHeight >= 32 && this.AreaHeight <= this.CurrentScreen.Bounds.Height &&
				       this.AreaX >= 0 && this.AreaX <= this.CurrentScreen.Bounds.Width &&
				       this.AreaY >= 0 && this.AreaY <= this.CurrentScreen.Bounds.Height;
			}
		}

		/// <summary>
		/// Gets the input video source's UI name.
		/// </summary>
		public override string Name
		{
			get { return Texts?.ScreenAreaBuilderText; }
		}

		/// <summary>
		/// Gets the UI page URI.
		/// </summary>
		public override string UIPage
		{
			get { return @"/Camera.UI;component/View/Pages/ScreenAreaInputSource.xaml"; }
		}

		/// <summary>
		/// Gets or sets the X coordinate.
		/// </summary>
		public int AreaX
		{
			get { return areaX; }
			set
			{
				if (value == this.areaX)
					return;
				this.areaX = value;
				OnPropertyChanged("AreaX");
				OnPropertyChanged("IsReady");
			}
		}

		/// <summary>
		/// Gets or sets the Y coordinate.
		/// </summary>
		public int AreaY
		{
			get { return areaY; }
			set
			{
				if (value == this.areaY)
					return;
				this.areaY = value;
				OnPropertyChanged("AreaY");
				OnPropertyChanged("IsReady");
			}
		}

		/// <summary>
		/// Builds the media source object.
		/// </summary>
		/// <returns>The built media source object</returns>
		public override MediaSource BuildMediaSource()
		{
			if (!IsReady)
				throw new InvalidOperationException(Properties.Resources.EXCEPTION_ScreenAreaInvalidCoordinates);
			string name = InputSourceName.TrimExtraSymbols();
			string gdiName = CurrentScreen.DeviceName.TrimExtraSymbols();
			var parent = ResolveLiveParent(liveVideoSources, gdiName);
			return new MediaSource(name)
			{
				VideoSource = new ScreenAreaVideoSource(name, parent?.Name ?? gdiName, parent != null ? parent.SourceNumber : AllScreens.IndexOf(CurrentScreen), AreaX, AreaY,
					MediaExtensions.CreateVideoMode(AreaWidth, AreaHeight, 30, null), gdiName, parent?.SlotNumber)
			};
		}

		/// <summary>
		/// Fills the UI with <see cref="MediaSource"/> object for editing.
		/// </summary>
		/// <param name="mediaSource">A media source to fill</param>
		public override void FillWithMediaSource(MediaSource mediaSource)
		{
			var source = mediaSource.VideoSource as ScreenAreaVideoSource;
			if (source == null)
				throw new ArgumentException(Properties.Resources.EXCEPTION_SourceWrongType, nameof(mediaSource));

			// This resets the area to zero, so the coordinates and size have to be set after it.
			// If the stored GDI name matches no screen, the current screen becomes null and
			// IsReady stays false.
			CurrentScreen = AllScreens.FirstOrDefault(item => item.DeviceName.TrimExtraSymbols().Equals(source.GdiName, StringComparison.OrdinalIgnoreCase));
			AreaX = source.XCoord;
			AreaY = source.YCoord;
			AreaWidth = source.DefaultVideoMode.Resolution.Width;
			AreaHeight = source.DefaultVideoMode.Resolution.Height;

			// Runs after the area fields are set, so the base class sees the filled state.
			base.FillWithMediaSource(mediaSource);
		}

		/// <summary>
		/// Show Screen area selection window on the selected screen
		/// </summary>
		public void ShowSelectScreenAreaTool()
		{
			if (CurrentScreen == null)
				throw new InvalidOperationException(Properties.Resources.EXCEPTION_NoScreenIsSelected);
			var screenRectTool = new SelectScreenAreaWindowView();
			screenRectTool.Init(CurrentScreen);

			// With one screen, the window keeps whatever size Init gives it.
			if (Screen.AllScreens.Length > 1)
			{
				// Make the window takes the screen's working space (not to overlap the taskbar, header etc)
				screenRectTool.Top = CurrentScreen.WorkingArea.Top;
				screenRectTool.Left = CurrentScreen.WorkingArea.Left;
				screenRectTool.Width = CurrentScreen.WorkingArea.Width;
				screenRectTool.Height = CurrentScreen.WorkingArea.Height;
			}

			// Show it and get 'OK' pressed
			bool? result = screenRectTool.ShowDialog();

			// Take the results from the view
			if (result == true)
			{
				// The selection is truncated to whole pixels, and nothing changes if the dialog is
				// cancelled.
				AreaX = (int)screenRectTool.RectPoint.X;
				AreaY = (int)screenRectTool.RectPoint.Y;
				AreaWidth = (int)screenRectTool.AreaWidth;
				AreaHeight = (int)screenRectTool.AreaHeight;
			}
		}
	}
}
