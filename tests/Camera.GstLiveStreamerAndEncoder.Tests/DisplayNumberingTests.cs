/*
 * Checks how WindowsDisplaySlotProvider numbers monitors from display-path rows, with the native
 * query and the session id replaced by delegates. Row builds an active, available path whose
 * source and target share the adapter and id, so only the output technology, GDI name and X
 * position vary.
 */
using System.Collections.Generic;
using Xunit;

namespace Camera.GstLiveStreamerAndEncoder.Tests
{
    public class DisplayNumberingTests
    {
        private static RawPathRow Row(ulong adapter, uint target, uint technology, string gdiName, int x)
        {
            return new RawPathRow
            {
                SourceAdapterLuid = adapter, SourceId = target, TargetAdapterLuid = adapter, TargetId = target, Active = true,
                TargetAvailable = true, OutputTechnology = technology, ViewGdiDeviceName = gdiName, HasSourceMode = true, X = x, W = 1920, H = 1080,
            };
        }

        [Fact]
        public void InternalPanelFirstThenDisplayPortBeforeHdmiOnAnOlderWindows()
        {
            var rows = new List<RawPathRow>
            {
                Row(2, 1, 5, @"\\.\DISPLAY1", 0),
                Row(2, 2, 10, @"\\.\DISPLAY2", 1920),
                Row(1, 7, 0x80000000, @"\\.\DISPLAY3", -1920),
            };
            // The fake refuses any attempt carrying VirtualRefreshRateAware with
            // ErrorInvalidParameter. The expected two entries therefore show one refused attempt
            // followed by one retry that returned rows.
            var askedFlags = new List<uint>();
            var provider = new WindowsDisplaySlotProvider
            {
                SessionId = () => 1,
                QueryAttempt = flags =>
                {
                    askedFlags.Add(flags);
                    return (flags & WindowsDisplaySlotProvider.VirtualRefreshRateAware) != 0
                        ? new NativeQueryAttempt { Flags = flags, Error = WindowsDisplaySlotProvider.ErrorInvalidParameter }
                        : new NativeQueryAttempt { Flags = flags, Rows = rows };
                },
            };
            var screens = new[]
            {
                new LiveScreenRow(0, @"\\.\DISPLAY1", true, 0, 0, 1920, 1080),
                new LiveScreenRow(1, @"\\.\DISPLAY2", false, 1920, 0, 1920, 1080),
                new LiveScreenRow(2, @"\\.\DISPLAY3", false, -1920, 0, 1920, 1080),
            };

            // Slots follow neither GDI numbers nor X order. DISPLAY3, on adapter 1 with technology
            // 0x80000000, is expected as 1, DISPLAY2 with technology 10 as 2, and DISPLAY1, the
            // primary screen, as 3.
            var map = provider.Discover(false, screens);

            Assert.True(map.Available, map.Reason);
            Assert.Equal(1, map.SlotByGdiName["DISPLAY3"]);
            Assert.Equal(2, map.SlotByGdiName["DISPLAY2"]);
            Assert.Equal(3, map.SlotByGdiName["DISPLAY1"]);
            Assert.Equal(new uint[] { 81, 17 }, askedFlags);
        }
    }
}
