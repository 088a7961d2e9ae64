/*
 * Checks how Time and Voltage parse text with units and how they format or convert the result.
 */
using Branelor.ValveControl.Utilities;
using Xunit;

namespace ValveControl.Tests
{
    public class UnitsTests
    {
        [Theory]
        [InlineData("0 s", "00:00", "00:00:00")]
        [InlineData("5500 ms", "00:05.5", "00:00:05.5")]
        [InlineData("90 s", "01:30", "00:01:30")]
        [InlineData("70 min", "70:00", "01:10:00")]
        [InlineData("26 h", "1560:00", "26:00:00")]
        public void StartTimesAreFormatted(string time, string minuteSecond, string hourMinuteSecond)
        {
            // Minutes are not wrapped into hours in this format, so 26 h gives 1560:00, and 5500
            // ms keeps its fraction as 00:05.5.
            Assert.Equal(minuteSecond, new Time(time).ToMinuteSecondString(false));
            Assert.Equal(hourMinuteSecond, new Time(time).ToHourMinuteSecondString(false));
            Assert.EndsWith(" [hh:mm:ss]", new Time(time).ToHourMinuteSecondString(true));
        }

        [Theory]
        [InlineData("42 mV", 42000000L, 42)]
        [InlineData("2500 uV", 2500000L, 3)]
        [InlineData("-1500 uV", -1500000L, -2)]
        public void VoltageIsParsedAndRoundedToMilliVolts(string text, long nanoVolts, int milliVolts)
        {
            // With exponent -9, Value holds nanovolts, so 42 mV is 42000000; AsMilliVolts rounds
            // halves away from zero, 2.5 mV to 3 and -1.5 mV to -2.
            Voltage voltage = new Voltage(text, -9);

            Assert.Equal(nanoVolts, voltage.Value);
            Assert.Equal(milliVolts, voltage.AsMilliVolts());
        }
    }
}
