/*
 * Overlays one 20-byte ASCII frame from a line scale device onto a readonly struct with explicit
 * byte offsets, so bytes read with MemoryMarshal map straight onto fields. The struct decodes
 * working mode, measure mode, unit, battery level and sample rate, and parses two six-character
 * numbers into forces via UnitsNet. IsValidFrame checks every byte range against its allowed
 * values, the two-digit decimal checksum and the CR end flag. The numeric and force accessors can
 * throw on bad content, so callers check IsValidFrame or IsValidValue first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using UnitsNet;

namespace PullingCollect
{
    /// <summary>
    /// Electronic measuring device LED20 protocol received frame (20 bytes)
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = FrameLength)]
    internal readonly struct LineScale3Frame
    {
        /// <summary>
        /// Ties the struct size to the parser's copy length and to the exact-length check on raw
        /// byte arrays.
        /// </summary>
        internal const int FrameLength = 20;

        /// <summary>
        /// Layout: 0 work mode, 1–6 measured value, 7 measure mode, 8–13 reference zero, 14
        /// battery, 15 unit, 16 speed, 17–18 checksum digits, 19 end flag.
        /// </summary>
        [FieldOffset(0)]
        private readonly WorkOption _workMode;

        [FieldOffset(1)]
        private readonly SixCharString _measuredValue;

        [FieldOffset(7)]
        private readonly MeasureOption _measureMode;

        [FieldOffset(8)]
        private readonly SixCharString _referenceZero;

        [FieldOffset(14)]
        private readonly byte _electricQuantity;

        [FieldOffset(15)]
        private readonly UnitOption _unitValue;

        [FieldOffset(16)]
        private readonly byte _speedValue;

        [FieldOffset(17)]
        private readonly byte _checkValue1;

        [FieldOffset(18)]
        private readonly byte _checkValue0;

        [FieldOffset(19)]
        private readonly byte _endFlag;

        /// <summary>
        /// Values are the ASCII letters received in byte 0; any other byte still reads as an enum
        /// value, hence the separate validity check.
        /// </summary>
        public enum WorkOption : byte
        {
            RealTime = (byte)'R',
            Overloaded = (byte)'O',
            MaxCapacity = (byte)'C'
        }

        public WorkOption WorkingMode => _workMode;

        private bool IsWorkingModeValid => ValidWorkingModeValues.Contains((byte)_workMode);

        public string MeasuredValueString => _measuredValue.ToString();

        /// <summary>
        /// Throws if the six characters do not form a number, which IsValidNum alone does not rule
        /// out.
        /// </summary>
        public float MeasuredValue => _measuredValue.Parse();

        public enum MeasureOption : byte
        {
            AbsoluteZero = (byte)'N',
            RelativeZero = (byte)'Z'
        }

        public MeasureOption MeasureMode => _measureMode;

        private bool IsMeasureModeValid => ValidMeasureModeValues.Contains((byte)_measureMode);

        public string ReferenceZeroString => _referenceZero.ToString();

        public float ReferenceZero => _referenceZero.Parse();

        /// <summary>
        /// Maps byte 32 to 0% and 82 to 100%; for example 57 gives (57 − 32) × 2 = 50%.
        /// </summary>
        public int BatteryPercentage => (_electricQuantity - 32) * 2;

        private bool IsElectricQuantityValid => 32 <= _electricQuantity && _electricQuantity <= 82;

        public enum UnitOption : byte
        {
            Kilonewton = (byte)'N',
            KilogramForce = (byte)'G',
            PoundForce = (byte)'B'
        }

        public UnitOption Unit => _unitValue;

        private bool IsUnitValid => ValidUnitValues.Contains((byte)_unitValue);

        /// <summary>
        /// Maps the speed letter to a sample rate in Hz; any other byte gives 0.
        /// </summary>
        public int SpeedHz
        {
            get
            {
                switch (_speedValue)
                {
                    case (byte)'S':
                        return 10;

                    case (byte)'F':
                        return 40;

                    case (byte)'M':
                        return 640;

                    case (byte)'Q':
                        return 1280;

                    default:
                        return 0;
                }
            }
        }

        private bool IsSpeedValid => ValidSpeedValues.Contains(_speedValue);

        /// <summary>
        /// Adds bytes at offsets 0 to 16 as ints; the largest possible total, 17 × 255, fits
        /// easily.
        /// </summary>
        private int SumBytes1_17 =>
            (byte)_workMode +
            _measuredValue.Sum +
            (byte)_measureMode +
            _referenceZero.Sum +
            _electricQuantity +
            (byte)_unitValue +
            _speedValue;

        /// <summary>
        /// The checksum is the last two decimal digits of the sum, as ASCII digits: tens at offset
        /// 17, units at 18. A sum of 1234 gives c0 = 4 and c1 = 3, so the bytes must be '3' then
        /// '4'.
        /// </summary>
        public bool IsCheckValueValid
        {
            get
            {
                int x = SumBytes1_17;
                int c0 = x % 10;
                int c1 = (x % 100) / 10;

                byte checkValue0 = (byte)(c0 + '0');
                byte checkValue1 = (byte)(c1 + '0');

                return (_checkValue0 == checkValue0) && (_checkValue1 == checkValue1);
            }
        }

        private bool IsEndFlagValid => _endFlag == '\r';

        public bool IsValidFrame =>
            IsWorkingModeValid &&
            _measuredValue.IsValidNum &&
            IsMeasureModeValid &&
            _referenceZero.IsValidNum &&
            IsElectricQuantityValid &&
            IsUnitValid &&
            IsSpeedValid &&
            IsCheckValueValid &&
            IsEndFlagValid;

        /// <summary>
        /// Overload and max-capacity frames can be well-formed but are not treated as live
        /// readings.
        /// </summary>
        public bool IsValidValue => IsValidFrame && WorkingMode == WorkOption.RealTime;

        /// <summary>
        /// Returns "INVALID" before touching any parser, since parsing bad fields could throw.
        /// </summary>
        public override string ToString()
        {
            if (!IsValidFrame)
            {
                return "INVALID";
            }

            return $"{WorkingMode} {MeasuredValueString} {MeasureMode} {ReferenceZeroString} " +
                   $"{BatteryPercentage}% {Unit} {SpeedHz}Hz {Value.Kilonewtons:0.#}kN";
        }

        /// <summary>
        /// Converts the displayed reading in its own unit without adding the reference zero; an
        /// unknown unit throws InvalidOperationException.
        /// </summary>
        public Force Value
        {
            get
            {
                // Relative zero point means that device sets a zero point during measurement, so the value is raw.
                Force force;
                switch (Unit)
                {
                    case UnitOption.KilogramForce:
                        force = Force.FromKilogramsForce(MeasuredValue);
                        break;

                    case UnitOption.PoundForce:
                        force = Force.FromPoundsForce(MeasuredValue);
                        break;

                    case UnitOption.Kilonewton:
                        force = Force.FromKilonewtons(MeasuredValue);
                        break;

                    default:
                        throw new InvalidOperationException($"Invalid unit: {Unit}!");
                }

                return force;
            }
        }

        /// <summary>
        /// Adds the reference zero before converting; a reading of 1.5 with zero 0.3 in kN gives
        /// 1.8 kN.
        /// </summary>
        public Force AbsoluteValue
        {
            get
            {
                Force force;
                switch (Unit)
                {
                    case UnitOption.KilogramForce:
                        force = Force.FromKilogramsForce(MeasuredValue + ReferenceZero);
                        break;

                    case UnitOption.PoundForce:
                        force = Force.FromPoundsForce(MeasuredValue + ReferenceZero);
                        break;

                    case UnitOption.Kilonewton:
                        force = Force.FromKilonewtons(MeasuredValue + ReferenceZero);
                        break;

                    default:
                        throw new InvalidOperationException($"Invalid unit: {Unit}!");
                }

                return force;
            }
        }

        /// <summary>
        /// Cast&lt;byte&gt; works because each enum's underlying type is byte; the lists are built
        /// once, at type initialisation.
        /// </summary>
        private static readonly List<byte> ValidWorkingModeValues = Enum.GetValues(typeof(WorkOption))
                                                                        .Cast<byte>()
                                                                        .ToList();

        private static readonly List<byte> ValidMeasureModeValues = Enum.GetValues(typeof(MeasureOption))
                                                                        .Cast<byte>()
                                                                        .ToList();

        private static readonly List<byte> ValidUnitValues = Enum.GetValues(typeof(UnitOption))
                                                                 .Cast<byte>()
                                                                 .ToList();

        /// <summary>
        /// The same letters that SpeedHz maps to rates.
        /// </summary>
        private static readonly List<byte> ValidSpeedValues = new char[] { 'S', 'F', 'M', 'Q' }.Select(ch => (byte)ch)
                                                                                              .ToList();


        /// <summary>
        /// 123456 = ±99999
        /// -.|123.45
        /// Decimal is max. up to 2 digits and 0 or '.' if integer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 6)]
        private readonly struct SixCharString
        {
            /// <summary>
            /// Six ASCII bytes in order, holding text like "-12.50" or "123.45".
            /// </summary>
            private readonly byte b0;
            private readonly byte b1;
            private readonly byte b2;
            private readonly byte b3;
            private readonly byte b4;
            private readonly byte b5;

            /// <summary>
            /// Contributes these six bytes to the frame checksum.
            /// </summary>
            internal int Sum => b0 + b1 + b2 + b3 + b4 + b5;

            /// <summary>
            /// Only the first byte may be '-'; every byte must otherwise be a digit or '.', and the
            /// number of dots is not checked.
            /// </summary>
            internal bool IsValidNum => (b0 == '-' || IsValidNumChar(b0)) &&
                                        IsValidNumChar(b1) &&
                                        IsValidNumChar(b2) &&
                                        IsValidNumChar(b3) &&
                                        IsValidNumChar(b4) &&
                                        IsValidNumChar(b5);

            private static bool IsValidNumChar(byte ch) => ('0' <= ch && ch <= '9') || ch == '.';

            public override string ToString()
                => new string(new char[]{ (char)b0, (char)b1, (char)b2, (char)b3, (char)b4, (char)b5 });

            /// <summary>
            /// Accepts only a leading sign and a decimal point under the invariant culture;
            /// "-12.50" gives -12.5.
            /// </summary>
            internal float Parse() => float.Parse(
                ToString(),
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture);
        }
    }
}
