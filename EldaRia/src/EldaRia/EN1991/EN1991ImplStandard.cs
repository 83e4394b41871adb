/*
 * Computes the overturning torque on a tree from wind and self-weight, following the EN 1991-1-4
 * clauses cited in the code, and writes an HTML explanation of every formula alongside the
 * numbers. Calculate cuts the tree height into horizontal strips with GetStripSizes and runs
 * ProcessStrip on each strip. ProcessStrip derives roughness, mean wind velocity, turbulence and
 * peak pressure at the strip top, then self-weight torque. It then computes a wind force and
 * torque for each crown or trunk polygon slice of the strip and sums them. ProcessAllStrip adds up
 * the strip torques into one combined strip. Formula text moves up through nested builders (slice,
 * strip, all strips), and explanation flags kept in FormulaParameters stop some texts from being
 * repeated across slices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zennorio.Translation3;
using PolygonLib;
using UnitsNet;
using static System.FormattableString;

namespace EldaRia.EN1991
{
    /// <summary>
    /// Every calculation step is a protected virtual method with out parameters, so a subclass can
    /// replace one step while Calculate and ProcessStrip keep the order and data flow.
    /// </summary>
    internal class EN1991ImplStandard
    {
        /// <summary>
        /// Passed to every HtmlFormulaBuilder created here so explanation keys resolve in the
        /// "EN1991_FormulaExplanations" section.
        /// </summary>
        private readonly TranslationDictionary translations;
        /// <summary>
        /// Name of the combined strip; it is also the subscript used in its torque sum equations.
        /// </summary>
        internal const string CombinedStripName = "All parts";
        /// <summary>
        /// Labels that CombineNames joins with a slice or strip name to form torque subscripts,
        /// e.g. "wind,crown,2" or "self-weight,#3".
        /// </summary>
        private const string WindTorqueName = "wind";
        private const string SelfWeightTorqueName = "self-weight";
        /// <summary>
        /// Used only as a number formatted to one decimal inside the self-weight explanation text;
        /// the volume formula below uses DBH directly.
        /// </summary>
        internal const double WeightEstimationBreastHeightM = 1.3;

        internal EN1991ImplStandard(TranslationDictionary translationDict)
        {
            this.translations = translationDict ?? throw new ArgumentNullException(nameof(translationDict));
        }

        /// <summary>
        /// With one slice in a layer, the formula name is just "crown" or "trunk" and there is no
        /// display name. Otherwise the 1-based index is added: index 1 of 3 crown slices gives
        /// "crown,2" and display "2". sliceCount is the count within that layer only, so one crown
        /// slice plus one trunk slice are named "crown" and "trunk".
        /// </summary>
        private static void GetSliceName(int sliceIndex, int sliceCount, bool isCrownSlice, out string formulaName, out string displayName)
        {
            var layer = isCrownSlice ? "crown" : "trunk";
            if (sliceCount == 1)
            {
                formulaName = layer;
                displayName = null;
            }
            else
            {
                formulaName = Invariant($"{layer},{sliceIndex + 1}");
                displayName = Invariant($"{sliceIndex + 1}");
            }
        }

        /// <summary>
        /// Combines two strip names into a single one. If any are empty the other is returned.
        /// </summary>
        internal static string CombineNames(string n1, string n2)
        {
            // Null and empty are treated alike, so CombineNames("wind", null) gives "wind" and
            // CombineNames("wind", "#3") gives "wind,#3".
            if (string.IsNullOrEmpty(n1)) { return n2; }
            if (string.IsNullOrEmpty(n2)) { return n1; }
            return n1 + "," + n2;
        }

        /// <summary>
        /// Yields (bottom, height) bands from the top of the tree down, with Zmin of the terrain
        /// category as the smallest band height. Example with Zmin = 2 m and a 14 m tree: (12,2),
        /// then four bands of 2.5 m at 9.5, 7, 4.5 and 2, then (0,2), covering 0 to 14 m with no
        /// gaps.
        /// </summary>
        protected virtual IEnumerable<(Length stripDistanceFromTreeBottom, Length stripHeight)> GetStripSizes(EN1991CalculationParameters p)
        {
            var terrain = p.UserParams.TerrainCategory;

            if (p.TreeHeight <= terrain.Zmin)
            {
                // A tree no taller than Zmin is a single band.
                yield return (Length.Zero, p.TreeHeight);
            }
            else if (p.TreeHeight <= 2 * terrain.Zmin)
            {
                // Between Zmin and 2·Zmin there are two bands: a 3 m tree with Zmin 2 m gives
                // (2,1) and (0,2).
                yield return (terrain.Zmin, p.TreeHeight - terrain.Zmin);
                yield return (Length.Zero, terrain.Zmin);
            }
            else
            {
                var stripStartHeight = terrain.Zmin;
                var stripEndHeight = p.TreeHeight - terrain.Zmin;

                yield return (stripEndHeight, terrain.Zmin);

                // The middle section between Zmin and height − Zmin is split into four equal
                // bands. z_base is the top of band i minus one band height, which gives its
                // bottom.
                var hStrip = (stripEndHeight - stripStartHeight) / 4.0;
                for (int i = 0; i < 4; i++)
                {
                    Length z_base = stripEndHeight - i * hStrip;
                    z_base -= hStrip;

                    yield return (z_base, hStrip);
                }

                yield return (Length.Zero, terrain.Zmin);
            }
        }

        internal virtual EN1991Result Calculate(EN1991CalculationParameters p)
        {
            if (p == null) { throw new ArgumentNullException(nameof(p)); }
            // Materialised because the sequence is read for the count, the sort and the numbering.
            var rawStrips = GetStripSizes(p).ToArray();
            bool moreThanOneStripIsNeeded = rawStrips.Length > 1;
            var allFormulas = new AllStripFormulaHelper(this.translations);
            // Strips are sorted from the highest to the lowest bottom, and stripNumber counts
            // down, so with six bands the top one is "#6" and the ground band is "#1". Each strip
            // gets its own StripFormulas linked to the shared allFormulas.
            var strips = rawStrips.OrderByDescending(s => s.stripDistanceFromTreeBottom.Meters).Select((rawStrip, idx) =>
            {
                var stripNumber = rawStrips.Length - idx;
                var stripFormulas = new StripFormulas(Invariant($"#{stripNumber}"), allFormulas, this.translations);
                return (strip: this.ProcessStrip(p, stripFormulas, rawStrip.stripDistanceFromTreeBottom, rawStrip.stripHeight), formula: stripFormulas.ToSingleFormula());
            }).ToArray();

            // Always runs, because it produces treeTorque. The combined strip and its formula text
            // are listed first only when there are two or more strips; otherwise only the single
            // strip is returned.
            Strip allStrip = this.ProcessAllStrip(p, allFormulas, strips, out var treeTorque);
            var strips2 = moreThanOneStripIsNeeded ? new[] { (strip: allStrip, allFormulas.ToSingleFormula()) }.Concat(strips).ToArray() : strips;

            // Whole crown and trunk outlines in world coordinates. Their areas are read as square
            // metres and are independent of the strip cuts, so they include parts dropped as
            // negligible.
            var crownPolysWrld = p.DrawnImage.Crown.GetShapePolygon_World(p.Conv);
            var trunkPolysWrld = p.DrawnImage.Trunk.GetShapePolygon_World(p.Conv);

            var crownArea = Area.FromSquareMeters(crownPolysWrld.Area());
            var trunkArea = Area.FromSquareMeters(trunkPolysWrld.Area());

            return new EN1991Result(strips2, crownArea, trunkArea, treeTorque);
        }

        /// <summary>
        /// Each step feeds outputs to the next (kr and z0 → cr(z) → vm(z) → iv(z) → qp(z)) and
        /// appends to f.StripTop in this order. Self-weight and the torque sum write to
        /// f.StripBottom, and slice text goes to f.Slices, so the final text reads top, slices,
        /// bottom.
        /// </summary>
        protected virtual Strip ProcessStrip(EN1991CalculationParameters p, StripFormulas f, in Length stripDistanceFromTreeBottom, in Length stripHeight)
        {
            // EN1991-1-4 §4.3.2(1) Roughness factor
            this.Kr(p, f, out var kr, out var z0);

            // §4.3.2 (3) Roughness factor
            this.CrZ(p, f, stripDistanceFromTreeBottom, stripHeight, kr, z0, out var cr_z, out var z, out var z_min, out var z_max);

            // EN1991-1-4 §4.3.1(1) Mean wind velocity (vm(z))
            this.VmZ(p, f, z, cr_z, out var vm_z, out var co_z);

            // EN1991-1-4 §4.4(1) Wind turbulence (iv(z))
            this.IvZ(p, f, z, co_z, z0, z_min, z_max, out var iv_z);

            // EN1991-1-4 §4.5(1) Peak velocity pressure (qp(z))
            this.QpZ(p, f, z, iv_z, vm_z, out var qp_z);

            // Must come before SumStripTorque, both because its torque is part of the sum and
            // because it writes to StripBottom first.
            this.SelfWeightTorque(p, f, stripDistanceFromTreeBottom, stripHeight, out var torqueFromSelfWeight);

            var slices = this.ProcessStripSlices(p, f, stripDistanceFromTreeBottom, stripHeight, qp_z, out var windTorques);

            this.SumStripTorque(f, windTorques, torqueFromSelfWeight, out var treeTorque);

            return new Strip(stripDistanceFromTreeBottom, stripHeight, slices, treeTorque, f.StripName);
        }

        /// <summary>
        /// Intersects the strip band with the crown and trunk shapes and drops pieces under 0.01 of
        /// area. It returns one Slice per remaining piece, together with (name, torque) pairs for
        /// the strip sum.
        /// </summary>
        protected virtual Strip.Slice[] ProcessStripSlices(EN1991CalculationParameters p, StripFormulas stripFormulas, in Length distanceFromTreeBottom, in Length stripHeight, Pressure qp_z, out (string name, Torque torque)[] windTorques)
        {
            var crownPolysInc = p.DrawnImage.Crown.GetStripPolygonIntersections_World(p.Conv, distanceFromTreeBottom, stripHeight);
            var trunkPolysInc = p.DrawnImage.Trunk.GetStripPolygonIntersections_World(p.Conv, distanceFromTreeBottom, stripHeight);

            var crownPolygons = crownPolysInc.Where(s => !IsNegligibleSlice(s)).ToList();
            var trunkPolygons = trunkPolysInc.Where(s => !IsNegligibleSlice(s)).ToList();

            if (!crownPolygons.Any() && !trunkPolygons.Any())
            {
                // A band with no usable area contributes no wind torque, so the strip total is its
                // self-weight alone.
                windTorques = new (string, Torque)[] { };
                return new Strip.Slice[] { };
            }
            else if (crownPolygons.Count + trunkPolygons.Count == 1)
            {
                bool isCrown = crownPolygons.Count > 0;
                var polygon = isCrown ? crownPolygons[0] : trunkPolygons[0];
                // A single slice passes null names, so its torque label becomes plain "wind" and
                // its entry in windTorques has a null name.
                var slice = this.ProcessSlice(p, stripFormulas, null, null, polygon, isCrown, in qp_z, out var torqueFromWind);
                windTorques = new[] { ((string)null, torqueFromWind) };
                return new[] { slice };
            }
            else
            {
                // Crown pieces come first, then trunk pieces. Item4 is the piece count of that
                // piece's own layer, which GetSliceName uses to decide on numbering.
                var commonContent = crownPolygons.Select((poly, idx) => (poly, isCrown: true, idx, crownPolygons.Count))
                    .Concat(trunkPolygons.Select((poly, idx) => (poly, isCrown: false, idx, trunkPolygons.Count)))
                    .ToArray();

                var slices = new List<(Strip.Slice slice, Torque torqueFromWind)>();
                // Each iteration derives its parameters from the previous iteration's result, not
                // from the original, so explanation state passes from slice to slice.
                var explanationsShownAlready = p.FormulaParams;

                for (int i = 0; i < commonContent.Length; i++)
                {
                    var content = commonContent[i];
                    bool isFirst = i == 0;
                    // Only the first slice keeps the title (when ShowTitle is set) and full
                    // explanations (when Full is requested). Every later slice gets MissingOnly,
                    // whatever format was requested, so Fw adds only the Cf text not yet shown.
                    bool isOnlyMissingExplanations = isFirst && p.FormulaParams.ExplanationFormat == ExplanationKind.Full;
                    explanationsShownAlready = explanationsShownAlready.CopyExplanationsAvailable((isFirst && p.FormulaParams.ShowTitle), isOnlyMissingExplanations ? ExplanationKind.Full : ExplanationKind.MissingOnly);
                    var sliceParams = p.With(explanationsShownAlready);
                    GetSliceName(content.idx, content.Item4, content.isCrown, out var sliceName, out var sliceDisplayName);
                    var slice = this.ProcessSlice(sliceParams, stripFormulas, sliceName, sliceDisplayName, content.poly, content.isCrown, in qp_z, out var torqueFromWind);
                    slices.Add((slice, torqueFromWind));
                }

                // Torques are labelled with the slice formula names, e.g. "crown,1", for the strip
                // torque sum.
                windTorques = slices.Select(t => (t.slice.FormulaName, t.torqueFromWind)).ToArray();
                return slices.Select(t => t.slice).ToArray();
            }
        }

        /// <summary>
        /// Builds one slice's force and torque text in its own SliceFormulas and appends it to the
        /// strip. The lever arm is the world Y coordinate of the polygon's centre of mass.
        /// </summary>
        protected virtual Strip.Slice ProcessSlice(EN1991CalculationParameters p, StripFormulas stripFormulas, string sliceFormulaName, string sliceDisplayName, Polygon slicePolygon_World, bool isCrown, in Pressure qp_z, out Torque torqueFromWind)
        {
            var f = new SliceFormulas(stripFormulas, sliceFormulaName, this.translations);

            var area = Area.FromSquareMeters(slicePolygon_World.Area());
            Vector center_World = slicePolygon_World.CenterOfMass().Value;
            var center_Wind_Y = Length.FromMeters(center_World.Y);

            this.Fw(p, f, qp_z, area, out var f_w, isCrown);
            this.WindTorque(p, f, center_Wind_Y, f_w, out torqueFromWind);
            // Append copies the slice text as it is now, so it must run after Fw and WindTorque;
            // anything written to f later would not appear in the strip text.
            stripFormulas.Append(f);

            // The slice keeps its centre in image coordinates, while area, force and lever arm
            // stay in world units.
            Vector center = p.Conv.WorldToImage(center_World);
            var slice = new Strip.Slice(sliceFormulaName, sliceDisplayName, center, in area, in f_w, in center_Wind_Y, torqueFromWind);
            return slice;
        }

        /// <summary>
        /// Builds the combined strip. Its extent runs from the lowest strip bottom to the highest
        /// strip top, e.g. 0 to 14 m for the six bands above. Each strip's formula text goes under
        /// its own header, followed by the overall torque sum.
        /// </summary>
        protected virtual Strip ProcessAllStrip(EN1991CalculationParameters p, AllStripFormulaHelper f, (Strip strip, HtmlFormulaBuilder formula)[] regularStrips, out Torque treeTorque)
        {
            var distanceFromTreeBottom = regularStrips.Select(s => s.strip.DistanceFromTreeBottom).OrderBy(dist => dist.Meters).First();
            var stripEndTop = regularStrips.Select(s => s.strip.DistanceFromTreeBottom + s.strip.Height).OrderByDescending(dist => dist.Meters).First();

            foreach (var item in regularStrips)
            {
                f.Strips.NewLine().NewLine().Header("Part", item.strip.Name, "CalculationsTab").NewLine().NewLine().Raw(item.formula.ToString());
            }

            f.Top.Header("AllParts_Title", string.Empty);

            // Strip TotalTorque already includes self-weight, so this total adds wind and
            // self-weight over the whole tree.
            treeTorque = regularStrips.Aggregate(Torque.Zero, (prev, curr) => prev + curr.strip.TotalTorque);

            if (p.FormulaParams.ExplanationFormat == ExplanationKind.Full)
            {
                f.Top.NewLine().NewLine().Translation("AllParts");
            }

            f.Top.NewLine().NewLine();
            // Three equation lines: the sum written with strip names, the same sum with their
            // values, then the result.
            f.Top.EquationPadding().TorqueSum(regularStrips.Select(t => t.strip.Name).ToArray(), CombinedStripName).NewLine();
            f.Top.EquationPadding().TorqueSum(regularStrips.Select(t => t.strip.TotalTorque).ToArray(), CombinedStripName).NewLine();
            f.Top.EquationPadding().Torque_Result(in treeTorque, CombinedStripName);

            // Slices keep the strip order, which runs from the top strip down.
            var slices = regularStrips.SelectMany(t => t.strip.Slices).ToArray();

            Length stripHeight_ = stripEndTop - distanceFromTreeBottom;
            var allStrip = new Strip(distanceFromTreeBottom, stripHeight_, slices, treeTorque, CombinedStripName);
            return allStrip;
        }

        /// <summary>
        /// kr = 0.19·(z0 / z0 of the Agriculture category)^0.07. If the chosen z0 is six times the
        /// reference, kr = 0.19·6^0.07 ≈ 0.215; an equal z0 gives exactly 0.19.
        /// </summary>
        protected virtual void Kr(EN1991CalculationParameters p, StripFormulas f, out double kr, out Length z0)
        {
            z0 = p.UserParams.TerrainCategory.Z0;
            var z0ref = TerrainCategory.Agriculture.Z0;

            kr = 0.19 * Math.Pow(
                z0.Meters / z0ref.Meters,
                0.07
            );

            var b = f.StripTop;
            b.Title("TerrainRoughness_Title", f.StripName).NewLine().NewLine();
            if (p.FormulaParams.ExplanationFormat == ExplanationKind.Full)
            {
                b.Translation("TerrainRoughness1", num1: "4.5", num2: "4.3.2").NewLine()
                    .Translation("TerrainRoughness2", num1: "4.1", num2: "4.3.2").NewLine()
                    .NewLine();
            }
            b.EquationPadding().Kr().NewLine()
                .EquationPadding().Kr(in z0).NewLine()
                .EquationPadding().Kr_Result(kr);
        }

        /// <summary>
        /// Evaluated at z = strip top (bottom + height), so a strip is loaded with the roughness of
        /// its highest point.
        /// </summary>
        protected virtual void CrZ(EN1991CalculationParameters p, StripFormulas f, Length distanceFromTreeBottom, Length stripHeight, double kr, Length z0,
            out double cr_z,
            out Length z, out Length z_min, out Length z_max)
        {

            z_min = p.UserParams.TerrainCategory.Zmin;
            z_max = Length.FromMeters(200);
            z = distanceFromTreeBottom + stripHeight;

            var b = f.StripTop;
            if (p.FormulaParams.ExplanationFormat == ExplanationKind.Full)
            {
                b.NewLine().NewLine()
                    .Translation("RoughnessFactor1").Raw(" ").Translation("RoughnessFactor2", num1: "4.4", num2: "4.3.2");
            }

            Length z_corr;
            // Below Zmin, z is raised to Zmin and an extra equation line is shown. Above 200 m it
            // throws, so z must stay within that limit.
            if (z_min <= z && z <= z_max) { z_corr = z; }
            else if (z < z_min)
            {
                z_corr = z_min;
                b.NewLine().NewLine()
                    .EquationPadding().CrZ_LessThanZmin().NewLine()
                    .EquationPadding().CrZ_LessThanZmin(z, z_min);
            }
            else { throw new Exception(Invariant($"Invalid intermediate result: {nameof(z)} == {z.Meters:R} m!")); }

            // cr(z) = kr·ln(z/z0). With kr 0.215, z 12 m and z0 0.3 m: 0.215·ln 40 ≈ 0.793.
            cr_z = kr * Math.Log(z_corr.Meters / z0.Meters);
            b.NewLine().NewLine()
                .EquationPadding().CrZ_BetweenZminZmax().NewLine()
                .EquationPadding().CrZ_BetweenZminZmax(z_corr, kr, z0, z_min, z_max).NewLine()
                .EquationPadding().CrZ_Result(z_corr, cr_z);
        }

        /// <summary>
        /// Orography factor co is fixed at 1, so vm = cr·vb; cr 0.793 with vb 25 m/s gives about
        /// 19.8 m/s.
        /// </summary>
        protected virtual void VmZ(EN1991CalculationParameters p, StripFormulas f, in Length z, double cr_z, out Speed vm_z, out double co_z)
        {
            co_z = 1; // Orography factor is not used
            var vb = p.UserParams.BaseWindVelocity;
            vm_z = cr_z * co_z * vb;

            var b = f.StripTop;
            b.NewLine().NewLine().Title("MeanWindVelocity_Title", f.StripName).NewLine().NewLine();
            if (p.FormulaParams.ExplanationFormat == ExplanationKind.Full)
            {
                b.Translation("MeanWindVelocity", num1: "4.3", num2: "4.3.1").NewLine().NewLine();
            }
            b.EquationPadding().VmZ().NewLine()
                .EquationPadding().VmZ(z, cr_z, co_z, vb).NewLine()
                .EquationPadding().VmZ_Result(z, vm_z);
        }

        /// <summary>
        /// Uses the same Zmin raise and 200 m limit as CrZ. iv = 1/(co·ln(z/z0)) with turbulence
        /// factor 1, e.g. 1/ln 40 ≈ 0.271.
        /// </summary>
        protected virtual void IvZ(EN1991CalculationParameters p, StripFormulas f, in Length z, double co_z, in Length z0, in Length z_min, in Length z_max, out double iv_z)
        {
            var b = f.StripTop;
            b.NewLine().NewLine().Title("WindTurbulence_Title", f.StripName);
            if (p.FormulaParams.ExplanationFormat == ExplanationKind.Full)
            {
                b.NewLine().NewLine()
                    .Translation("WindTurbulence1", num1: "4.7", num2: "4.4").NewLine()
                    .Translation("WindTurbulence2");
            }

            Length z_corr;
            if (z_min <= z && z <= z_max) { z_corr = z; }
            else if (z < z_min)
            {
                z_corr = z_min;
                b.NewLine().NewLine()
                    .EquationPadding().IvZ_LessThanZmin().NewLine()
                    .EquationPadding().IvZ_LessThanZmin(z, z_min);
            }
            else { throw new Exception(Invariant($"Invalid intermediate result: {nameof(z)} == {z.Meters:R} m!")); }

            iv_z = 1 / (co_z * Math.Log(z_corr.Meters / z0.Meters));
            b.NewLine().NewLine()
                .EquationPadding().IvZ_BetweenZminZmax().NewLine()
                .EquationPadding().IvZ_BetweenZminZmax(1, co_z, z_corr, z0, z_min, z_max).NewLine()
                .EquationPadding().IvZ_Result(z_corr, iv_z, z_min, z_max);
        }

        protected virtual void QpZ(EN1991CalculationParameters p, StripFormulas f, in Length z, double iv_z, in Speed vm_z, out Pressure qp_z)
        {
            var ro_air = Density.FromKilogramsPerCubicMeter(1.25);
            // qp = (1 + 7·iv)·½·ρ·vm² with ρ = 1.25 kg/m³. For iv 0.271 and vm 19.8 m/s:
            // 2.897·0.625·392.04 ≈ 710 N/m².
            qp_z = Pressure.FromNewtonsPerSquareMeter((1 + 7 * iv_z) * 1 / 2 * ro_air.KilogramsPerCubicMeter * vm_z.MetersPerSecond * vm_z.MetersPerSecond);

            var b = f.StripTop;
            b.NewLine().NewLine().Title("PeakVelocityPressure_Title", f.StripName).NewLine().NewLine();
            var ro_air_str = NumberFormatter.ToDensityKgPerM3(in ro_air, true);
            if (p.FormulaParams.ExplanationFormat == ExplanationKind.Full)
            {
                b.Translation("PeakVelocityPressure1", num1: "4.8", num2: "4.5").NewLine()
                    .Translation("PeakVelocityPressure2", null, null, "4.5", ro_air_str, null, null, null).NewLine().NewLine();
            }
            b.EquationPadding().QpZ().NewLine()
                .EquationPadding().QpZ(z, iv_z, ro_air, vm_z).NewLine()
                .EquationPadding().QpZ_Result(in z, qp_z);
        }


        /// <summary>
        /// Models the whole tree as a cylinder of diameter DBH along the leaning stem. It gives
        /// each strip a mass share by its height and takes the torque of the gravity component
        /// across the stem about the tree bottom.
        /// </summary>
        protected virtual void SelfWeightTorque(EN1991CalculationParameters p, StripFormulas f, in Length stripDistanceFromTrunkBottom, in Length stripHeight, out Torque torqueFromSelfWeight)
        {
            var treeAngle = p.UserParams.TreeTiltAngle;

            // Stem length along the lean is the vertical height divided by cos(tilt); a 14 m tree
            // at 10° gives about 14.22 m.
            var meanTreeHeight = Length.FromMeters(p.TreeHeight.Meters / Math.Cos(treeAngle.Radians));

            var radius = p.UserParams.DBH / 2;
            var volumeOfEntireTree_Upper = radius * radius * Math.PI * meanTreeHeight;
            // The mass share uses the strip's vertical height over the vertical tree height, so
            // all strips together sum to the full cylinder mass.
            var massOfThisStrip = p.UserParams.TreeDensity * volumeOfEntireTree_Upper * (stripHeight / p.TreeHeight);
            var g = Acceleration.FromMetersPerSecondSquared(9.80665);
            var gravitationalForce = massOfThisStrip * g;
            // Only the sin(tilt) part of the weight turns the tree; with zero tilt this torque is
            // zero.
            var gravityForcetDecomposition = gravitationalForce * Math.Sin(treeAngle.Radians);
            // Lever arm is the strip mid-height: the band (12 m, 2 m) acts at 13 m.
            var stripRelativeDistance_Bottom = stripDistanceFromTrunkBottom + stripHeight / 2.0;
            torqueFromSelfWeight = gravityForcetDecomposition * stripRelativeDistance_Bottom;

            // Written to StripBottom so the self-weight text follows the slice formulas.
            var b = f.StripBottom;

            b.NewLine().NewLine();
            if (p.FormulaParams.ShowTitle) { b.Title("SelfWeightTorque_Title", f.StripName).NewLine().NewLine(); }

            if (p.FormulaParams.ExplanationFormat == ExplanationKind.Full)
            {
                b.Translation("SelfWeightTorque1", null, null, null, NumberFormatter.Format(WeightEstimationBreastHeightM, 1), null, null, null).Raw(" ")
                    .Translation("SelfWeightTorque2", null, null, null, "<i>Forest mensuration</i>", null, null, null).NewLine()
                    .NewLine();
            }
            b.EquationPadding().TreeVolume_AreaSymbol().NewLine()
                .EquationPadding().TreeVolume_AreaDetails().NewLine()
                .EquationPadding().TreeVolume(p.UserParams.DBH, in meanTreeHeight).NewLine()
                .EquationPadding().TreeVolume_Result(in volumeOfEntireTree_Upper).NewLine()
                .NewLine();
            if (p.FormulaParams.ExplanationFormat == ExplanationKind.Full)
            {
                b.Translation("SelfWeightTorque3", null, null, null, HtmlFormulaBuilder.Symbol_H(f.StripName), HtmlFormulaBuilder.Symbol_H("tree"), HtmlFormulaBuilder.Symbol_M(f.StripName), null).NewLine()
                    .NewLine();
            }
            b.EquationPadding().StripMass(f.StripName).NewLine()
                .EquationPadding().StripMass(p.UserParams.TreeDensity, volumeOfEntireTree_Upper, in stripHeight, p.TreeHeight, f.StripName).NewLine()
                .EquationPadding().StripMass_Result(in massOfThisStrip, f.StripName).NewLine()
                .NewLine();

            if (p.FormulaParams.ExplanationFormat == ExplanationKind.Full)
            {
                b.Translation("SelfWeightTorque4").NewLine()
                    .NewLine();
            }
            b.EquationPadding().Fg(null, f.StripName).NewLine()
                .EquationPadding().Fg(massOfThisStrip, g).NewLine()
                .EquationPadding().Fg_Result(gravitationalForce).NewLine()
                .NewLine();

            if (p.FormulaParams.ExplanationFormat == ExplanationKind.Full)
            {
                b.Translation("SelfWeightTorque5", null, null, null, HtmlFormulaBuilder.Symbol_Hcenter(f.StripName), null, null, null).NewLine()
                    .NewLine();
            }
            // Gives subscripts such as "self-weight,#3".
            var combinedName = CombineNames(SelfWeightTorqueName, f.StripName);
            b.EquationPadding().SelfWeightTorque(SelfWeightTorqueName, f.StripName).NewLine()
                .EquationPadding().SelfWeightTorque(gravitationalForce, p.UserParams.TreeTiltAngle, stripRelativeDistance_Bottom, combinedName).NewLine()
                .EquationPadding().Torque_Result(in torqueFromSelfWeight, combinedName);
        }

        /// <summary>
        /// Adds the self-weight pair last, so there is always at least one entry. The values line
        /// appears only when there are two or more terms; a strip with no slices shows just the
        /// names line and the result.
        /// </summary>
        protected virtual void SumStripTorque(StripFormulas f, (string sliceName, Torque torqueFromWind)[] windTorques, in Torque selfWeightTorque, out Torque totalTorque)
        {
            var torquesAll = windTorques.Concat(
                new[] { (SelfWeightTorqueName, selfWeightTorque) }
                ).ToArray();

            totalTorque = torquesAll.Aggregate(Torque.Zero, (prev, curr) => prev + curr.Item2);

            var b = f.StripBottom;
            if (torquesAll.Length > 0)
            {
                b.NewLine().NewLine()
                    .EquationPadding().TorqueSum(torquesAll.Select(t => t.Item1).ToArray(), f.StripName).NewLine();
            }

            if (torquesAll.Length > 1)
            {
                b
                    .EquationPadding().TorqueSum(torquesAll.Select(t => t.Item2).ToArray(), f.StripName).NewLine();
            }
            b.EquationPadding().Torque_Result(in totalTorque, f.StripName);
        }

        /// <summary>
        /// F = cs·cd · cf · qp · A with cs·cd = 1. cf is the user DragFactor for crown slices and
        /// 1.20 for trunk slices. A 3 m² trunk slice at 710 N/m² gives 1.2·710·3 ≈ 2556 N.
        /// </summary>
        protected virtual void Fw(EN1991CalculationParameters p, SliceFormulas f, in Pressure qp_z, in Area area, out Force f_w, bool isCrown)
        {
            var drag_factor = p.UserParams.DragFactor;

            var cf_obj = isCrown ? drag_factor : 1.20;
            var cs_cd = 1;

            f_w = cs_cd * cf_obj * qp_z * area;

            var b = f.Formulas;

            b.NewLine().NewLine();
            if (p.FormulaParams.ShowTitle) { b.Title("WindForce_Title", f.Strip.StripName).NewLine().NewLine(); }
            // Full mode shows the whole explanation; MissingOnly mode shows only the crown or
            // trunk cf text that has not yet been flagged as shown.
            if (p.FormulaParams.ExplanationFormat == ExplanationKind.Full)
            {
                b.Translation("WindForce1", num1: "5.3", num2: "5.3").NewLine()
                    .Translation("WindForce2").Raw(" ").Translation("WindForce3", num1: "6").Raw(" ").Translation("WindForce4", null, null, "6.2", null, null, null, null).NewLine();

                // The 1.2 passed here is only the number shown in the text; the value used in the
                // force is the 1.20 literal above, so the two must be changed together.
                OptionallyAppendCfCrownOrTrunk(b, p.FormulaParams, isCrown, 1.2, false);

                b.Translation("WindForce6").NewLine().NewLine();
            }
            else if (p.FormulaParams.ExplanationFormat == ExplanationKind.MissingOnly)
            {
                OptionallyAppendCfCrownOrTrunk(b, p.FormulaParams, isCrown, 1.2, true);
            }
            b.EquationPadding().Fw(f.SliceName).NewLine()
                .EquationPadding().Fw(cs_cd, cf_obj, qp_z, area, f.SliceName).NewLine()
                .EquationPadding().Fw_Result(f_w, f.SliceName);
        }

        /// <summary>
        /// Changes the shared FormulaParameters: after the crown or trunk cf text is written once,
        /// its flag is set and later calls skip it.
        /// </summary>
        private static void OptionallyAppendCfCrownOrTrunk(HtmlFormulaBuilder formulaBuilder, FormulaParameters p, bool isCrown, double cf_trunk, bool appendExtraNewline)
        {
            if (isCrown && !p.HasExplanation("Fw_Cf_crown"))
            {
                formulaBuilder.Translation("WindForce5").NewLine();
                if (appendExtraNewline) { formulaBuilder.NewLine(); }
                p.SetHasExplanation("Fw_Cf_crown");
            }
            if (!isCrown && !p.HasExplanation("Fw_Cf_trunk"))
            {
                formulaBuilder.Translation("WindForce7", "7.28", "7.9.2", null, NumberFormatter.Format(cf_trunk, 1), null, null, null).NewLine();
                if (appendExtraNewline) { formulaBuilder.NewLine(); }
                p.SetHasExplanation("Fw_Cf_trunk");
            }
        }

        /// <summary>
        /// Torque is lever arm times force: 2556 N at a 13 m lever arm gives about 33.2 kN·m.
        /// </summary>
        protected virtual void WindTorque(EN1991CalculationParameters p, SliceFormulas f, Length leverArmLength, Force force, out Torque torqueFromWind)
        {
            //Torque of wind force
            torqueFromWind = leverArmLength * force;

            var b = f.Formulas;
            b.NewLine().NewLine();
            if (p.FormulaParams.ShowTitle) { b.Title("WindTorque_Title", f.Strip.StripName).NewLine().NewLine(); }
            if (p.FormulaParams.ExplanationFormat == ExplanationKind.Full)
            {
                b.Translation("WindTorque").NewLine().NewLine();
            }
            var combinedName = CombineNames(WindTorqueName, f.SliceName);
            b.EquationPadding().WindTorque(combinedName).NewLine()
                .EquationPadding().WindTorque(in leverArmLength, in force, combinedName).NewLine()
                .EquationPadding().Torque_Result(in torqueFromWind, combinedName);
        }

        internal static bool IsValidTotalTreeHeight(Length totalTreeHeight)
        {
            // Heights of 90 m or more are rejected; the test is strict.
            return totalTreeHeight.Meters < 90;
        }

        internal static bool IsNegligibleSlice(Polygon slice)
        {
            // Pieces under 0.01 world area units squared (0.01 m² if world units are metres) are
            // dropped before any force is computed.
            return slice.Area() < 0.01;
        }

        /// <summary>
        /// Holds the combined text in three parts that ToString joins in order. ProcessAllStrip
        /// writes the Top part and puts each strip's text into Strips.
        /// </summary>
        protected class AllStripFormulaHelper
        {
            private readonly TranslationDictionary translations;

            internal AllStripFormulaHelper(TranslationDictionary dict)
            {
                this.translations = dict;
                Top = new HtmlFormulaBuilder(dict, "EN1991_FormulaExplanations");
                Strips = new HtmlFormulaBuilder(dict, "EN1991_FormulaExplanations");
                Bottom = new HtmlFormulaBuilder(dict, "EN1991_FormulaExplanations");
            }
            internal HtmlFormulaBuilder Top { get; }
            internal HtmlFormulaBuilder Strips { get; }
            internal HtmlFormulaBuilder Bottom { get; }

            public override string ToString() => this.Top.ToString() + this.Strips.ToString() + this.Bottom.ToString();

            internal void Append(StripFormulas strip)
            {
                this.Strips.Raw(strip.ToString());
            }

            /// <summary>
            /// Copies the current text into a new builder, so anything written to this helper later
            /// is not included.
            /// </summary>
            internal HtmlFormulaBuilder ToSingleFormula()
            {
                return new HtmlFormulaBuilder(this.translations, "EN1991_FormulaExplanations").Raw(this.ToString());
            }
        }
        /// <summary>
        /// One strip's text: StripTop holds the wind parameters, Slices the appended slice texts,
        /// and StripBottom the self-weight and torque sum.
        /// </summary>
        protected class StripFormulas
        {
            private readonly TranslationDictionary translations;

            internal StripFormulas(string name, AllStripFormulaHelper all, TranslationDictionary dict)
            {
                this.All = all;
                this.StripName = name;
                this.translations = dict;
                StripTop = new HtmlFormulaBuilder(dict, "EN1991_FormulaExplanations");
                Slices = new HtmlFormulaBuilder(dict, "EN1991_FormulaExplanations");
                StripBottom = new HtmlFormulaBuilder(dict, "EN1991_FormulaExplanations");
            }

            internal AllStripFormulaHelper All { get; }
            internal string StripName { get; }
            internal HtmlFormulaBuilder StripTop { get; }
            internal HtmlFormulaBuilder Slices { get; }
            internal HtmlFormulaBuilder StripBottom { get; }
            /// <summary>
            /// Falls back to this strip's own builders when there is no parent helper.
            /// </summary>
            internal HtmlFormulaBuilder VeryTop => this.All?.Top ?? this.StripTop;
            internal HtmlFormulaBuilder VeryBottom => this.All?.Bottom ?? this.StripBottom;

            public override string ToString() => this.StripTop.ToString() + this.Slices.ToString() + this.StripBottom.ToString();

            internal void Append(SliceFormulas slice)
            {
                this.Slices.Raw(slice.ToString());
            }
            
            /// <summary>
            /// Calculate calls this right after ProcessStrip, so the copy holds the strip's
            /// finished text.
            /// </summary>
            internal HtmlFormulaBuilder ToSingleFormula()
            {
                return new HtmlFormulaBuilder(this.translations, "EN1991_FormulaExplanations").Raw(this.ToString());
            }
        }

        /// <summary>
        /// One slice's formula text; Strip is a back-reference used for the strip name in titles.
        /// </summary>
        protected class SliceFormulas
        {
            internal SliceFormulas(StripFormulas strip, string name, TranslationDictionary dict)
            {
                this.Strip = strip ?? throw new ArgumentNullException(nameof(strip));
                this.SliceName = name;
                this.Formulas = new HtmlFormulaBuilder(dict, "EN1991_FormulaExplanations");
            }

            internal StripFormulas Strip { get; }
            internal string SliceName { get; }
            internal HtmlFormulaBuilder Formulas { get; }

            public override string ToString()
            {
                return this.Formulas.ToString();
            }
        }
    }
}
