/*
 * Bundles the inputs of one uniform wind calculation: user parameters, drawn image, coordinate
 * converter, crown center height and formula parameters. The public constructor accepts the height
 * as plain meters, checks it and chains to the internal constructor. The internal constructor
 * rejects null references and stores everything in read-only properties. With derives a variant
 * that differs only in its formula parameters.
 */
using System;
using UnitsNet;

namespace EldaRia.Uniform
{
    internal class UniformCalculationParameters
    {
        public UniformCalculationParameters(UniformUserParameters userParams,
            DrawnImage drawnImage,
            CoordConverter conv,
            double crownCenterHeightMeters,
            FormulaParameters formulaParams)
        : this(userParams, drawnImage, conv, ToHeightMeters(crownCenterHeightMeters), formulaParams)
        {
        }

        /// <summary>
        /// Accepts only finite values above zero. For example, 3.5 gives a Length of 3.5 m, while
        /// 0, a negative value or NaN throws ArgumentException naming the value, such as "height ==
        /// 0".
        /// </summary>
        private static Length ToHeightMeters(double height)
        {
            if (Double.IsNaN(height) || Double.IsInfinity(height) || (height <= 0))
            {
                throw new ArgumentException(FormattableString.Invariant($"{nameof(height)} == {height}"));
            }

            return Length.FromMeters(height);
        }

        internal UniformCalculationParameters(UniformUserParameters userParams,
            DrawnImage drawnImage,
            CoordConverter conv,
            Length crownCenterHeight,
            FormulaParameters formulaParams)
        {
            if (userParams == null)
            {
                throw new ArgumentNullException(nameof(userParams));
            }
            if (drawnImage == null)
            {
                throw new ArgumentNullException(nameof(drawnImage));
            }
            if (conv == null)
            {
                throw new ArgumentNullException(nameof(conv));
            }
            if (formulaParams == null)
            {
                throw new ArgumentNullException(nameof(formulaParams));
            }

            this.UserParams = userParams;
            this.DrawnImage = drawnImage;
            this.Conv = conv;
            this.CrownCenterHeight = crownCenterHeight;
            this.FormulaParams = formulaParams;
        }

        public UniformCalculationParameters With(FormulaParameters newFormulaParams)
        {
            if (newFormulaParams == null)
            {
                throw new ArgumentNullException(nameof(newFormulaParams));
            }
            // The new instance reuses the same user parameters, image and converter objects and
            // the same height; only the formula parameters are replaced.
            return new UniformCalculationParameters(this.UserParams, this.DrawnImage, this.Conv, this.CrownCenterHeight, newFormulaParams);
        }

        internal UniformUserParameters UserParams { get; }
        internal DrawnImage DrawnImage { get; }
        internal CoordConverter Conv { get; }
        internal UnitsNet.Length CrownCenterHeight { get; }
        internal FormulaParameters FormulaParams { get; }
    }
}
