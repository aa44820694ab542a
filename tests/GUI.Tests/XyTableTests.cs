/*
 * Checks xy_table's per-beam direction table and where InstallPositionHelper places the sensor on
 * an 800 by 600 view. Init_Sin_Cos_Table fills static x and y components for every beam from a
 * tilt and a position, which get_x_table and get_y_table then read. The offset cases pair each
 * position with the sensor's point on the view and its base angle, and a null position yields 0, 0
 * and 0 like TopLeft.
 */
using GUI.Model;
using Xunit;

namespace GUI.Tests
{
    public class XyTableTests
    {
        [Fact]
        public void BeamAnglesFollowTheInstallPositionAndTilt()
        {
            int last = MainModel.beam_value - 1;

            // Top left: beam 0 at 270 degrees, the last beam at 0.
            xy_table.Init_Sin_Cos_Table(0, InstallPositionHelper.TopLeft);
            // Beam 0 at 270 degrees gives (0, -1), and the last beam at 0 degrees gives (1, 0).
            Assert.Equal(0, xy_table.get_x_table(0), 6);
            Assert.Equal(-1, xy_table.get_y_table(0), 6);
            Assert.Equal(1, xy_table.get_x_table(last), 6);
            Assert.Equal(0, xy_table.get_y_table(last), 6);

            // Middle right turns every beam by 180 degrees, a tilt of 90 by a further 90.
            xy_table.Init_Sin_Cos_Table(90, InstallPositionHelper.MiddleRight);
            // Beam 0 becomes 270 + 180 + 90 = 540, that is 180 degrees, giving (-1, 0). The last
            // beam becomes 0 + 180 + 90 = 270, giving (0, -1).
            Assert.Equal(-1, xy_table.get_x_table(0), 6);
            Assert.Equal(0, xy_table.get_y_table(0), 6);
            Assert.Equal(0, xy_table.get_x_table(last), 6);
            Assert.Equal(-1, xy_table.get_y_table(last), 6);
        }

        [Theory]
        [InlineData(InstallPositionHelper.TopLeft, 0, 0, 0)]
        [InlineData(InstallPositionHelper.TopCenter, 400, 0, 90)]
        [InlineData(InstallPositionHelper.MiddleLeft, 0, 300, 0)]
        [InlineData(InstallPositionHelper.BottomRight, 800, 600, 180)]
        [InlineData(InstallPositionHelper.BottomCenter, 400, 600, 270)]
        [InlineData(null, 0, 0, 0)]
        public void OffsetsPlaceTheSensorOnTheViewEdge(string position, double x, double y, double angle)
        {
            // Offsets scale with the view: centre positions give half the width, 400 of 800,
            // middle ones half the height, 300, and bottom ones the full height, 600.
            Assert.Equal(x, InstallPositionHelper.GetXOffset(position, 800));
            Assert.Equal(y, InstallPositionHelper.GetYOffset(position, 600));
            Assert.Equal(angle, InstallPositionHelper.GetAngleOffset(position));
        }
    }
}
