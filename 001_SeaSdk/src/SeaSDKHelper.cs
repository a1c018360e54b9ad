/*
 * Wraps the native SeaSDK library through P/Invoke: static extern declarations map the cdecl
 * exports, and instance methods call them with a device index. Program uses it in the order open,
 * configure (integration time, averaging), read wavelengths and spectrum, close. Wavelength and
 * spectrum reads go into fixed 4096-element buffers that are then trimmed to their valid length.
 * High-speed measurement runs as start, get, stop, and two static helpers turn the returned native
 * pointers into managed frame structs and double arrays. Wrappers that take an error code pass the
 * shared last_err field by reference.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace SeaSdk
{
    /// <summary>
    /// All native entry points are static, while the error slot and device lists are per instance,
    /// so separate helpers share the same library but not the error state.
    /// </summary>
    public class SeaSDKHelper
    {
        /// <summary> 
        /// 动态库的名称
        /// </summary>
        private const string DllName = "SeaSDK.dll";

        /// <summary> 
        /// 最大设备个数 
        /// </summary>
        private const Int32 MAX_DEVICE_COUNT = 32;

        // 1.1 Add device

        [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int seasdk_add_TCPIPv4_device(string[] deviceTypeName, string[] ipAddr, uint port);

        // 1.3 Initialize the spectrometer

        [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int seasdk_open_spectrometer(int index, ref Int32 error_code);

        // 1.4 Set trigger mode

        [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int seasdk_set_trigger_mode(int index, ref Int32 error_code, int v);

        // 1.5 Close the spectrometer

        [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int seasdk_close_spectrometer(long index, ref Int32 error_code);

        // 1.6 Close all the spectrometers

        [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int seasdk_close_all_spectrometers(ref Int32 error_code);

        // 2.1 Set integration time

        [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void seasdk_set_integration_time_microsec(int index, ref Int32 error_code, long integration_time_micros);

        // 2.2 Get serial number

        [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int seasdk_get_serial_number(int index, ref Int32 error_code, ref byte buffer, int buffer_length);

        // 2.3 Get model

        [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int seasdk_get_model(int index, ref Int32 errorCode, ref byte buffer, int buffer_length);

        // 2.4 Get wavelengths

        [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int seasdk_get_wavelengths(int index, ref Int32 error_code, ref Double wavelengths, int length);

        // 2.5 Get spectrum

        [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int seasdk_get_formatted_spectrum(int index, ref Int32 error_code, ref Double buffer, int buffer_length);

        // 2.5 Set number of averages 

        [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int seasdk_set_average(int index, ref Int32 error_code, int v);

        // Get min integration time 

        [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int64 seasdk_get_min_integration_time_microsec(int index, ref Int32 error_code);

        // StartHighSpeedMeasure

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int seasdk_start_high_speed_measure(int index, ref int errorCode, IntPtr pDataBuf);

        // GetHighSpeedMeasureSpectrum

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int seasdk_get_high_speed_measure_spectrum(int index, ref int errorCode, ref HighSpeedMeasureData pDataBuf);

        // StopHighSpeedMeasure

        [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int seasdk_stop_high_speed_measure(int index, ref int error_code);

        // 将指针转换为结构体数组
        public static HighSpeedFrameData[] GetFrameDataArray(IntPtr frameDatasPtr, uint frameCount)
        {
            // Reads frameCount structs laid out back to back from frameDatasPtr; a frameCount of 0
            // yields an empty array and reads no memory.
            HighSpeedFrameData[] frameDataArray = new HighSpeedFrameData[frameCount];
            int structSize = Marshal.SizeOf(typeof(HighSpeedFrameData));

            for (int i = 0; i < frameCount; i++)
            {
                // Entry i sits i * structSize bytes past the start; in a 64-bit process the struct
                // marshals to 24 bytes (two ushorts, padding to 8, ulong, pointer), so frame 2
                // starts at offset 48.
                IntPtr currentPtr = IntPtr.Add(frameDatasPtr, i * structSize);
                frameDataArray[i] = Marshal.PtrToStructure<HighSpeedFrameData>(currentPtr);
            }

            return frameDataArray;
        }
        // 将指针转换为double数组
        public static double[] GetDoubleArray(IntPtr bufPtr, int length)
        {
            // length counts doubles, not bytes: Marshal.Copy reads length * 8 bytes from bufPtr,
            // so bufPtr must reference at least that much readable memory.
            double[] result = new double[length];
            Marshal.Copy(bufPtr, result, 0, length);
            return result;
        }


        /// <summary>
        /// Each native call overwrites this slot, so it holds only the code from the most recent
        /// call.
        /// </summary>
        private int last_err = 0;
        private int[] probe_device_list = new int[MAX_DEVICE_COUNT];
        private List<Int64> specified_device_list = new List<Int64>(MAX_DEVICE_COUNT);

        public SeaSDKHelper()
        {
            Trace.Write("LOG: MySeaSDKHelper\n");
        }

        public void setTriggerMode(int Index, int v)
        {
            // Reset to 0 here, unlike the other wrappers, which pass last_err as it stands.
            last_err = 0;
            seasdk_set_trigger_mode(Index, ref last_err, v);
        }

        public String getFirmwareVersion(int Index)
        {
            Trace.Write("LOG: getFirmwareVersion");
            // Returns an empty string for any index without querying the device.
            return "";
        }

        public String convertToString(byte[] str)
        {

            string result = "";
            // Scans exactly the first 100 bytes, so a shorter array throws; zero bytes are skipped
            // rather than ending the string, and every other byte becomes the char with the same
            // code, e.g. bytes 'A','B',0,0,'C' give "ABC".
            for (int i = 0; i < 100; ++i)
            {
                if (str[i] != 0)
                {
                    result += ((char)str[i]).ToString();
                }
            }
            return result;
        }

        public string getName(int Index)
        {
            Trace.Write("LOG: getName\n");
            byte[] model_name = new byte[100];
            // The native call writes through a reference to the first element with 100 as the
            // capacity, and the filled bytes are then decoded by convertToString.
            seasdk_get_model(Index, ref last_err, ref model_name[0], 100);
            return convertToString(model_name);
        }

        public string getSerialNumber(int Index)
        {
            Trace.Write("LOG: getSerialNumber\n");
            byte[] serial_number = new byte[100];
            // Same 100-byte buffer pattern as getName.
            seasdk_get_serial_number(Index, ref last_err, ref serial_number[0], 100);
            return convertToString(serial_number);
        }

        public double[] getWavelengths(int Index)
        {
            Trace.Write("LOG: getWavelengths\n");
            double[] ret = new double[4096];
            // The native return value is ignored here, so the valid length is worked out from the
            // buffer contents instead.
            seasdk_get_wavelengths(Index, ref last_err, ref ret[0], 4096);

            int len = 0;
            // Counts non-zero entries and keeps that many from the start, which matches the data
            // only when valid values come first and zeros trail: 2048 filled entries followed by
            // zeros give len 2048 and result = ret[0..2047].
            for (int i = 0; i < 4096; i++)
            {
                if (ret[i] != 0)
                    ++len;
            }

            double[] result = new double[len];
            for (int i = 0; i < len; ++i)
            {
                result[i] = ret[i];
            }
            return result;
        }

        public double[] getSpectrum(int Index)
        {
            Trace.Write("LOG: getSpectrum\n");
            double[] buffer = new double[4096];
            // The native return value is taken as the point count; it must lie in 0..4096, since a
            // negative value makes the allocation below throw and a larger one makes the copy run
            // past buffer.
            int len = seasdk_get_formatted_spectrum(Index, ref last_err, ref buffer[0], 4096);

            double[] result = new double[len];
            for (int i = 0; i < len; ++i)
            {
                result[i] = buffer[i];
            }
            return result;
        }

        public Int64 getMinIntegrationTime(int Index)
        {
            // The native Int64 is cast to Int32 before widening back, so only values within the
            // Int32 range come back unchanged.
            var ret = (Int32)seasdk_get_min_integration_time_microsec(Index, ref last_err);
            Trace.Write("LOG: getIntegrationTime\n");
            return ret;
        }

        public Int64 getMaxIntegrationTime(int Index)
        {
            // Fixed value independent of Index: 65535 * 1000 = 65,535,000, computed in int
            // arithmetic, which stays below Int32.MaxValue.
            Int64 ret = 65535 * 1000;
            Trace.Write("LOG: getIntegrationTime\n");
            return ret;
        }

        public void setAverage(int Index, Int32 v)
        {
            seasdk_set_average(Index, ref last_err, v);
        }

        public void setIntegrationTime(int Index, Int64 IntegrationTime)
        {
            Trace.Write("LOG: setIntegrationTime\n");
            // The Int64 argument is cast to Int32 before reaching the native long, so only values
            // in the Int32 range arrive as given; Program passes 5000.
            seasdk_set_integration_time_microsec(Index, ref last_err, (Int32)IntegrationTime);
        }

        public Int32 openSpectrometers(int Index)
        {
            Trace.Write("LOG: openSpectrometers");
            Int32 count = 0;
            // A native return of 0 is treated as success, so the method returns 1 when the open
            // succeeds and 0 otherwise.
            Int32 ret = seasdk_open_spectrometer(Index, ref last_err);
            if (ret == 0)
                ++count;
            return count;
        }

        public void closeSpectrometers(int Index)
        {
            Trace.Write("LOG: closeAllSpectrometers");
            // The int index is widened to long to match this import, whose index parameter differs
            // from the int used by the other imports.
            seasdk_close_spectrometer(Index, ref last_err);
        }

        public void closeAllSpectrometers()
        {
            Trace.Write("LOG: closeAllSpectrometers");
            seasdk_close_all_spectrometers(ref last_err);
        }

        public void Dispose()
        {
            // Delegates to closeAllSpectrometers, which takes no index.
            closeAllSpectrometers();
            Trace.Write("LOG: Dispose");
        }

        // 1.1 Add device
        public int addTCPIPv4Device(string[] deviceTypeName, string[] ipAddr, uint port)
        {
            // Passes the string arrays to native code with Unicode marshaling and returns its
            // result; this call has no error-code argument, so last_err is left unchanged.
            return seasdk_add_TCPIPv4_device(deviceTypeName, ipAddr, port);
        }

        // 3.1 StartHighSpeedMeasure
        public int startHighSpeedMeasure(int index, IntPtr pDataBuf)
        {
            // pDataBuf is passed as an untyped pointer; the helper neither allocates nor frees it.
            return seasdk_start_high_speed_measure(index, ref last_err, pDataBuf);
        }
        // 3.2 GetHighSpeedMeasureSpectrum
        public int getHighSpeedMeasureSpectrum(int index, ref HighSpeedMeasureData pDataBuf)
        {
            // The native side fills the caller's struct in place; its frame_datas and frame_count
            // can then go to GetFrameDataArray, and each frame's buf to GetDoubleArray.
            return seasdk_get_high_speed_measure_spectrum(index, ref last_err, ref pDataBuf);
        }
        // 3.3 StopHighSpeedMeasure
        public int stopHighSpeedMeasure(int index)
        {
            // Returns the native status unchanged.
            return seasdk_stop_high_speed_measure(index, ref last_err);
        }
    }
}
