/*
 * Drives SeaSDKHelper directly against the native library: opening by index, the name and serial
 * number of a device added over TCP, the pixel count, signal scaling with integration time, and
 * reading frame structs out of unmanaged memory. Each device test ends by closing all
 * spectrometers, since they stay open in the native library.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using SeaSdk;
using Xunit;

namespace NetSpectrometerDemo.Tests
{
    // One class, so that these tests, which share the native library's devices, run one at a time.
    public class SeaSDKHelperTests
    {
        /// <summary>
        /// xUnit builds a new instance, and so a new helper, for each test, but the devices it
        /// opens are shared.
        /// </summary>
        readonly SeaSDKHelper helper = new SeaSDKHelper();

        [Fact]
        public void OpenSpectrometersCountsOnlyADeviceThatOpens()
        {
            Assert.Equal(1, helper.openSpectrometers(0));
            // Nothing opens at index 5, so the count is 0.
            Assert.Equal(0, helper.openSpectrometers(5));
            helper.closeAllSpectrometers();
        }

        [Fact]
        public void NameAndSerialNumberAreTheDevicesTexts()
        {
            byte[] deviceTypeName = Encoding.UTF8.GetBytes("OH7020");
            byte[] ipAddr = Encoding.UTF8.GetBytes("127.0.0.1");
            // Passing the first byte by reference hands the native side the start of each array.
            int index = helper.addTCPIPv4Device(ref deviceTypeName[0], ref ipAddr[0], 8888);
            Assert.True(index >= 32);
            Assert.Equal(1, helper.openSpectrometers(index));
            Assert.Equal(1, helper.openSpectrometers(0));

            Assert.Equal("OH7020", helper.getName(index));
            string serialNumber = helper.getSerialNumber(index);
            Assert.NotEqual("", serialNumber);
            // A serial number that differs from device 0's shows the added device is a separate
            // one.
            Assert.NotEqual(helper.getSerialNumber(0), serialNumber);
            helper.closeAllSpectrometers();
        }

        [Fact]
        public void GetWavelengthsGivesOneValueAPixel()
        {
            helper.openSpectrometers(0);
            Assert.Equal(2048, helper.getWavelengths(0).Length);
            helper.closeAllSpectrometers();
        }

        [Fact]
        public void TwiceTheIntegrationTimeGivesTwiceTheSignalAboveDark()
        {
            helper.openSpectrometers(0);
            helper.setAverage(0, 10);
            helper.setIntegrationTime(0, helper.getMinIntegrationTime(0));
            // The sum at the shortest integration time is the dark offset; for example, dark 1000,
            // with 1500 at 2000 and 2000 at 4000, gives 500 and 1000, a ratio of 2.0.
            double dark = helper.getSpectrum(0).Sum();
            helper.setIntegrationTime(0, 2000);
            double single = helper.getSpectrum(0).Sum() - dark;
            helper.setIntegrationTime(0, 4000);
            double twice = helper.getSpectrum(0).Sum() - dark;
            helper.closeAllSpectrometers();

            Assert.True(single > 0);
            Assert.InRange(twice / single, 1.95, 2.05);
        }

        [Fact]
        public void FramesAndTheirSpectraAreReadFromNativeMemory()
        {
            int frameSize = Marshal.SizeOf<HighSpeedFrameData>();
            IntPtr frames = Marshal.AllocHGlobal(2 * frameSize);
            IntPtr spectrum = Marshal.AllocHGlobal(3 * sizeof(double));
            try
            {
                Marshal.Copy(new[] { 1.5, 2.5, 3.5 }, 0, spectrum, 3);
                Marshal.StructureToPtr(new HighSpeedFrameData { buf_len = 2, frame_number = 7, timestamp = 100 }, frames, false);
                // The second frame sits one struct size after the first, and only it points at the
                // three doubles.
                Marshal.StructureToPtr(new HighSpeedFrameData { buf_len = 3, frame_number = 8, timestamp = 200, buf = spectrum }, frames + frameSize, false);

                HighSpeedFrameData[] read = SeaSDKHelper.GetFrameDataArray(frames, 2);

                Assert.Equal(new ushort[] { 7, 8 }, read.Select(f => f.frame_number));
                Assert.Equal(new ulong[] { 100, 200 }, read.Select(f => f.timestamp));
                Assert.Equal(new[] { 1.5, 2.5, 3.5 }, SeaSDKHelper.GetDoubleArray(read[1].buf, read[1].buf_len));
                // A zero count with a null pointer must give an empty array.
                Assert.Empty(SeaSDKHelper.GetFrameDataArray(IntPtr.Zero, 0));
            }
            finally
            {
                // AllocHGlobal memory is not garbage collected, so it is freed here even when an
                // assertion throws.
                Marshal.FreeHGlobal(frames);
                Marshal.FreeHGlobal(spectrum);
            }
        }
    }
}
