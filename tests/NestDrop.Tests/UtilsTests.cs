/*
 * Checks that Utils.FrameToTime and Utils.TimeToFrame convert frame counts or seconds to and from
 * hh:mm:ss.ff text at a given frame rate.
 */
using Nest;
using Xunit;

namespace Tests
{
    public class UtilsTests
    {
        /// <summary>
        /// At 60 frames a second, 150 frames is 2 seconds and 30 frames, so the last field counts
        /// frames, not hundredths.
        /// </summary>
        [Theory]
        [InlineData(150L, 60.0, "00:00:02.30")]
        [InlineData(-150L, 60.0, "-00:00:02.30")]
        public void FrameToTimeAndBack(long frame, double rate, string time)
        {
            Assert.Equal(time, Utils.FrameToTime(frame, rate));
            Assert.Equal(frame, Utils.TimeToFrame(time, rate));
        }

        [Fact]
        public void SecondsFormatTheSameWay()
        {
            Assert.Equal("00:00:02.30", Utils.FrameToTime(2.5, 60.0));
        }

        [Fact]
        public void ShortFormsAndBadInput()
        {
            // Missing fields are the leading ones: "01:02.30" gives (60 + 2) × 60 + 30 = 3750
            // frames.
            Assert.Equal(3750, Utils.TimeToFrame("01:02.30", 60));
            Assert.Equal(150, Utils.TimeToFrame("2.30", 60));
            Assert.Equal(0, Utils.TimeToFrame("abc", 60));
            Assert.Equal(0, Utils.TimeToFrame("00:00:02.30", 0));
            Assert.Equal("", Utils.FrameToTime(10L, 0));
        }
    }
}
