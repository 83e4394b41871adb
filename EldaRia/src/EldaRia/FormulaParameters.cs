using System.Collections.Generic;

namespace EldaRia
{
    /// <summary>
    /// Text options of one calculation run, plus the names of the explanations already written, so
    /// that a text shared by several slices appears once.
    /// </summary>
    internal class FormulaParameters
    {
        private readonly HashSet<string> explanationsShown;

        internal FormulaParameters(ExplanationKind explanationFormat, bool showTitle)
            : this(explanationFormat, showTitle, new HashSet<string>())
        {
        }

        private FormulaParameters(ExplanationKind explanationFormat, bool showTitle, HashSet<string> explanationsShown)
        {
            ExplanationFormat = explanationFormat;
            ShowTitle = showTitle;
            this.explanationsShown = explanationsShown;
        }

        internal ExplanationKind ExplanationFormat { get; }
        internal bool ShowTitle { get; }

        internal bool HasExplanation(string name) => explanationsShown.Contains(name);

        internal void SetHasExplanation(string name) => explanationsShown.Add(name);

        /// <summary>
        /// A new instance with the given options that starts with a copy of the explanations shown
        /// so far; later marks on either instance don't reach the other.
        /// </summary>
        internal FormulaParameters CopyExplanationsAvailable(bool showTitle, ExplanationKind explanationFormat)
        {
            return new FormulaParameters(explanationFormat, showTitle, new HashSet<string>(explanationsShown));
        }
    }
}
