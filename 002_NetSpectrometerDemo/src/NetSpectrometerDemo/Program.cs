/*
 * Registers a network spectrometer with the SDK by device type name, IP address and port, opens it
 * and runs a high-speed acquisition loop. The loop polls for a batch of frames every 300 ms and
 * prints the batch size and the first pixel of the first frame. It keeps a running frame total.
 * When the loop ends it stops acquisition, sets the trigger mode back to 1, prints the total and
 * elapsed time, and closes all devices. The IP address comes from the first command-line argument
 * when one is given.
 */
using System;
using System.Diagnostics;
using System.Threading;
using SeaSdk;

namespace NetSpectrometerDemo
{
    class Program
    {
        /// <summary>
        /// One helper instance serves every call, so they all share its last_err field.
        /// </summary>
        static SeaSDKHelper helper = new SeaSDKHelper();
        static void Main(string[] args)
        {
            // The helper takes byte references, so passing element 0 gives the native side the
            // start of each encoded array.
            byte[] deviceTypeName = System.Text.Encoding.UTF8.GetBytes("OH7020");
            byte[] ipAddr = System.Text.Encoding.UTF8.GetBytes(args.Length > 0 ? args[0] : "203.0.113.30");
            uint port = 8888;

            // The returned value is used as the device index in every later call, and this code
            // treats results below 32 as failure.
            int index = helper.addTCPIPv4Device(ref deviceTypeName[0], ref ipAddr[0], port);
            if (index < 32)
            {
                System.Console.WriteLine("添加网络设备失败！");
                System.Console.ReadKey();
                return;
            }

            // openSpectrometers returns 1 on success and 0 otherwise.
            if (helper.openSpectrometers(index) <= 0)
            {
                System.Console.WriteLine("打开网络设备失败！");
                System.Console.ReadKey();
                return;
            }

            helper.setIntegrationTime(index, 1);
            helper.setTriggerMode(index, 4);
            // A zero pointer means no caller-owned buffer is handed to the start call.
            helper.startHighSpeedMeasure(index, IntPtr.Zero);

            HighSpeedMeasureData measureData = new HighSpeedMeasureData();
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            UInt32 total_count = 0;
            while (true)
            {
                helper.getHighSpeedMeasureSpectrum(index, ref measureData);
                // When frame_count is 0 this yields an empty array, which is why frames[0] is only
                // read inside the guard below.
                var frames = SeaSDKHelper.GetFrameDataArray(measureData.frame_datas, measureData.frame_count);
                if (measureData.frame_count > 0)
                {
                    var spec = SeaSDKHelper.GetDoubleArray(frames[0].buf, frames[0].buf_len);
                    System.Console.WriteLine(string.Format("Frame count: {0} The first pixel of the first frame: {1}", measureData.frame_count, spec[0]));
                }
                total_count += measureData.frame_count;
                System.Threading.Thread.Sleep(300);
                // The total must exceed 10000. At 100 frames per poll it reaches 10000 after 100
                // polls and only breaks on poll 101, at 10100.
                if (total_count > 10000)
                {
                    break;
                }
            }
            helper.stopHighSpeedMeasure(index);
            helper.setTriggerMode(index, 1);

            System.Console.WriteLine(string.Format("Total count: {0}", total_count));
            stopwatch.Stop();
            System.Console.WriteLine(string.Format("elapsed time：{0}ms.", stopwatch.ElapsedMilliseconds));

            helper.closeAllSpectrometers();
            System.Console.ReadKey();
        }
    }
}
