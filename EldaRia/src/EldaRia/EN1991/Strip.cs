/*
 * Holds the result for one horizontal band of a tree as an immutable object: where the band starts
 * above the tree bottom, its height, its name, the torque given for the whole band and the slices
 * inside it. Each slice carries its own area, wind force, lever arm and torque. Everything is set
 * once in the constructors and only read afterwards.
 */
using PolygonLib;
using System.Collections.ObjectModel;
using UnitsNet;

namespace EldaRia.EN1991
{
    /// <summary>
    /// One horizontal band of the tree, with the crown and trunk pieces (slices) inside it and its
    /// total torque.
    /// </summary>
    internal class Strip
    {
        internal Strip(Length distanceFromTreeBottom, Length height, Slice[] slices, Torque totalTorque, string name)
        {
            DistanceFromTreeBottom = distanceFromTreeBottom;
            Height = height;
            // ReadOnlyCollection wraps the given array without copying it, so later writes to that
            // array still show through Slices.
            Slices = new ReadOnlyCollection<Slice>(slices);
            TotalTorque = totalTorque;
            Name = name;
        }

        internal Length DistanceFromTreeBottom { get; }
        internal Length Height { get; }
        internal ReadOnlyCollection<Slice> Slices { get; }
        /// <summary>
        /// Stored as passed in; nothing here checks that it equals the sum of the slices'
        /// WindTorque.
        /// </summary>
        internal Torque TotalTorque { get; }
        internal string Name { get; }

        internal class Slice
        {
            internal Slice(string formulaName, string displayName, Vector center_Image, in Area area, in Force windForce, in Length leverArm, Torque windTorque)
            {
                FormulaName = formulaName;
                DisplayName = displayName;
                Center_Image = center_Image;
                Area = area;
                WindForce = windForce;
                LeverArm = leverArm;
                WindTorque = windTorque;
            }

            internal string FormulaName { get; }
            internal string DisplayName { get; }
            internal Vector Center_Image { get; }
            internal Area Area { get; }
            internal Force WindForce { get; }
            internal Length LeverArm { get; }
            internal Torque WindTorque { get; }
        }
    }
}
