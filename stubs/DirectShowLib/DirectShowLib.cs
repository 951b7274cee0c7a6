// Stand-in for DirectShowLib (the .NET wrapper of DirectShow's COM device enumeration and filter
// graph). Devices are hardware reached over COM, so this plain stand-in enumerates no devices: every
// category is empty, a filter graph adds no source filter and a filter has no pins. Only the members
// Camera.GstLiveStreamerAndEncoder calls are here, with the public DirectShow GUIDs.
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DirectShowLib
{
    public class DsDevice : IDisposable
    {
        public DsDevice(IMoniker mon)
        {
            Mon = mon;
        }

        public IMoniker Mon { get; private set; }

        public string Name { get; set; }

        public string DevicePath { get; set; }

        /// <summary>
        /// Lists the devices of a category: none, there is no device enumerator here.
        /// </summary>
        public static DsDevice[] GetDevicesOfCat(Guid filterCategory)
        {
            return new DsDevice[0];
        }

        public void Dispose()
        {
            Mon = null;
        }
    }

    public static class FilterCategory
    {
        public static readonly Guid AudioInputDevice = new Guid("33d9a762-90c8-11d0-bd43-00a0c911ce86");
    }

    public static class PinCategory
    {
        public static readonly Guid Capture = new Guid("fb6c4281-0353-11d1-905f-0000c0cc16ba");
        public static readonly Guid Preview = new Guid("fb6c4282-0353-11d1-905f-0000c0cc16ba");
        public static readonly Guid Still = new Guid("fb6c428a-0353-11d1-905f-0000c0cc16ba");
    }

    /// <summary>
    /// Format type GUIDs as upper-case text, the form the callers compare them in.
    /// </summary>
    public static class FormatType
    {
        public const string VIDEOINFOHEADER = "05589F80-C356-11CE-BF01-00AA0055595A";
        public const string VIDEOINFOHEADER2 = "F72A76A0-EB0A-11D0-ACE4-0000C0CC16BA";
    }

    public interface IPin
    {
    }

    public interface IBaseFilter
    {
    }

    public interface IFilterGraph2
    {
        int AddSourceFilterForMoniker(IMoniker pMoniker, IBindCtx pCtx, string lpcwstrFilterName, out IBaseFilter ppFilter);
    }

    public interface IAMStreamConfig
    {
        int GetNumberOfCapabilities(out int piCount, out int piSize);

        int GetStreamCaps(int iIndex, out AMMediaType ppmt, IntPtr pSCC);
    }

    /// <summary>
    /// A filter graph without filters: no moniker binds to a source filter here.
    /// </summary>
    public class FilterGraph : IFilterGraph2
    {
        private const int VfwENotFound = unchecked((int)0x80040216);

        public int AddSourceFilterForMoniker(IMoniker pMoniker, IBindCtx pCtx, string lpcwstrFilterName, out IBaseFilter ppFilter)
        {
            ppFilter = null;
            return VfwENotFound;
        }
    }

    public static class DsFindPin
    {
        /// <summary>
        /// Finds the index-th pin of a category: no filter here has pins.
        /// </summary>
        public static IPin ByCategory(IBaseFilter vSource, Guid pinCategory, int iIndex)
        {
            return null;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        [MarshalAs(UnmanagedType.Bool)] public bool fixedSizeSamples;
        [MarshalAs(UnmanagedType.Bool)] public bool temporalCompression;
        public int sampleSize;
        public Guid formatType;
        public IntPtr unkPtr;
        public int formatSize;
        public IntPtr formatPtr;
    }

    public static class DsUtils
    {
        /// <summary>
        /// Releases the format block of a media type.
        /// </summary>
        public static void FreeAMMediaType(AMMediaType mediaType)
        {
            if (mediaType == null)
            {
                return;
            }

            if (mediaType.formatSize != 0 && mediaType.formatPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(mediaType.formatPtr);
            }

            mediaType.formatSize = 0;
            mediaType.formatPtr = IntPtr.Zero;
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public class BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int ImageSize;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class DsRect
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader
    {
        public DsRect SrcRect;
        public DsRect TargetRect;
        public int BitRate;
        public int BitErrorRate;
        public long AvgTimePerFrame;
        public BitmapInfoHeader BmiHeader;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader2
    {
        public DsRect SrcRect;
        public DsRect TargetRect;
        public int BitRate;
        public int BitErrorRate;
        public long AvgTimePerFrame;
        public int InterlaceFlags;
        public int CopyProtectFlags;
        public int PictAspectRatioX;
        public int PictAspectRatioY;
        public int ControlFlags;
        public int Reserved2;
        public BitmapInfoHeader BmiHeader;
    }
}
