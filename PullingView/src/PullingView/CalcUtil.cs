/*
 * Static helpers that compute a rope angle, the moment from the maximum pull force, the wind
 * moment and their ratio, and fit the model curve CalcPhi, which predicts inclination from force,
 * to measured ForceInclino readings. The fit searches two parameters, fmax and a force offset (fit
 * start), by minimizing ErrorWhenFmaxIs with MathNet optimizers. FindFMaxAndFitStart runs the
 * constrained search first, then the unconstrained one, then a grid search with the offset fixed
 * at zero. It wraps the outcome and every collected failure in a FitResult. The input list is only
 * read, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Zennorio.Log;
using JetBrains.Annotations;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Optimization;

namespace PullingView
{
    internal class CalcUtil
    {
        /// <summary>
        /// Tolerances are tried in this order by the fitting entry point: the tight one first, and
        /// the looser one only after a MaximumIterationsException.
        /// </summary>
        private static readonly double[] Tolerances = { 1e-14, 1e-10 };

        private const int MaxIterations = 3000;

        /// <summary>
        /// Rope angle from the horizontal in radians, as atan of the height difference over the
        /// distance; a rope 10 above the level at distance 10 gives π/4.
        /// </summary>
        public static double Alpha(double rope_height, double anchtree_level, double anchtree_distance)
        {
            return Math.Atan((rope_height - anchtree_level) / anchtree_distance);
        }

        public static double RadToDeg(double rad)
        {
            // Negative angles get 360 added once, so −π/2 maps to 270 rather than −90.
            var res = rad / Math.PI * 180.0;
            if (res < 0.0) {
                res += 360.0;
            }
            return res;
        }

        /// <summary>
        /// Multiplies the force by the rope height and by the cosine of the rope angle, so a
        /// steeper rope yields a smaller moment.
        /// </summary>
        public static double M_max(double fmax, double rope_height, double alphaRad)
        {
            return fmax * rope_height * Math.Cos(alphaRad);
        }

        public static double M_wind(double crownarea, double windspeed, double dragfactor, double crown_center_height)
        {
            // Density used in the dynamic pressure density·v²/2; area 10, speed 20, drag 0.25 and
            // height 8 give 10·0.6·400·0.25·8 = 4800.
            const double density = 1.2;
            return crownarea * (density / 2) * windspeed * windspeed * dragfactor * crown_center_height;
        }

        /// <summary>
        /// A zero wind moment yields infinity or NaN rather than an exception.
        /// </summary>
        public static double SF(double mmax, double mwind)
        {
            return mmax / mwind;
        }

        public static double GetNormalizedRmseWhenFmaxIs(List<ForceInclino> dl, double fmax, double foffsetN)
        {
            double rmsepow2 = 0;
            var maxInclination = dl.Select(t => t.InclinoDeg).Max();
            // SkipWhile drops only the leading readings up to the first one whose force exceeds
            // the offset and whose inclination reaches a third of the peak (0.198 for a peak of
            // 0.6); every later reading is kept, even one that falls below again.
            var dldeform = dl.SkipWhile(e => Util.KgToN(e.ForceKg) <= foffsetN || e.InclinoDeg < maxInclination * 0.33).ToList();
            // An empty remainder yields NaN, while an empty dl already throws at Max above.
            if (dldeform.Count == 0) return double.NaN;

            maxInclination = dldeform.Max(e => e.InclinoDeg);

            double CalcError(double phi, double inc)
            {
                var error = Math.Pow(phi - inc, 2);
                return error;
            }

            // Scaling by the squared peak of the kept readings makes the result relative: an error
            // of 0.1 on every point with a peak of 1 gives 0.1.
            var multfactor = 1.0 / Math.Pow(maxInclination, 2);
            foreach (var entry in dldeform) {            
                var calculatedInclination = CalcPhi(Util.KgToN(entry.ForceKg), fmax, foffsetN);
                rmsepow2 += multfactor * CalcError(calculatedInclination, entry.InclinoDeg);
            }
            return Math.Sqrt(rmsepow2 / dldeform.Count);
        }

        public static double ErrorWhenFmaxIs(List<ForceInclino> dl, double fmax, double foffsetN)
        {
            double error = 0;
            var maxInclination = dl.Select(t => t.InclinoDeg).Max();
            // Uses the same leading-reading cut as GetNormalizedRmseWhenFmaxIs, but an empty
            // remainder just sums to 0.
            var dldeform = dl.SkipWhile(e => Util.KgToN(e.ForceKg) <= foffsetN || e.InclinoDeg < maxInclination * 0.33).ToList();
            foreach (ForceInclino entry in dldeform) {
                float inclination = entry.InclinoDeg;
                double f = Util.KgToN(entry.ForceKg);
                var phiim = CalcPhi(f, fmax, foffsetN);
                // Squared error is weighted by the squared measured inclination, so readings at
                // larger inclination dominate and a reading of 0 adds nothing; this sum is the
                // objective that every fitting path minimizes.
                error += ((phiim - inclination) * (phiim - inclination)) * Math.Pow(inclination, 2);
            }
            return error;
        }


        public static double CalcPhi([NotNull] double f, [NotNull] double fmax, double foffset)
        {
            #region Asserts

            Debug.Assert(fmax != 0);

            #endregion
            // Force is shifted by the offset before the ratio f/fmax is formed, so an f equal to
            // foffset gives 0 from all three terms.
            f -= foffset;
            return (1.0 / 3.0) * Math.Tan(1.359064963305246 * (f / fmax)) + 1.0 / 2.0 * (f / fmax) * (f / fmax) -
                   1.0 / 10.0 * (f / fmax);
        }

        internal enum FitAlgorithm
        {
            MathNet_Constrained,
            MathNet_Unconstrained,
            Legacy_FitStartZero,

            NoFit = 100
        }
        /// <summary>
        /// Holds one failed fit attempt; the tolerance appears in the text only for the two MathNet
        /// algorithms.
        /// </summary>
        internal record FitExceptionInfo(FitAlgorithm Algorithm, double Tolerance, Exception Exception)
        {
            [CanBeNull]
            private string AlgorithmAndTolerance => Algorithm == FitAlgorithm.MathNet_Constrained || Algorithm == FitAlgorithm.MathNet_Unconstrained
                    ? FormattableString.Invariant($"{Algorithm},{Tolerance}")
                    : Algorithm.ToString();

            public override string ToString()
            {
                return FormattableString.Invariant($"{AlgorithmAndTolerance},{Exception?.GetType()?.Name}: {Exception?.Message}");
            }
            [CanBeNull]
            internal Exception WrapException()
            {
                return Exception == null ? (Exception)null : new Exception(AlgorithmAndTolerance, Exception);
            }
        }
        internal record FitResult(double FMaxN, double FitStartN, FitAlgorithm Algorithm, params FitExceptionInfo[] Exceptions)
        {
            // NaN indicates failed calculation
            internal static FitResult NoFit(params FitExceptionInfo[] exceptions) =>
                new FitResult(double.NaN, double.NaN, FitAlgorithm.NoFit, exceptions);

            /// <summary>
            /// The declared property replaces the positional one and keeps only entries that carry
            /// an exception; a null array becomes empty.
            /// </summary>
            internal FitExceptionInfo[] Exceptions { get; } = Exceptions?.Where(e => e?.Exception != null).ToArray() ?? Array.Empty<FitExceptionInfo>();

            [CanBeNull]
            internal Exception ToSingleException() => Exceptions.Length switch
            {
                1 => Exceptions.First().WrapException(),
                0 => null,
                _ => new AggregateException(Exceptions.Select(e => e.WrapException()).ToArray())
            };


            /// <summary>
            /// True only when the result came from the legacy fallback or no fit at all and some
            /// earlier attempt failed.
            /// </summary>
            internal bool SendSilentErrorReport => Exceptions.Length != 0 &&
                                                   Algorithm is FitAlgorithm.Legacy_FitStartZero or FitAlgorithm.NoFit;

            public override string ToString()
            {
                var sb = new StringBuilder();

                sb.Append(nameof(FitResult));

                sb.Append(" { ");
                // PrintMembers returns true when it wrote any member, and the extra space then
                // separates the members from the closing brace.
                if (PrintMembers(sb)) {
                    sb.Append(' ');
                }
                sb.Append('}');

                return sb.ToString();
            }
        }
        /// <summary>
        /// Falls back in order: constrained minimization for each tolerance, unconstrained
        /// minimization for each tolerance, then the legacy grid search with fit start 0. A
        /// MaximumIterationsException moves on to the next tolerance, while any other exception
        /// skips the remaining tolerances of that stage. Failures collected so far travel with
        /// whichever result succeeds, and if the legacy search also throws, the result carries NaN
        /// values.
        /// </summary>
        internal static FitResult FindFMaxAndFitStart(List<ForceInclino> dl)
        {
            var exceptions = new List<FitExceptionInfo>();

            foreach (var tolerance in Tolerances)
            {
                try
                {
                    var (fmax, fitstartAtloadN) = FindFMaxAndFitStart(dl, tolerance, true);
                    return new FitResult(fmax, fitstartAtloadN, FitAlgorithm.MathNet_Constrained,
                        exceptions.ToArray());
                }
                catch (MaximumIterationsException e)
                {
                    exceptions.Add(new FitExceptionInfo(FitAlgorithm.MathNet_Constrained, tolerance, e));
                    FLog.Warn(FormattableString.Invariant($"Fit failed using tolerance={tolerance}!"), e);
                }
                catch (Exception e)
                {
                    exceptions.Add(new FitExceptionInfo(FitAlgorithm.MathNet_Constrained, tolerance, e));
                    FLog.Error("Exception thrown while fitting! (default: BFGS-B)", e);
                    break;
                }
            }

            foreach (var tolerance in Tolerances)
            {
                try
                {
                    var (fmax, fitstartAtloadN) = FindFMaxAndFitStart(dl, tolerance, false);
                    return new FitResult(fmax, fitstartAtloadN, FitAlgorithm.MathNet_Unconstrained,
                        exceptions.ToArray());
                }
                catch (MaximumIterationsException e)
                {
                    exceptions.Add(new FitExceptionInfo(FitAlgorithm.MathNet_Unconstrained, tolerance, e));
                    FLog.Warn(FormattableString.Invariant($"Fit failed using tolerance={tolerance}! (fallback: Nelder-Mead Simplex)"), e);
                }
                catch (Exception e)
                {
                    exceptions.Add(new FitExceptionInfo(FitAlgorithm.MathNet_Unconstrained, tolerance, e));
                    FLog.Error("Exception thrown while fitting! (fallback: Nelder-Mead Simplex)", e);
                    break;
                }
            }

            try
            {
                return new FitResult(LegacyFindFmax(dl, 0), 0.0, FitAlgorithm.Legacy_FitStartZero, exceptions.ToArray());
            }
            catch (Exception e)
            {
                exceptions.Add(new FitExceptionInfo(FitAlgorithm.Legacy_FitStartZero, double.NaN, e));
                return FitResult.NoFit(exceptions.ToArray());
            }
        }

        private static (double fmaxN, double fitstartAtforceN) FindFMaxAndFitStart(List<ForceInclino> dl, double tolerance, bool constrained)
        {
            Vector<double> ToVector(double fmax, double fitStartN)
            {
                return Vector<double>.Build.Dense(new[]{ fmax, fitStartN });
            }
            
            // Null or single-reading input throws here, which the caller records as a failure
            // before moving to its next stage.
            if ((dl?.Count ?? 0) <= 1)
                throw new ArgumentException("Not enough data!");

            // with fitstart
            double fmaxDFStart((double fmaxN, double foffsetN) t)
            {
                return ErrorWhenFmaxIs(dl, t.fmaxN, t.foffsetN);
            }
            
            // max we have
            var maxForceN = Util.KgToN(dl.Max(e => e.ForceKg));

            Vector<double> netResult;
            if (constrained)
            {
                // Arguments are lower bound, upper bound and initial guess as (fmax, fit start):
                // fmax runs from 0.9 times the max force to the max force plus 2,000,000, and fit
                // start from 0 to half the max force; the search starts at eight times the max
                // force with fit start 0.
                netResult =
                    FindMinimum.OfFunctionConstrained(
                        v => fmaxDFStart(Deconstruct(v)),
                        ToVector(maxForceN * 0.9, 0.0),
                        ToVector(maxForceN + 2000 * 1000, maxForceN * 0.5),
                        ToVector(maxForceN * 8, 0.0),
                        gradientTolerance: tolerance,
                        parameterTolerance: tolerance,
                        functionProgressTolerance: tolerance,
                        maxIterations: MaxIterations
                    );
            }
            else
            {
                netResult =
                    FindMinimum.OfFunction(
                        v => fmaxDFStart(Deconstruct(v)),
                        ToVector(maxForceN * 8, 0.0),
                        tolerance: tolerance,
                        maxIterations: MaxIterations
                    );
            }

            var res = Deconstruct(netResult);
            // A negative fit start from the search is discarded, and fmax alone is refitted with
            // the offset fixed at 0.
            if (res.fitstart < 0)
            {
                var optFMax = FindMinimum.OfScalarFunction(
                    fmaxN => ErrorWhenFmaxIs(dl, fmaxN, 0),
                        maxForceN*8,
                        tolerance: tolerance,
                    maxIterations: MaxIterations);
                return (optFMax, 0);
            }

            return res;

            static (double fmax, double fitstart) Deconstruct(Vector<double> vector) => (vector[0], vector[1]);
        }


        private static double LegacyFindFmax(List<ForceInclino> dl, double fitStartAtForceKg)
        {
            // if empty, return... determined "zero"

            if (dl.Count == 0)
                return 0;

            // The last reading's force, not the largest, becomes the lower end of the first search
            // range.
            var maxload = Util.KgToN(dl.Last().ForceKg);
            var min_fmax = 50;


            var offset = Util.KgToN(fitStartAtForceKg);
            ErrorWhenFmaxIs(dl, min_fmax, offset);
            double optfmax, step = 0;
            // The first pass samples [maxload, maxload + 2,000,000] in steps of 200,000.
            optfmax = sampleFmax(dl, maxload, maxload + 40000 * min_fmax, 10, offset, out step);

            // Eight refinements each search ±step around the best value in ten steps, shrinking
            // the step fivefold each time: 200,000 becomes 40,000, then 8,000, and about 0.512
            // after the last pass.
            for (int i = 1; i < 9; i++)
            {
                optfmax = sampleFmax(dl, optfmax - step, optfmax + step, 10, offset, out step);
            }
            return optfmax;
        }

        private static double sampleFmax(List<ForceInclino> dl, double fmaxRangeMin, double fmaxRangeMax, int numberOfSteps, double foffset, out double incrementFmax)
        {
            double mmin = Double.PositiveInfinity;
            double fmaxMin = Double.NaN;
            incrementFmax = (fmaxRangeMax - fmaxRangeMin) / (double)numberOfSteps;
            // Because the steps are accumulated in floating point, the upper end may or may not be
            // sampled; ties keep the first, lower value, and if every error is NaN the result
            // stays NaN.
            for (var fmaxtest = fmaxRangeMin; fmaxtest <= fmaxRangeMax; fmaxtest += incrementFmax)
            {
                var m = ErrorWhenFmaxIs(dl, fmaxtest, foffset);

                if (m < mmin)
                {
                    fmaxMin = fmaxtest;
                    mmin = m;
                }
            }
            return fmaxMin;
        }
    }
}
