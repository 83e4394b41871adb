/*
 * Turns plain numbers and UnitsNet quantities into display strings for formula text, each with a
 * fixed number of decimals and a unit suffix. Every method goes through Format, which rounds,
 * formats with the culture from WinFormsUtils.NumberCulture, and replaces that culture's group
 * separator with a space. Several unit methods take an html flag that chooses between superscript
 * markup and plain text for the exponent.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using Zennorio.WinForms.Utils;
using UnitsNet;

namespace EldaRia.EN1991
{
    public static class NumberFormatter
    {
        public static string Format(double number, int decimals)
        {           
            double rounded = Math.Round(number, decimals);
            // The pattern gets one zero per decimal; for example, decimals 2 gives "{0:#,0.00}".
            // The value 12345.678 is then rounded to 12345.68 and prints as "12 345", the
            // culture's decimal separator, and "68".
            string format = "{0:#,0." + (new string('0', decimals)) + "}";
            CultureInfo culture = WinFormsUtils.NumberCulture;            
            return string.Format(culture, format, rounded).Replace(culture.NumberFormat.NumberGroupSeparator, " ");
        }

        internal static string ToHeightM(in Length length)
        {
            return Format(length.Meters, 2) + " m";
        }

        internal static string ToSpeedMps(in Speed speed)
        {
            return Format(speed.MetersPerSecond, 2) + " m/s";
        }

        internal static string ToDensityKgPerM3(in Density density, bool html)
        {
            return Format(density.KilogramsPerCubicMeter, 2) + (html ? " kg/m<sup>3</sup>" : " kg/m3");
        }

        internal static string ToPressureNpm2(in Pressure pressure, bool html)
        {
            return Format(pressure.NewtonsPerSquareMeter, 2) + (html ? " N/m<sup>2</sup>" : " N/m2");
        }

        internal static string ToAreaM2(in Area area, bool html)
        {
            // With html false, this uses the ² character, while the other units print a plain
            // digit.
            return Format(area.SquareMeters, 2) + (html ? " m<sup>2</sup>" : " m²");
        }

        internal static string ToForceN(in Force force)
        {
            // Force, torque and mass are first rounded to a whole unit with Math.Round, which
            // rounds halves to even. So 1234.5 N prints as "1 234 N", while 1235.5 N prints as "1
            // 236 N".
            return Format(Math.Round(force.Newtons), 0) + " N";
        }

        internal static string ToTorqueNm(in Torque torque)
        {
            return Format(Math.Round(torque.NewtonMeters), 0) + " Nm";
        }

        internal static string ToTorqueKNm(in Torque torque)
        {
            return Format(Math.Round(torque.KilonewtonMeters), 0) + " kNm";
        }

        internal static string ToKr(double kr)
        {
            return Format(kr, 3);
        }

        internal static string ToCrZ(double cr_z)
        {
            return Format(cr_z, 3);
        }

        internal static string ToCoZ(double co_z)
        {
            return Format(co_z, 1);
        }

        internal static string ToKl(double kl)
        {
            return Format(kl, 1);
        }

        internal static string ToIvZ(double iv_z)
        {
            return Format(iv_z, 3);
        }

        internal static string ToCsCd(double cs_cd)
        {
            return Format(cs_cd, 1);
        }

        internal static string ToCf(double c_f)
        {
            return Format(c_f, 2);
        }

        internal static string ToVolumeM3(in Volume volume, bool html)
        {
            return Format(volume.CubicMeters, 2) + (html ? " m<sup>3</sup>" : " m3");
        }

        internal static string ToMassKg(in Mass mass)
        {
            return Format(Math.Round(mass.Kilograms), 0) + " kg";
        }

        internal static string ToAccelerationMps2(in Acceleration acceleration, bool html)
        {
            return Format(acceleration.MetersPerSecondSquared, 1) + (html ? " m/s<sup>2</sup>" : " m/s2");           
        }

        internal static string ToAngleDeg(in Angle angle, int decimals)
        {
            // The angle is rounded to the requested decimals before Format rounds again at the
            // same count, which leaves it unchanged.
            return Format(Math.Round(angle.Degrees, decimals), decimals) + " °";
        }
    }
}
