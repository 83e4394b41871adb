/*
 * Holds the outcome of a calculation: each strip paired with its formula builder, plus totals for
 * crown area, trunk area and torque.
 */
using System;
using System.Collections.ObjectModel;

using UnitsNet;
using UnitsNet.Units;

using System.Drawing.Drawing2D;

namespace EldaRia.EN1991 {
    public class EN1991Result {
        internal EN1991Result((Strip, HtmlFormulaBuilder)[] strips, Area totalCrownArea, Area totalTrunkArea, Torque totalTorque) {
            if(strips == null) {
                throw new ArgumentNullException(nameof(strips));
            }
            // The caller's array is wrapped rather than copied, so later writes to that array show
            // through Strips.
            Strips = new ReadOnlyCollection<(Strip, HtmlFormulaBuilder)>(strips);
            TotalCrownArea = totalCrownArea;
            TotalTrunkArea = totalTrunkArea;
            TotalTorque = totalTorque;
        }

        internal ReadOnlyCollection<(Strip Strip, HtmlFormulaBuilder CalcBuilder)> Strips { get; }

        public Area TotalCrownArea { get; }
        public Area TotalTrunkArea { get; }
        public Torque TotalTorque { get; }
    }
}
