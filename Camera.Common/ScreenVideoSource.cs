/*
 * A video source for a screen. It carries a device path, an optional slot number and a GDI name.
 */
using System.Runtime.Serialization;

namespace Camera.Common
{
    [KnownType(typeof(ScreenVideoSource))]
    [DataContract]
    public class ScreenVideoSource : VideoSource
    {
		/// <summary>
		/// Omitted from serialized data when null. The GdiName property then falls back to
		/// DefaultGdiName.
		/// </summary>
		[DataMember(Name = "GdiName", EmitDefaultValue = false)]
		private string gdiName;
		
		public ScreenVideoSource(string name, int sourceNumber, string devicePath,
                                    VideoModeEx defaultVideoMode, VideoModeEx[] modes)
			: this(name, sourceNumber, devicePath, defaultVideoMode, modes, name, null)
        {
        }
		
		public ScreenVideoSource(string name, int sourceNumber, string devicePath,
                                    VideoModeEx defaultVideoMode, VideoModeEx[] modes, string gdiName, int? slotNumber)
            : base(name, sourceNumber, defaultVideoMode)
        {
            DevicePath = devicePath;
			this.gdiName = gdiName;
            VideoModes = modes;
            SlotNumber = slotNumber;
        }

		public string GdiName
		{
			// The fallback applies when null was passed or the member was absent when
			// deserializing. Subclasses can override DefaultGdiName, which defaults to Name.
			get { return gdiName ?? DefaultGdiName; }
		}

	    protected virtual string DefaultGdiName
		{
			get { return Name; }
		}

	    [DataMember(EmitDefaultValue = false)]
        public int? SlotNumber { get; private set; }

        /// <summary>
        /// DevicePath and VideoModes are not data members, so a deserialized instance has them
        /// null.
        /// </summary>
        public string DevicePath { get; }

        public override VideoDeviceType DeviceType
        {
            get { return VideoDeviceType.Screen; }
        }

        public override bool MultipleConnectionsSupported
        {
            get { return true; }
        }

        public override VideoModeEx[] VideoModes { get; }
    }
}
