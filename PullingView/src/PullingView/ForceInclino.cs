/*
 * Holds kilogram force and inclination in degrees, exposing both as UnitsNet quantities.
 */
namespace PullingView;

public readonly record struct ForceInclino(float ForceKg, float InclinoDeg) {
    public UnitsNet.Force Force => UnitsNet.Force.FromKilogramsForce(ForceKg);
    public UnitsNet.Angle Inclino => UnitsNet.Angle.FromDegrees(InclinoDeg);
}
