/*
 * Represents a voltage as an integer count scaled by a power of ten, meaning Value × 10^Exponent
 * volts, with -9 as the default exponent. The display text is fixed at construction. Comparison,
 * equality and hashing use Value only. Addition and subtraction require equal exponents and keep
 * that exponent, and scaling by an integer keeps the operand's exponent.
 */
using System;
using System.Globalization;

namespace Branelor.ValveControl.Utilities
{
    [Serializable]
    public class Voltage
    {
        #region private fields

        private readonly string voltageString;

        /// <summary>
        /// Zero volts at the default exponent.
        /// </summary>
        public static readonly Voltage Zero = new Voltage(0, -9);
        #endregion

        #region public properties

        public int Exponent { get; }
        public long Value  { get; }
        #endregion

        #region public constructors

        public Voltage(string voltageString, int exponent=-9)
        {
            this.voltageString = voltageString;
            Exponent = exponent;
            // Keeps the passed text for ToString, while the count is parsed from it at the given
            // exponent.
            Value = Branelor.Tools.Convert.Voltage(voltageString, exponent);
        }

        public Voltage(long value, int exponent=-9)
        {
            Value = value;
            Exponent = exponent;
            // Formats with one decimal place in the invariant culture: Value 1,500,000,000 at
            // exponent -9 gives "1.5 V", and 1,260,000,000 gives "1.3 V".
            this.voltageString = string.Format(CultureInfo.InvariantCulture, @"{0:F1} V", ((double)value)*Math.Pow(10, exponent));
        }
        #endregion

        #region public methods

        public override string ToString()
        {
            return this.voltageString;
        }

        #region comparison

        public static bool operator ==(Voltage v1, Voltage v2)
        {
            if ((object)v1 == null)
                return (object)v2 == null;

            // Exponent is not compared, so equal counts at different exponents are equal; a null
            // right side gives false.
            return (v1.Value == v2?.Value);
        }

        public static bool operator !=(Voltage v1, Voltage v2)
        {
            if ((object)v1 == null)
                return (object)v2 != null;

            return (v1.Value != v2?.Value);
        }

        public static bool operator <(Voltage v1, Voltage v2)
        {
            // Both operands must be non-null.
            return v1.Value < v2.Value;
        }

        public static bool operator >(Voltage v1, Voltage v2)
        {
            return v1.Value > v2.Value;
        }

        #endregion

        #region arithmetics

        public static Voltage operator *(Voltage v, int factor)
        {
            // Only the count is multiplied; 2 × (500,000,000 at -9) gives 1,000,000,000 at -9,
            // displayed as "1.0 V".
            return new Voltage(v.Value * factor, v.Exponent);
        }

        public static Voltage operator *(int factor, Voltage v)
        {
            return new Voltage(v.Value * factor, v.Exponent);
        }

        public static Voltage operator +(Voltage v1, Voltage v2)
        {
            // Mixed exponents throw ArgumentException instead of being rescaled.
            if (v1.Exponent != v2.Exponent)
                throw new ArgumentException(@"Voltage addition with different exponents is not supported, yet!");

            return new Voltage(v1.Value + v2.Value, v1.Exponent);
        }

        public static Voltage operator -(Voltage v1, Voltage v2)
        {
            if (v1.Exponent != v2.Exponent)
                throw new ArgumentException(@"Voltage subtraction with different exponents is not supported, yet!");

            return new Voltage(v1.Value - v2.Value, v1.Exponent);
        }

        private bool Equals(Voltage other)
        {
            return this.Value == other.Value;
        }

        #endregion

        #region public overrides

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // The exact type check means an instance of a derived type never equals a Voltage.
            if (obj.GetType() != this.GetType())
                return false;
            return Equals((Voltage)obj);
        }

        public override int GetHashCode()
        {
            return this.Value.GetHashCode();
        }
        #endregion

        #region conversion

        public int AsMilliVolts()
        {

            // The divisor is 10^(-3 - Exponent). At -9 it is 10^6, so Value 1,234,500 gives
            // 1.2345, which rounds to 1 mV, and 2,500,000 gives 2.5, which rounds away from zero
            // to 3 mV.
            double conversionFactor = Math.Pow(10, -3 - Exponent);
            return (int)Math.Round(this.Value / conversionFactor, MidpointRounding.AwayFromZero);
        }

        #endregion
        #endregion
    }
}
