/*
 * Turns a raw waveform reply into a PowerWaveform. The first 20 bytes are marshaled into a packed
 * header struct and each header field has its byte order reversed; every following 4-byte group is
 * reversed and read as a float sample. The extension methods supply the byte reversal and the
 * zero-padded struct marshaling.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Calrira.PowerSensor
{
    public static class SensorDataExtensions
    {
        public static byte[] SwapEndian(this byte[] src)
        {
            byte[] dst = new byte[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                // Writes each element to its mirrored position, so {1, 2, 3} becomes {3, 2, 1} in
                // a new array and the source is left unchanged.
                dst[dst.Length - i - 1] = src[i];
            }
            return dst;
        }

        public static uint SwapEndian(this uint value)
        {
            // BitConverter uses the host byte order, so this round trip reverses the value's
            // bytes: 0x01020304 becomes 0x04030201.
            return BitConverter.ToUInt32(BitConverter.GetBytes(value).SwapEndian(), 0);
        }

        public static float SwapEndian(this float value)
        {
            return BitConverter.ToSingle(BitConverter.GetBytes(value).SwapEndian(), 0);
        }

        //converts byte[] to struct
        public static T ByteArrayToStruct<T>(this byte[] data) where T : struct
        {
            T result = new T();
            if (data != null)
            {
                // The working buffer always has the struct's marshaled size, so shorter input is
                // zero-padded and longer input is truncated; a 12-byte buffer fills the first
                // three header fields and leaves the rest zero. Null input returns default(T).
                byte[] data_to_fit_struct = new byte[Marshal.SizeOf(result)];
                int bytes_to_copy = Math.Min(Marshal.SizeOf(result), data.Length);
                Array.Copy(data, data_to_fit_struct, bytes_to_copy);
                GCHandle Handle = GCHandle.Alloc(data_to_fit_struct, GCHandleType.Pinned);
                result = (T)Marshal.PtrToStructure(Handle.AddrOfPinnedObject(), typeof(T));
                Handle.Free();
            }

            return result;

        }
    }

    public class PowerWaveform
    {
        public uint Timestamp;
        public float FirstSampleTime;
        public float LastSampleTime;
        public float SampleInterval;
        public uint NumberOfSamples;
        public float[] Samples;

        public static PowerWaveform FromBuffer(byte[] buffer)
        {
            PowerWaveformHeaderStruct header = buffer.ByteArrayToStruct<PowerWaveformHeaderStruct>();
            var waveform = new PowerWaveform()
            {
                Timestamp = header.timestamp.SwapEndian(),
                FirstSampleTime = header.xMin.SwapEndian(),
                LastSampleTime = header.xMax.SwapEndian(),
                SampleInterval = header.xInterval.SwapEndian(),
                NumberOfSamples = header.numPoints.SwapEndian()
            };

            //Convert bytes to power samples.
            List<float> samples = new List<float>();
            // The sample count comes from the buffer length, not from NumberOfSamples: a 28-byte
            // buffer yields two samples, read at offsets 20 and 24. A remainder shorter than 4
            // bytes makes Array.Copy throw.
            for (int i = 20; i < buffer.Length; i = i + 4)
            {
                byte[] reverseSample = new byte[4];
                Array.Copy(buffer, i, reverseSample, 0, reverseSample.Length);
                Array.Reverse(reverseSample);
                samples.Add(BitConverter.ToSingle(reverseSample, 0));
            }
            waveform.Samples = samples.ToArray();

            return waveform;
        }

        /// <summary>
        /// Pack = 1 with five 4-byte fields gives a 20-byte layout, which matches the sample start
        /// offset in FromBuffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct PowerWaveformHeaderStruct
        {
            public UInt32 timestamp;
            public float xMin;
            public float xMax;
            public float xInterval;
            public UInt32 numPoints;
        }
    }
}
