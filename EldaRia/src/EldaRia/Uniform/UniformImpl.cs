/*
 * Produces the uniform wind result for a tree crown: the crown polygon area in world coordinates
 * feeds a drag force, and that force times the crown center height gives the wind torque. Each
 * step is written into an HtmlFormulaBuilder as a symbolic equation, then the same equation with
 * numbers substituted, then its result. Translated prose comes first when full explanations are
 * requested. The force passes from the drag step to the torque step through an out parameter, so
 * the two steps must run in that order.
 */
using System;
using Zennorio.Translation3;
using EldaRia.EN1991;
using UnitsNet;

namespace EldaRia.Uniform
{
    internal class UniformImpl
    {
        private readonly TranslationDictionary translations;

        internal UniformImpl(TranslationDictionary dict)
        {
            this.translations = dict ?? throw new ArgumentNullException(nameof(dict));
        }

        internal UniformResult Calculate(UniformCalculationParameters p)
        {
            if (p == null)
            {
                throw new ArgumentNullException(nameof(p));
            }

            // The area of the polygon in the converter's world coordinates is taken as square
            // meters.
            var crownArea = Area.FromSquareMeters(p.DrawnImage.Crown.GetShapePolygon_World(p.Conv).Area());

            // A fresh builder per call gives each result its own formula text; AddM_wind passes
            // another category explicitly for its torque explanation.
            var f = new HtmlFormulaBuilder(this.translations, "Uniform_FormulaExplanations");

            AddDragEquation(p, f, p.UserParams.MaximalWind, crownArea, p.UserParams.DragFactor, out var windForce);
            AddM_wind(p, f, windForce, p.CrownCenterHeight);

            return new UniformResult(crownArea, p.CrownCenterHeight, f);
        }

        private static void AddDragEquation(UniformCalculationParameters p, HtmlFormulaBuilder formulaBuilder, Speed windSpeed, Area crownArea, double dragFactor, out Force windForce)
        {
            formulaBuilder
                .RawTitle("Wind torque")
                .NewLine()
                .NewLine();

            // AirDensity appears only in the displayed text; the force below is computed with its
            // own constant.
            Density AirDensity = Density.FromKilogramsPerCubicMeter(1.20); // EN1991-1-4 4.5 (1) Note 1

            if (p.FormulaParams.ExplanationFormat == ExplanationKind.Full)
            {
                formulaBuilder
                    .Translation("WindForce1")
                    .NewLine()
                    .Translation("WindForce2", value1: NumberFormatter.ToDensityKgPerM3(AirDensity, true))
                    .NewLine()
                    .NewLine();
            }

            // Both inputs are rounded to two decimals before use, so the substituted equation
            // shows exactly the numbers that produce the printed force.
            double maxWindSpeedMPS = Math.Round(windSpeed.MetersPerSecond, 2);
            double crownAreaSquareMeters = Math.Round(crownArea.SquareMeters, 2);

            // For 20 m/s, drag factor 0.25 and 10 m², the force is 0.6 × 400 × 0.25 × 10 = 600 N.
            windForce = Force.FromNewtons(0.6 * (maxWindSpeedMPS * maxWindSpeedMPS) * dragFactor * crownAreaSquareMeters);

            formulaBuilder
                .EquationPadding()
                .DragEquation()
                .NewLine()
                .EquationPadding()
                .DragEquation(AirDensity, Speed.FromMetersPerSecond(maxWindSpeedMPS), Area.FromSquareMeters(crownAreaSquareMeters), dragFactor, "")
                .NewLine()
                .EquationPadding()
                .DragEquation_Result(windForce);
        }

        private static void AddM_wind(UniformCalculationParameters p, HtmlFormulaBuilder formulaBuilder, Force windForce, Length crownCenterHeight)
        {
            formulaBuilder
                .NewLine()
                .NewLine();

            if (p.FormulaParams.ExplanationFormat == ExplanationKind.Full)
            {
                formulaBuilder
                    .Translation("WindTorque", category: "EN1991_FormulaExplanations")
                    .NewLine()
                    .NewLine();
            }

            double centerHeightMeters = Math.Round(crownCenterHeight.Meters, 2);
            // Continuing the example, 600 N at a height of 4.25 m gives 2550 N·m; the height is
            // rounded to two decimals for the same reason as the drag inputs.
            var resultTorque = Torque.FromNewtonMeters(windForce.Newtons * centerHeightMeters);

            formulaBuilder
                .EquationPadding()
                .M_wind()
                .NewLine()
                .EquationPadding()
                .M_wind(windForce, Length.FromMeters(centerHeightMeters))
                .NewLine()
                .EquationPadding()
                .M_wind_Result(resultTorque);
        }
    }

    public class UniformResult
    {
        /// <summary>
        /// The height stored here is the unrounded value from the parameters, and the formulas stay
        /// internal to the assembly.
        /// </summary>
        internal UniformResult(Area totalCrownArea, Length crownCenterHeight,
            HtmlFormulaBuilder formulas)
        {
            this.TotalCrownArea = totalCrownArea;
            this.CrownCenterHeight = crownCenterHeight;

            this.Formulas = formulas;
        }

        public Area TotalCrownArea { get; }
        public Length CrownCenterHeight { get; }

        internal HtmlFormulaBuilder Formulas { get; }
    }
}
