/*
 * Represents a point in time as seconds after 1970-01-01 UTC, held in one 8-byte double, and
 * converts to and from DateTime. Comparisons and equality use the raw seconds, while + and -
 * rebuild the value through the validating seconds constructor.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Zennorio.Streams.Sqlite
{
    /// <summary>
    /// The constructor taking seconds rejects NaN, infinity and negative numbers. The <see cref="DateTime"/> constructor doesn't check these.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 8)]
    public readonly ref struct UnixTimestamp
    {
        //Jan 1 00:00:00 1970 UTC
        static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        [FieldOffset(0)]
        readonly double _value;

        public UnixTimestamp(double secondsAfterEpoch)
        {
            if (Double.IsNaN(secondsAfterEpoch) || Double.IsInfinity(secondsAfterEpoch))
                throw new ArgumentException();
            if (secondsAfterEpoch < 0)
                throw new ArgumentOutOfRangeException();
            _value = secondsAfterEpoch;
        }

        public UnixTimestamp(DateTime dt)
        {
            _value = ToUnixTimestamp(dt);
        }

        public static UnixTimestamp UtcNow => new UnixTimestamp(DateTime.UtcNow);

        public double Value => _value;

        public DateTime ToDateTime()
        {
            return FromUnixTimestamp(Value);
        }

        public override string ToString()
        {
            // Uses the round-trip format of the UTC DateTime; e.g. 90 gives
            // 1970-01-01T00:01:30.0000000Z.
            return ToDateTime().ToString("o");
        }

        static double ToUnixTimestamp(DateTime dt)
        {
            if (dt.Kind == DateTimeKind.Unspecified)
                throw new ArgumentException("DateTimeKind.Unspecified is not supported!");
            // Local values are shifted to UTC first. Example: 1970-01-01 00:01:30 UTC gives 90.0.
            return (dt.ToUniversalTime() - UnixEpoch).TotalSeconds;
        }

        static DateTime FromUnixTimestamp(double secondsAfterEpoch)
        {
            return UnixEpoch.AddSeconds(secondsAfterEpoch);
        }

        public bool Equals(UnixTimestamp other)
        {
            return Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            // A ref struct cannot be boxed, so no object argument can hold a UnixTimestamp; use
            // the typed Equals or == instead.
            throw new NotSupportedException();
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public static UnixTimestamp operator +(UnixTimestamp left, TimeSpan right)
        {
            return new UnixTimestamp(left.Value + right.TotalSeconds);
        }

        public static UnixTimestamp operator -(UnixTimestamp left, TimeSpan right)
        {
            // A result below zero throws; e.g. 5 s minus 10 s gives -5 and
            // ArgumentOutOfRangeException.
            return new UnixTimestamp(left.Value - right.TotalSeconds);
        }

        public static bool operator ==(UnixTimestamp left, UnixTimestamp right)
        {
            return left.Value == right.Value;
        }

        public static bool operator !=(UnixTimestamp left, UnixTimestamp right)
        {
            return !(left.Value == right.Value);
        }

        public static bool operator <(UnixTimestamp left, UnixTimestamp right)
        {
            return left.Value < right.Value;
        }

        public static bool operator <=(UnixTimestamp left, UnixTimestamp right)
        {
            return left.Value <= right.Value;
        }

        public static bool operator >(UnixTimestamp left, UnixTimestamp right)
        {
            return left.Value > right.Value;
        }

        public static bool operator >=(UnixTimestamp left, UnixTimestamp right)
        {
            return left.Value >= right.Value;
        }
    }
}
