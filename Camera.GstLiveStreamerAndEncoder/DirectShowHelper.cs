/*
 * Finds camera and microphone devices and reads the video modes a camera reports. GetWebCams reads
 * three device categories, drops unnamed entries and passes them to CombineDevices. CombineDevices
 * merges entries whose device paths match into a single CombinedDeviceEntry. RetreiveWebcamModes
 * adds the camera to a new filter graph and walks its pins. It turns each stream capability into a
 * VideoModeWebcam through CreateCameraVideoMode and ToVideoModeWebcam, and records the formats it
 * cannot convert separately.
 */
using DirectShowLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Camera.Common;

namespace Camera.GstLiveStreamerAndEncoder
{
    static class DirectShowHelper
    {
        /// <summary>
        /// These GUID strings are parsed with Guid.Parse in GetWebCams to pick the device
        /// categories it reads.
        /// </summary>
        public const string DShowDeviceCat = "860BB310-5D01-11D0-BD3B-00A0C911CE86";
        public const string KsDeviceCat = "6994ad05-93ef-11d0-a3cc-00a0c9223196";
        public const string VideoCameraDeviceCat = "e5323777-f976-4f5b-9b55-b94699c46e44";
        public const string MFDeviceCat = "MF";

        public static IList<CombinedDeviceEntry> GetWebCams()
        {
            // Entries that are null or have a blank name are removed from each category before
            // merging, so they never reach CombineDevices.
            var dshowDevices    = DsDevice.GetDevicesOfCat(Guid.Parse(DShowDeviceCat)).Where(item => item != null && !string.IsNullOrWhiteSpace(item.Name)).ToArray();
            var ksDevices       = DsDevice.GetDevicesOfCat(Guid.Parse(KsDeviceCat)).Where(item => item != null && !string.IsNullOrWhiteSpace(item.Name)).ToArray();
            var videoCameraDevices  = DsDevice.GetDevicesOfCat(Guid.Parse(VideoCameraDeviceCat)).Where(item => item != null && !string.IsNullOrWhiteSpace(item.Name)).ToArray();
            // The result keeps only entries that have at least one device set, so DefaultDsDevice
            // is non-null for every returned entry.
            return CombineDevices(dshowDevices, ksDevices, videoCameraDevices).Where(item => item.DefaultDsDevice != null).ToArray();
        }

        public static DsDevice[] GetMics()
        {
            return DsDevice.GetDevicesOfCat(FilterCategory.AudioInputDevice).Where(item => item != null && !string.IsNullOrWhiteSpace(item.Name)).ToArray();
        }

        public static DirectShowWebcamModes RetreiveWebcamModes(DsDevice webcamDevice)
        {
            AMMediaType pmtConfig = null;
            IBaseFilter capFilter = null;
            List<DirectShowNotSupportedFormat> formatsNotSupported = null;
            const int maxPinIndex = 5;

            List<VideoModeWebcam> videoFormatsSupported = new List<VideoModeWebcam>();

            // The capture filter is only needed to reach its pins, so it lives in a graph created
            // just for this probe.
            var graphObj = (IFilterGraph2)new FilterGraph();
            graphObj.AddSourceFilterForMoniker(webcamDevice.Mon, null, webcamDevice.Name, out capFilter);
            int pinIndex = 0;

            formatsNotSupported = new List<DirectShowNotSupportedFormat>();

            IPin pin;
            // For each index, a Capture pin is tried first, then Still, then Preview. The
            // post-increment compares the old value against maxPinIndex, so indices 0 through 5
            // are visited and the loop ends at index 6 or at the first index with no pin.
            while ((pin = DsFindPin.ByCategory(capFilter, PinCategory.Capture, pinIndex) ?? DsFindPin.ByCategory(capFilter, PinCategory.Still, pinIndex) ?? DsFindPin.ByCategory(capFilter, PinCategory.Preview, pinIndex)) != null
                   && pinIndex++ <= maxPinIndex)
            {
                // Pins that do not expose IAMStreamConfig report no capabilities and are skipped.
                var streamConfig = pin as IAMStreamConfig;
                if (streamConfig != null)
                {
                    // iSize is the size of one capability structure, so a single buffer is
                    // allocated here, reused for every GetStreamCaps call on this pin and freed
                    // afterwards.
                    streamConfig.GetNumberOfCapabilities(out int iCount, out int iSize);

                    var capsBuffer = Marshal.AllocCoTaskMem(iSize);
                    int format = 0;
                    while (format < iCount)
                    {
                        // The media type is reset to null before each call so that a call which
                        // returns nothing does not leave behind the type freed in the previous
                        // pass.
                        pmtConfig = null;
                        streamConfig.GetStreamCaps(format, out pmtConfig, capsBuffer);

                        if (pmtConfig != null)
                        {
                            VideoModeWebcam currentCameraVideoMode = CreateCameraVideoMode(pmtConfig);

                            if (currentCameraVideoMode != null)
                            {
                                videoFormatsSupported.Add(currentCameraVideoMode);
                            }
                            else
                            {
                                //Formats that are not supported
                                formatsNotSupported.Add(new DirectShowNotSupportedFormat(pmtConfig.formatType, pmtConfig.subType));
                            }
                        }

                        // Each media type is freed after use, whether its format was converted or
                        // not.
                        DsUtils.FreeAMMediaType(pmtConfig);

                        format++;
                    }

                    Marshal.FreeCoTaskMem(capsBuffer);
                }
            }
            // Supported modes and unsupported formats are returned together so callers can report
            // both.
            return new DirectShowWebcamModes(videoFormatsSupported.ToArray(), formatsNotSupported.ToArray());
        }

