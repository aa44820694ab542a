/*
 * Decodes a raw sample buffer into a shared static array of 16-bit values and converts ints to and
 * from big-endian 4-byte groups in message buffers. Samples sit after a 4-byte header, two
 * little-endian bytes each. Make_Raw_to_Int fills the array that get_Data later reads, so it must
 * run first for each frame.
 */
using System;

namespace GUI.Model
{
    internal class Data_Filter
    {
        /// <summary>
        /// Shared by all callers; EnsureSize reallocates it when MainModel.beam_value changes,
        /// which discards the decoded values.
        /// </summary>
        private static int[] Length_data = new int[MainModel.beam_value];

        private static void EnsureSize()
        {
            if (Length_data.Length != MainModel.beam_value)
            {
                Length_data = new int[MainModel.beam_value];
            }
        }

        public static void Make_Raw_to_Int(byte[] raw_data)
        {
            EnsureSize();
            if (raw_data == null)
            {
                Array.Clear(Length_data, 0, Length_data.Length);
                return;
            }

            int expectedSamples = MainModel.beam_value;
            // Counts the whole samples after the header, capped at beam_value: a 10-byte buffer
            // gives (10-4)/2 = 3, and buffers shorter than 4 bytes give 0.
            int available = Math.Min(expectedSamples, Math.Max(0, (raw_data.Length - 4) / 2));

            for (int i = 0; i < available; i++)
            {
                int index = (i << 1) + 4;
                // Low byte first: bytes 0x34, 0x12 give 0x1234.
                Length_data[i] = (raw_data[index + 1] << 8) | raw_data[index];
            }

            if (available < expectedSamples)
            {
                // Zeroes the tail so a short buffer leaves no values from the previous frame.
                Array.Clear(Length_data, available, expectedSamples - available);
            }
        }

        /// <summary>
        /// The index must lie within 0 to beam_value-1, or the array access throws.
        /// </summary>
        public static int get_Data(int index)
        {
            return Length_data[index];
        }

        public static int ReadData(byte[] rawData, int index)
        {
            if (rawData == null || index < 0)
            {
                return 0;
            }

            int offset = (index << 1) + 4;
            // Returns 0 instead of throwing when either byte of the sample lies outside the
            // buffer.
            if (offset + 1 >= rawData.Length)
            {
                return 0;
            }

            return (rawData[offset + 1] << 8) | rawData[offset];
        }

        /// <summary>
        /// Writes 8 bytes, so msg needs room through Start_array_Number+7.
        /// </summary>
        public static void Int_to_Byte(int First_Value, int Second_Value, byte[] msg, int Start_array_Number)
        {
            WriteInt32BigEndian(First_Value, msg, Start_array_Number);
            WriteInt32BigEndian(Second_Value, msg, Start_array_Number + 4);
        }

        public static void Int_to_4Byte(int First_Value, byte[] msg, int Start_array_Number)
        {
            WriteInt32BigEndian(First_Value, msg, Start_array_Number);
        }

        public static void Byte_to_Int(int Start_array_Number, byte[] msg, out int First_Value, out int Second_Value)
        {
            First_Value = ReadInt32BigEndian(msg, Start_array_Number);
            Second_Value = ReadInt32BigEndian(msg, Start_array_Number + 4);
        }

        public static void Byte_to_1Int(int Start_array_Number, byte[] msg, out int First_Value)
        {
            First_Value = ReadInt32BigEndian(msg, Start_array_Number);
        }

        private static void WriteInt32BigEndian(int value, byte[] msg, int start)
        {
            msg[start] = (byte)((value >> 24) & 0xFF);
            msg[start + 1] = (byte)((value >> 16) & 0xFF);
            msg[start + 2] = (byte)((value >> 8) & 0xFF);
            msg[start + 3] = (byte)(value & 0xFF);
        }

        private static int ReadInt32BigEndian(byte[] msg, int start)
        {
            // The top byte lands in the sign bit, so values at or above 0x80 in msg[start] give
            // negative results.
            return (msg[start] << 24) | (msg[start + 1] << 16) | (msg[start + 2] << 8) | msg[start + 3];
        }
    }
}
