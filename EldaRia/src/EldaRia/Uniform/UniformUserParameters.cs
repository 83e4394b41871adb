/*
 * Holds the validated user inputs for the uniform wind calculation: a maximal wind speed above
 * zero and a finite drag factor above zero. Anything else throws ArgumentException quoting the
 * value in invariant culture.
 */
using System;
using UnitsNet;

namespace EldaRia.Uniform
{
    internal class UniformUserParameters
    {
        internal UniformUserParameters(Speed maximalWind, double dragFactor)
        {
            if (maximalWind <= Speed.Zero)
            {
                throw new ArgumentException(FormattableString.Invariant($"Invalid wind speed: {maximalWind.MetersPerSecond} m/s!"));
            }
            if (Double.IsNaN(dragFactor) || Double.IsInfinity(dragFactor) || (dragFactor <= 0))
            {
                throw new ArgumentException(FormattableString.Invariant($"Invalid drag factor: {dragFactor}!"));
            }

            this.MaximalWind = maximalWind;
            this.DragFactor = dragFactor;
        }

        public Speed MaximalWind { get; }
        public double DragFactor { get; }
    }
}