        private static VideoModeWebcam CreateCameraVideoMode(AMMediaType pmtConfig)
        {
            // The format GUID is compared as uppercase text. Any format type other than the two
            // checked here returns null, which the caller records as not supported.
            var formatType = pmtConfig.formatType.ToString().ToUpper();

            if (formatType == FormatType.VIDEOINFOHEADER2)
            {
                // formatPtr is read with the structure layout that matches the format type just
                // checked.
                VideoInfoHeader2 videoInfoheader2 = (VideoInfoHeader2)Marshal.PtrToStructure(pmtConfig.formatPtr, typeof(VideoInfoHeader2));

                if (videoInfoheader2?.BmiHeader != null)
                {
                    return ToVideoModeWebcam(videoInfoheader2.BmiHeader, videoInfoheader2.AvgTimePerFrame, pmtConfig.subType);
                }

                return null;
            }

            if (formatType == FormatType.VIDEOINFOHEADER)
            {
                VideoInfoHeader videoInfoheader = (VideoInfoHeader)Marshal.PtrToStructure(pmtConfig.formatPtr, typeof(VideoInfoHeader));

                if (videoInfoheader?.BmiHeader != null)
                {
                    return ToVideoModeWebcam(videoInfoheader.BmiHeader, videoInfoheader.AvgTimePerFrame, pmtConfig.subType);
                }
            }

            return null;
        }

        private static VideoModeWebcam ToVideoModeWebcam(BitmapInfoHeader bmiHeader, long avgTimePerFrame, Guid mediaType)
        {
            // A zero width or height gives no mode, so the caller records the format as not
            // supported.
            if (bmiHeader.Width != 0 && bmiHeader.Height != 0)
            {
                VideoResolution resolution = bmiHeader.Width.GetResolution(bmiHeader.Height);

                // AvgTimePerFrame is in 100-nanosecond units, so 10,000,000 divided by it gives
                // frames per second. For example, 333333 gives 30 and 666666 gives 15. A value of
                // 200000 gives 50, which is clamped to 30. Zero becomes int.MaxValue and is also
                // clamped to 30.
                var frameRate = NormilizeFps(avgTimePerFrame == 0 ? int.MaxValue : (int)(10000000 / avgTimePerFrame));
                return new VideoModeWebcam(resolution, frameRate, -1, -1, mediaType, "DirectShow");
            }
            return null;
        }

        /// <summary>
        /// Clamps a frame rate to the range 1 to 30.
        /// </summary>
        private static int NormilizeFps(this int fps)
        {
            if (fps < 1)
            {
                return 1;
            }
            if (fps > 30)
            {
                return 30;
            }
            return fps;
        }

        /// <summary>
        /// Each DShow device starts its own entry. Each KS device, and then each video camera
        /// device, joins the first entry whose DefaultDsDevice path matches through
        /// IsDevicePathEquals, or starts a new entry. Entries added by the KS loop can be matched
        /// by later devices. A later match assigned to an entry that already holds a device of that
        /// kind replaces it.
        /// </summary>
        private static List<CombinedDeviceEntry> CombineDevices(DsDevice[] dshowDevices, DsDevice[] ksDevices, DsDevice[] videoCameraDevices)
        {
            //Combine all devices into single list, because actually it's one device but represented by different names 
            var result = new List<CombinedDeviceEntry>(dshowDevices.Select(item => new CombinedDeviceEntry(item.Name) { DShowDevice = item }).ToArray());

            var ksDevicesToEnumerate = ksDevices;
            for (var i = 0; i < ksDevicesToEnumerate.Length; i++)
            {
                var ksDevice  = ksDevicesToEnumerate[i];
                var entry = result.FirstOrDefault(item => item.DefaultDsDevice.DevicePath.IsDevicePathEquals(ksDevice.DevicePath));

                if (entry != null)
                {
                    entry.KsDevice = ksDevice;
                }
                else
                {
                    result.Add(new CombinedDeviceEntry(ksDevice.Name) {KsDevice = ksDevice});
                }
            }

            var cameraDevicesToEnumerate = videoCameraDevices;
            for (var i = 0; i < cameraDevicesToEnumerate.Length; i++)
            {
                var cameraDevice = cameraDevicesToEnumerate[i];
                var entry = result.FirstOrDefault(item => item.DefaultDsDevice.DevicePath.IsDevicePathEquals(cameraDevice.DevicePath));

                if (entry != null)
                {
                    entry.VideoCameraDevice = cameraDevice;
                }
                else
                {
                    result.Add(new CombinedDeviceEntry(cameraDevice.Name) { VideoCameraDevice = cameraDevice });
                }
            }


            return result;
        }
    }

    /// <summary>
    /// Holds up to three DsDevice views of one physical device under the name taken from the first
    /// device that created the entry.
    /// </summary>
    class CombinedDeviceEntry
    {
        public CombinedDeviceEntry(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public DsDevice DShowDevice { get; set; }
        public DsDevice KsDevice { get; set; }
        public DsDevice VideoCameraDevice { get; set; }
        /// <summary>
        /// Prefers the DShow device, then KS, then video camera. This is also the device whose path
        /// CombineDevices matches against.
        /// </summary>
        public DsDevice DefaultDsDevice => DShowDevice ?? KsDevice ?? VideoCameraDevice;
    }
}
