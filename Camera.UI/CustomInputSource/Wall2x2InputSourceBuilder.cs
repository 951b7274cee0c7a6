using System;
using System.Linq;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Camera.UI.Properties;

namespace Camera.UI.CustomInputSource
{
	/// <summary>
	/// Represents the input video source build (from other input sources) that creates a composition 2x2 video wall.
	/// </summary>
	internal sealed class Wall2x2InputSourceBuilder : MixerSourceBuilderBase
	{
		/// <summary>
		/// Initializes the new instance of the <see cref="Wall2x2InputSourceBuilder"/> class.
		/// </summary>
		/// <param name="allInputSources">An array of input video sources</param>
		public Wall2x2InputSourceBuilder(InputSourceBase[] allInputSources)
			: base(allInputSources)
		{
			// With fewer than four sources, the slots stay empty and the wall is not ready until
			// the user picks four.
			if (AllVideoSources.Length < 4)
				return;
			// By default the first four sources fill the wall in order. Media1 to Media4 is the
			// order passed to CombinedVideoSource.
			Media1 = AllVideoSources[0];
			Media2 = AllVideoSources[1];
			Media3 = AllVideoSources[2];
			Media4 = AllVideoSources[3];
			RefreshMaxFps();
		}

		/// <summary>
		/// Gets the name prefix.
		/// </summary>
		public override string InputSourceNamePrefix
		{
			get { return "Video wall 2x2"; }
		}

		/// <summary>
		/// Gets a value indicating if the UI is considered ready to build the video source.
		/// </summary>
		public override bool IsReady
		{
			// The four inputs must be different objects or equal by Equals, so one source cannot
			// fill two tiles.
			get { return Media1 != null && Media2 != null && Media3 != null && Media4 != null && new[] { Media1, Media2, Media3, Media4 }.Distinct().Count() == 4; }
		}

		/// <summary>
		/// Gets the input video source's UI name.
		/// </summary>
		public override string Name
		{
			get { return Texts?.Wall2x2BuilderText; }
		}

		/// <summary>
		/// Gets the UI page URI.
		/// </summary>
		public override string UIPage
		{
			get { return @"/Camera.UI;component/View/Pages/Wall2x2InputSource.xaml"; }
		}

		public override void FillWithMediaSource(MediaSource mediaSource)
		{
			// Only the type is checked here, and the base class fills the four inputs.
			if (!(mediaSource.VideoSource is CombinedVideoSource))
				throw new ArgumentException(Resources.EXCEPTION_SourceWrongType, nameof(mediaSource));
			base.FillWithMediaSource(mediaSource);
		}

		/// <summary>
		/// Gets the type of the combined video sources.
		/// </summary>
		public override CombinedVideoSourceType CombinedVideoSourceType => CombinedVideoSourceType.Wall2X2;

		/// <summary>
		/// Builds the media source object.
		/// </summary>
		/// <returns>The built media source object</returns>
		public override MediaSource BuildMediaSource()
		{
			if (!IsReady)
				throw new InvalidOperationException(Resources.EXCEPTION_VideoWallNotReady);
			var name = InputSourceName.TrimExtraSymbols();
			var mediaSource = new MediaSource(name);
			// The wall frame rate comes from WallMaxFps, which RefreshMaxFps keeps up to date.
			mediaSource.VideoSource = new CombinedVideoSource(name, CombinedVideoSourceType, new[] { Media1, Media2, Media3, Media4 }, MediaExtensions.CreateVideoMode(this.WallResolution, this.WallMaxFps, null), Divider);
			return mediaSource;
		}

		protected override void RefreshMaxFps()
		{
			// A missing input or resolution gives 0 fps instead of a partial result.
			if (Media1 == null || Media2 == null || Media3 == null || Media4 == null || WallResolution == null)
			{
				WallMaxFps = 0;
				return;
			}

			// The wall can run no faster than its slowest tile. For example, tiles at 30, 25, 30
			// and 60 fps give 25 fps.
			WallMaxFps = new[] { Media1, Media2, Media3, Media4 }
				.Select(source => source.CalculateWall2X2VideoMode(WallResolution))
				.Select(mode => mode.Fps)
				.Min();
		}
	}
}
