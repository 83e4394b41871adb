/*
 * Holds kilogram force and a micrometre Elasto reading, exposing a UnitsNet force and a per-mille
 * value.
 */
namespace PullingView;

public readonly record struct ForceElasto(float ForceKg, float ElastoMicrometers) {
    public UnitsNet.Force Force => UnitsNet.Force.FromKilogramsForce(ForceKg);
    public double ElastoPerMille => Util.FromMicrometersToPerMille(ElastoMicrometers);
}
