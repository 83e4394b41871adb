
/*
 * Checks and stores the user's inputs for a wind-load calculation, including wind speed, terrain,
 * drag, density, tilt and trunk diameter along with their mode flags. All checks run in the
 * constructor and throw before any property is set, so every instance holds only values in the
 * checked ranges. After that the values are read-only.
 */
using UnitsNet;
using UnitsNet.Units;

using System;
using static System.FormattableString;

namespace EldaRia.EN1991 {
    class EN1991UserParameters {
        internal EN1991UserParameters(Speed baseWindVelocity, TerrainCategory terrainCategory, double dragFactor, Density treeDensity, bool isDrawnTreeTiltAngle, Angle treeTiltAngle, bool isManualDBH, Length DBH) {
            if(baseWindVelocity <= Speed.Zero) {
                throw new ArgumentException(Invariant($"Invalid base wind velocity: {baseWindVelocity.MetersPerSecond} m/s!"));
            }

            // The drag factor is a plain double, so NaN needs its own test, because NaN <= 0 is
            // false and would otherwise pass.
            if(double.IsNaN(dragFactor) || double.IsInfinity(dragFactor) || dragFactor <= 0) {
                throw new ArgumentException(Invariant($"Invalid drag factor: {dragFactor}!"));
            }

            if(treeDensity <= Density.Zero) {
                throw new ArgumentException(Invariant($"Invalid tree density: {treeDensity.KilogramsPerCubicMeter} kg/m3!"));
            }

            // Accepts 0° through 90° inclusive, so 90 passes and 90.1 throws, whether or not
            // IsDrawnTreeTiltAngle is set.
            if(treeTiltAngle < Angle.Zero || treeTiltAngle > Angle.FromDegrees(90)) {
                throw new ArgumentException(Invariant($"Invalid tree tilt angle: {treeTiltAngle.Degrees} °!"));
            }

            // DBH must be positive even when IsManualDBH is false.
            if(DBH <= Length.Zero) {
                throw new ArgumentException($"Invalid DBH: {DBH.Meters} m!");
            }

            BaseWindVelocity = baseWindVelocity;
            // The null check on terrain runs after the numeric checks, so a bad numeric value is
            // reported first.
            TerrainCategory = terrainCategory ?? throw new ArgumentNullException(nameof(terrainCategory));
            DragFactor = dragFactor;
            TreeDensity = treeDensity;
            IsDrawnTreeTiltAngle = isDrawnTreeTiltAngle;
            TreeTiltAngle = treeTiltAngle;
            IsManualDBH = isManualDBH;
            this.DBH = DBH;
        }

        public Speed BaseWindVelocity { get; }


        public TerrainCategory TerrainCategory { get; }

        public double DragFactor { get; }

        public Density TreeDensity { get; }


        public bool IsDrawnTreeTiltAngle { get; }

        public Angle TreeTiltAngle { get; }


        public bool IsManualDBH { get; }

        public Length DBH { get; }
    }
}
