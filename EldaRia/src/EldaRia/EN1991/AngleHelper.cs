/*
 * Converts between the eight compass points of AngleOption and azimuth angles in degrees, and
 * between degrees and radians. A private helper folds degree values into the range [0, 360). The
 * methods that take a double, apart from Round, first reject NaN and infinite input, so the
 * folding always ends.
 */
using System;

namespace EldaRia.EN1991
{
    internal static class AngleHelper
    {
        // https://stackoverflow.com/a/8785264/1555612
        private static void ThrowIfInfinityOrNaN(double value)
        {
            // To0_360Degrees would loop forever on an infinite value and would return NaN
            // unchanged, so callers run this check before normalizing.
            if (Double.IsNaN(value) || Double.IsInfinity(value))
            {
                throw new ArgumentOutOfRangeException(String.Format("Invalid value: {0}!", value));
            }
        }

        /// <summary>
        /// Adds or subtracts whole turns until the value lies in [0, 360): -30 becomes 330, 720
        /// becomes 0 and 360 becomes 0.
        /// </summary>
        private static double To0_360Degrees(double degrees)
        {
            while (degrees < 0.0)
            {
                degrees += 360.0;
            }
            while (degrees >= 360.0)
            {
                degrees -= 360.0;
            }
            return degrees;
        }

        public static double ToDegrees(AngleOption option)
        {
            switch (option)
            {
                case AngleOption.North: return 0;
                case AngleOption.Northeast: return 45;
                case AngleOption.East: return 90;
                case AngleOption.Southeast: return 135;
                case AngleOption.South: return 180;
                case AngleOption.Southwest: return 225;
                case AngleOption.West: return 270;
                case AngleOption.Northwest: return 315;
            }

            // Reached for Custom and for any value outside the eight named points, none of which
            // has a fixed angle.
            throw new ArgumentOutOfRangeException();
        }

        public static AngleOption GetOption(double azimuthDegrees)
        {
            ThrowIfInfinityOrNaN(azimuthDegrees);

            // Math.Round rounds halves to even, so 44.5 becomes 44 and gives Custom, while 44.6
            // and 45.4 both give Northeast; -45 is first folded to 315 and gives Northwest.
            double v = Math.Round(To0_360Degrees(azimuthDegrees));
            switch (v)
            {
                case 0: return AngleOption.North;
                case 45: return AngleOption.Northeast;
                case 90: return AngleOption.East;
                case 135: return AngleOption.Southeast;
                case 180: return AngleOption.South;
                case 225: return AngleOption.Southwest;
                case 270: return AngleOption.West;
                case 315: return AngleOption.Northwest;
            }

            return AngleOption.Custom;
        }

        public static double ToDegrees(double radians)
        {
            ThrowIfInfinityOrNaN(radians);
            return To0_360Degrees(radians * 180.0 / Math.PI);
        }

        public static double ToRadians(double degrees)
        {
            ThrowIfInfinityOrNaN(degrees);
            // Unlike ToDegrees(double), the result is not folded into one turn, so 450 degrees
            // gives 2.5π radians.
            return degrees * Math.PI / 180.0;
        }

        public static double Round(double degrees)
        {
            return To0_360Degrees(Math.Round(degrees));
        }
    }
}
