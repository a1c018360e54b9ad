/*
 * Sequential-layout structs matching native high-speed measurement records; GetFrameDataArray
 * reads frame_count consecutive HighSpeedFrameData entries from frame_datas.
 */
using System;
using System.Runtime.InteropServices;

namespace SeaSdk
{
    [StructLayout(LayoutKind.Sequential)]
    public struct HighSpeedFrameData
    {
        public ushort buf_len;
        public ushort frame_number;
        public ulong timestamp;
        public IntPtr buf;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct HighSpeedMeasureData
    {
        public uint frame_count;
        public IntPtr frame_datas;
    }
}
