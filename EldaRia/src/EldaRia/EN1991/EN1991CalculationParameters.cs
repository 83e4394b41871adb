/*
 * Bundles the inputs one wind-load calculation needs into a single immutable object: user
 * parameters, the drawn image, a coordinate converter, the tree height and the formula parameters.
 * The public constructor takes the height as plain meters, checks it, and passes it on to the
 * internal constructor, which rejects null references. With returns a new instance that swaps only
 * the formula parameters and keeps the other references.
 */
using System;


using UnitsNet;
using UnitsNet.Units;

using static System.FormattableString;

using System.Drawing.Drawing2D;

namespace EldaRia.EN1991 {
    /// <summary>
    /// Parameters below are dependent on the formula parameters
    /// </summary>
    class EN1991CalculationParameters {
        public EN1991CalculationParameters(EN1991UserParameters userParams, DrawnImage drawnImage, CoordConverter conv, double treeHeightMeters, FormulaParameters formulaParams)
            : this(userParams, drawnImage, conv, ToHeightMeters(treeHeightMeters), formulaParams) { }

        /// <summary>
        /// NaN, infinities, zero and negative values all throw. For example, -1.5 throws with the
        /// message "height == -1.5", while 12 becomes a Length of 12 m.
        /// </summary>
        private static Length ToHeightMeters(double height) {
            if(double.IsNaN(height) || double.IsInfinity(height) || height <= 0) {
                throw new ArgumentException(Invariant($"{nameof(height)} == {height}"));
            }
            return Length.FromMeters(height);
        }

        /// <summary>
        /// TreeHeight is a struct and is not checked here, so callers of this overload must pass a
        /// positive height themselves.
        /// </summary>
        internal EN1991CalculationParameters(EN1991UserParameters userParams, DrawnImage drawnImage, CoordConverter conv, Length treeHeight, FormulaParameters formulaParams) {
            if(userParams == null) {
                throw new ArgumentNullException(nameof(userParams));
            }

            if(drawnImage == null) {
                throw new ArgumentNullException(nameof(drawnImage));
            }

            if(conv == null) {
                throw new ArgumentNullException(nameof(conv));
            }

            if(formulaParams == null) {
                throw new ArgumentNullException(nameof(formulaParams));
            }

            UserParams = userParams;
            DrawnImage = drawnImage;
            Conv = conv;
            TreeHeight = treeHeight;
            FormulaParams = formulaParams;
        }


        internal EN1991UserParameters UserParams { get; }

        internal DrawnImage DrawnImage { get; }

        internal CoordConverter Conv { get; }

        internal Length TreeHeight { get; }

        internal FormulaParameters FormulaParams { get; }

        public EN1991CalculationParameters With(FormulaParameters newFormulaParams) {
            if(newFormulaParams == null) {
                throw new ArgumentNullException(nameof(newFormulaParams));
            }

            // Building through the internal constructor applies the same null checks again, and
            // the current instance is left unchanged.
            return new EN1991CalculationParameters(UserParams, DrawnImage, Conv, TreeHeight, newFormulaParams);
        }
    }
}
