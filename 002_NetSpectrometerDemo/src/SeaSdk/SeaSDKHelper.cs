/*
 * Wraps the SeaSDK native library through cdecl P/Invoke entry points. Instance methods take a
 * device index and pass the shared last_err field by reference as the native error output, so each
 * call overwrites the previous code. Static helpers copy the native frame structures and double
 * buffers of high-speed mode into managed arrays. The order used by the demo is: add a device to
 * get an index, open it, configure it, start high-speed measurement, poll, stop, then close.
 * String and spectrum reads use fixed buffers of 100 bytes and 4096 doubles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace SeaSdk
{
    public class SeaSDKHelper
    {
        private const string DllName = "SeaSDK.dll";
        private const int MAX_DEVICE_COUNT = 32;
        /// <summary>
        /// Error output shared by all instance calls; only setTriggerMode resets it to 0 before
        /// calling.
        /// </summary>
        private int last_err = 0;
        private int[] probe_device_list = new int[MAX_DEVICE_COUNT];
        private List<long> specified_device_list = new List<long>(MAX_DEVICE_COUNT);

        /// <summary>
        /// Parameters declared as ref Byte or ref double receive a pointer to the first element of
        /// the caller's array, so the array must be at least as long as the length argument.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int seasdk_add_TCPIPv4_device(ref Byte deviceTypeName, ref Byte ipAddr, UInt32 port);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int seasdk_open_spectrometer(int index, ref int error_code);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int seasdk_set_trigger_mode(int index, ref int error_code, int v);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int seasdk_close_spectrometer(long index, ref int error_code);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int seasdk_close_all_spectrometers(ref int error_code);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void seasdk_set_integration_time_microsec(int index, ref int error_code, long integration_time_micros);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int seasdk_get_serial_number(int index, ref int error_code, ref byte buffer, int buffer_length);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int seasdk_get_model(int index, ref int errorCode, ref byte buffer, int buffer_length);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int seasdk_get_wavelengths(int index, ref int error_code, ref double wavelengths, int length);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int seasdk_get_formatted_spectrum(int index, ref int error_code, ref double buffer, int buffer_length);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int seasdk_set_average(int index, ref int error_code, int v);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern long seasdk_get_min_integration_time_microsec(int index, ref int error_code);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int seasdk_start_high_speed_measure(int index, ref int errorCode, IntPtr pDataBuf);

        /// <summary>
        /// The native side fills frame_count and frame_datas in the struct passed by reference.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int seasdk_get_high_speed_measure_spectrum(int index, ref int errorCode, ref HighSpeedMeasureData pDataBuf);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int seasdk_stop_high_speed_measure(int index, ref int error_code);

        public SeaSDKHelper()
        {
            Trace.Write("LOG: MySeaSDKHelper\n");
        }
        public void setTriggerMode(int Index, int v)
        {
            last_err = 0;
            seasdk_set_trigger_mode(Index, ref last_err, v);
        }

        public string getFirmwareVersion(int Index)
        {
            Trace.Write("LOG: getFirmwareVersion");
            return "";
        }

        /// <summary>
        /// Reads exactly the first 100 bytes and appends each non-zero byte as a char of the same
        /// code value. It skips zero bytes rather than stopping at them, so {65,0,66,...} gives
        /// "AB". An array shorter than 100 throws IndexOutOfRangeException.
        /// </summary>
        public string convertToString(byte[] str)
        {
            String s = "";
            for (int i = 0; i < 100; i++)
            {
                if (str[i] != 0)
                {
                    s += ((char)str[i]).ToString();
                }
            }
            return s;
        }

        public string getName(int Index)
        {
            Trace.Write("LOG: getName\n");
            Byte[] buffer = new Byte[100];
            // The 100-byte buffer matches the fixed length that convertToString reads.
            seasdk_get_model(Index, ref last_err, ref buffer[0], 100);
            return convertToString(buffer);
        }

        public string getSerialNumber(int Index)
        {
            Trace.Write("LOG: getSerialNumber\n");
            Byte[] buffer = new Byte[100];
            seasdk_get_serial_number(Index, ref last_err, ref buffer[0], 100);
            return convertToString(buffer);
        }

        public double[] getWavelengths(int Index)
        {
            Trace.Write("LOG: getWavelengths\n");
            double[] wavelengths = new double[4096];
            // The native return value is ignored here; the length is found by scanning instead.
            seasdk_get_wavelengths(Index, ref last_err, ref wavelengths[0], 4096);
            int len = 0;
            // Counts non-zero entries anywhere in the 4096 slots, then copies that many from the
            // start. For example, [400.1, 400.5, 0, ...] gives two values.
            for (int i = 0; i < 4096; i++)
            {
                if (wavelengths[i] != 0.0)
                    len++;
            }
            double[] valid_wavelengths = new double[len];
            for (int i = 0; i < len; i++)
            {
                valid_wavelengths[i] = wavelengths[i];
            }
            return valid_wavelengths;
        }

        public double[] getSpectrum(int Index)
        {
            Trace.Write("LOG: getSpectrum\n");
            double[] formatted_spectrum = new double[4096];
            // Here the native return value is the pixel count used to trim the buffer; a negative
            // value would make the array allocation throw.
            int len = seasdk_get_formatted_spectrum(Index, ref last_err, ref formatted_spectrum[0], 4096);
            double[] valid_spectrum = new double[len];
            for (int i = 0; i < len; i++)
            {
                valid_spectrum[i] = formatted_spectrum[i];
            }
            return valid_spectrum;
        }

        public long getMinIntegrationTime(int Index)
        {
            long get_min_it = (int)seasdk_get_min_integration_time_microsec(Index, ref last_err);
            Trace.Write("LOG: getIntegrationTime\n");
            return get_min_it;
        }

        public long getMaxIntegrationTime(int Index)
        {
            // A fixed value returned without any native call.
            long get_max_it = 65535000;
            Trace.Write("LOG: getIntegrationTime\n");
            return get_max_it;
        }
        /// <summary>
        /// 设置采集平均次数
        /// </summary>
        /// <param name="Index">光谱仪的索引号</param>
        /// <param name="v">平均次数</param>
        public void setAverage(int Index, int v)
        {
            seasdk_set_average(Index, ref last_err, v);
        }
        
        /// <summary>
        /// 设置采集积分时间
        /// </summary>
        /// <param name="Index">光谱仪的索引号</param>
        /// <param name="IntegrationTime">积分时间 单位-微秒</param>
        public void setIntegrationTime(int Index, long IntegrationTime)
        {
            Trace.Write("LOG: setIntegrationTime\n");
            seasdk_set_integration_time_microsec(Index, ref last_err, (int)IntegrationTime);
        }
        /// <summary>
        /// Opens the connection with the specified spectrometer.
        /// </summary>
        /// <returns>1 if the spectrometer was opened, otherwise 0.</returns>
        public int openSpectrometers(int Index)
        {
            Trace.Write(@"LOG: openSpectrometers");
            int cnt = 0;
            // A native return of 0 means success and is turned into a count of 1.
            int err = seasdk_open_spectrometer(Index, ref last_err);
            if (err == 0)
                cnt++;
            return cnt;
        }

        /// <summary>
        /// Closes the connection with the specified spectrometer.
        /// </summary>
        /// <param name="Index">Index of the spectrometer to close connection with.</param>
        public void closeSpectrometers(int Index)
        {
            Trace.Write(@"LOG: closeAllSpectrometers");
            // The index is widened to long to match this native signature.
            seasdk_close_spectrometer(Index, ref last_err);
        }

        /// <summary>
        /// Close the connection with all the spectrometers.
        /// </summary>
        public void closeAllSpectrometers()
        {
            Trace.Write(@"LOG: closeAllSpectrometers");
            seasdk_close_all_spectrometers(ref last_err);
        }

        /// <summary>
        /// Closes every device through the shared close-all path, then logs.
        /// </summary>
        public void Dispose()
        {
            closeAllSpectrometers();
            Trace.Write(@"LOG: Dispose");
        }


        public int addTCPIPv4Device(ref Byte deviceTypeName, ref Byte ipAddr, UInt32 port)
        {
            // Returns the native result unchanged; callers use it as the device index.
            return seasdk_add_TCPIPv4_device(ref deviceTypeName, ref ipAddr, port);
        }

        public int startHighSpeedMeasure(int index, IntPtr pDataBuf)
        {
            return seasdk_start_high_speed_measure(index, ref last_err, pDataBuf);
        }

        public int getHighSpeedMeasureSpectrum(int index, ref HighSpeedMeasureData pDataBuf)
        {
            return seasdk_get_high_speed_measure_spectrum(index, ref last_err, ref pDataBuf);
        }

        public int stopHighSpeedMeasure(int index)
        {
            return seasdk_stop_high_speed_measure(index, ref last_err);
        }

        // Convert struct array to a managed array
        public static HighSpeedFrameData[] GetFrameDataArray(IntPtr frameDatasPtr, UInt32 frameCount)
        {
            // A frameCount of 0 gives an empty array without reading the pointer. Each element is
            // read one marshaled struct size apart. On 64-bit that size is 24 bytes (2+2, 4
            // padding, 8, 8), so frame i starts at i*24.
            HighSpeedFrameData[] frameDataArray = new HighSpeedFrameData[frameCount];
            int structSize = Marshal.SizeOf(typeof(HighSpeedFrameData));
            for (int i = 0; i < frameCount; i++)
            {
                IntPtr structPtr = IntPtr.Add(frameDatasPtr, i * structSize);
                frameDataArray[i] = Marshal.PtrToStructure<HighSpeedFrameData>(structPtr);
            }
            return frameDataArray;
        }

        // Convert double* buffer to a managed array
        public static double[] GetDoubleArray(IntPtr bufPtr, int length)
        {
            double[] buffer = new double[length];
            // Copies length doubles from native memory. Program passes the UInt16 buf_len, which
            // widens to int here.
            Marshal.Copy(bufPtr, buffer, 0, length);
            return buffer;
        }

    }

    /// <summary>
    /// The marshaled layout must match the native frame struct, because GetFrameDataArray steps
    /// through native memory by its size. buf is read as buf_len doubles.
    /// </summary>
    public struct HighSpeedFrameData
    {
        public UInt16 buf_len;        // len of buffer
        public UInt16 frame_number;   // frame number
        public UInt64 timestamp;      // timestamp (arb. units)
        public IntPtr buf;        // buffer
    }

    /// <summary>
    /// frame_datas points to frame_count consecutive HighSpeedFrameData structs and is decoded by
    /// GetFrameDataArray.
    /// </summary>
    public struct HighSpeedMeasureData
    {
        public UInt32 frame_count;            // Number of frames in the buffer
        public IntPtr frame_datas;            // Pointer to an array of HighSpeedFrameData structures
    }

}
