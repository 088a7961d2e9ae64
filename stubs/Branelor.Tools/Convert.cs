// Stand-in for the unit conversions of the Branelor.Tools library, which no registry serves.
// Times are microseconds, written and read as "<number> <unit>"; voltages are integers in units of
// 10^exponent volt.
using System;
using System.Globalization;

namespace Branelor.Tools
{
    public static class Convert
    {
        private static readonly (string Unit, long Microseconds)[] timeUnits =
        {
            ("h", 3600000000L), ("min", 60000000L), ("s", 1000000L), ("ms", 1000L), ("us", 1L)
        };

        private static readonly (string Unit, int Exponent)[] voltageUnits =
        {
            ("V", 0), ("mV", -3), ("uV", -6), ("nV", -9)
        };

        /// <summary>
        /// Parses "&lt;number&gt; &lt;unit&gt;" (us, ms, s, min, h) into microseconds, e.g. "1.5 s" gives 1500000.
        /// </summary>
        public static long Time(string time)
        {
            var (number, unit) = Split(time);
            foreach (var (name, microseconds) in timeUnits)
            {
                if (name == unit)
                {
                    return (long)Math.Round(number * microseconds, MidpointRounding.AwayFromZero);
                }
            }

            throw new FormatException($"Unknown time unit in \"{time}\"");
        }

        /// <summary>
        /// Writes microseconds as "&lt;integer&gt; &lt;unit&gt;" with the largest unit that divides the value
        /// exactly, e.g. 90000000 gives "90 s" and 120000000 gives "2 min"; zero gives "0 s".
        /// </summary>
        public static string Time(long microseconds)
        {
            if (microseconds == 0)
            {
                return "0 s";
            }

            foreach (var (name, unitMicroseconds) in timeUnits)
            {
                if (microseconds % unitMicroseconds == 0)
                {
                    return (microseconds / unitMicroseconds).ToString(CultureInfo.InvariantCulture) + " " + name;
                }
            }

            return microseconds.ToString(CultureInfo.InvariantCulture) + " us";
        }

        /// <summary>
        /// Parses "&lt;number&gt; &lt;unit&gt;" (V, mV, uV, nV) into units of 10^exponent volt, e.g. "42 mV"
        /// with exponent -9 gives 42000000.
        /// </summary>
        public static long Voltage(string voltage, int exponent)
        {
            var (number, unit) = Split(voltage);
            foreach (var (name, unitExponent) in voltageUnits)
            {
                if (name == unit)
                {
                    decimal scaled = number;
                    for (int e = unitExponent; e > exponent; e--) scaled *= 10;
                    for (int e = unitExponent; e < exponent; e++) scaled /= 10;
                    return (long)Math.Round(scaled, MidpointRounding.AwayFromZero);
                }
            }

            throw new FormatException($"Unknown voltage unit in \"{voltage}\"");
        }

        private static (decimal, string) Split(string text)
        {
            string[] parts = (text ?? string.Empty).Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
            {
                throw new FormatException($"\"{text}\" is not of the form \"<number> <unit>\"");
            }

            return (decimal.Parse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture), parts[1]);
        }
    }
}
