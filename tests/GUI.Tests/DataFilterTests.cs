/*
 * Checks Data_Filter's static decoding helpers. A scan frame has a four-byte header followed by
 * one little-endian 16-bit sample per beam. Make_Raw_to_Int stores these samples in static state
 * that get_Data reads, while ReadData reads one sample straight from a frame. Each test decodes
 * its own frame before asserting, because the stored samples outlive a test. The last test
 * round-trips signed ints through the big-endian pair and single writers and readers.
 */
using GUI.Model;
using Xunit;

namespace GUI.Tests
{
    public class DataFilterTests
    {
        [Fact]
        public void ReadsLittleEndianSamplesAfterTheHeader()
        {
            // The frame holds exactly beam_value samples after the header, so its last two bytes
            // are the last beam's sample.
            byte[] frame = new byte[4 + MainModel.beam_value * 2];
            // The low byte comes first, so 0x34 then 0x12 reads back as 0x1234.
            frame[4] = 0x34;
            frame[5] = 0x12;
            // 0x03E8 is 1000, placed last so that index beam_value - 1 is shown to be reached.
            frame[frame.Length - 2] = 0xE8;
            frame[frame.Length - 1] = 0x03;

            Data_Filter.Make_Raw_to_Int(frame);

            Assert.Equal(0x1234, Data_Filter.get_Data(0));
            Assert.Equal(1000, Data_Filter.get_Data(MainModel.beam_value - 1));
            Assert.Equal(0x1234, Data_Filter.ReadData(frame, 0));
        }

        [Fact]
        public void ShortFramesLeaveTheMissingBeamsAtZero()
        {
            // Every sample is set to 7 first, so a zero read after the short frame can only come
            // from that frame clearing it.
            byte[] full = new byte[4 + MainModel.beam_value * 2];
            for (int i = 4; i < full.Length; i++)
                full[i] = 7;
            Data_Filter.Make_Raw_to_Int(full);

            // Two whole samples and half of a third.
            Data_Filter.Make_Raw_to_Int(new byte[] { 0, 0, 0, 0, 1, 0, 2, 0, 9 });

            Assert.Equal(1, Data_Filter.get_Data(0));
            Assert.Equal(2, Data_Filter.get_Data(1));
            // The ninth byte is only half a sample, so beam 2 reads 0, like every beam past the
            // frame's end.
            Assert.Equal(0, Data_Filter.get_Data(2));
            Assert.Equal(0, Data_Filter.get_Data(MainModel.beam_value - 1));
            // One byte after the header is not a whole sample, so ReadData gives 0.
            Assert.Equal(0, Data_Filter.ReadData(new byte[] { 0, 0, 0, 0, 5 }, 0));

            // Three bytes are shorter than the header, and the frame still clears the earlier
            // samples.
            Data_Filter.Make_Raw_to_Int(new byte[3]);
            Assert.Equal(0, Data_Filter.get_Data(0));
        }

        [Theory]
        [InlineData(0x01020304, -1)]
        [InlineData(int.MinValue, -500)]
        public void BigEndianIntsRoundTrip(int first, int second)
        {
            byte[] msg = new byte[12];
            // The pair goes to bytes 4 to 11 as two four-byte ints, most significant byte first,
            // and Byte_to_Int reads it back from the same offset.
            Data_Filter.Int_to_Byte(first, second, msg, 4);
            Data_Filter.Byte_to_Int(4, msg, out int firstBack, out int secondBack);
            // This writes only bytes 0 to 3, so the pair at offset 4 is untouched.
            Data_Filter.Int_to_4Byte(second, msg, 0);
            Data_Filter.Byte_to_1Int(0, msg, out int single);

            Assert.Equal(first, firstBack);
            Assert.Equal(second, secondBack);
            Assert.Equal(second, single);
            // Only this case is easy to read byte by byte: 0x01020304 stored most significant byte
            // first gives 1, 2, 3, 4.
            if (first == 0x01020304)
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, msg[4..8]);
        }
    }
}
