/*
 * Collects a report's inputs and model results and exposes them as filtered arrays, each paired
 * with a Has* flag. Input pairs form a top group (with or without Name) and a bottom elasto group,
 * each passed through TextValuePair.NotEmpty. Results are built per DataSource enum value for the
 * uniform manual, uniform photo and EN1991 models, and are kept only when they have outputs or a
 * plot image. The selected-biomech members choose one model from UniformSelected and
 * Uniform.ManualSelected. Each property rebuilds its arrays on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PullingView.Clean;

namespace PullingView.Report;

internal record ReportData(
    TextValuePair Name,
    TextValuePair Species,
    TextValuePair RopeHeight,
    TextValuePair AnchorTreeLevelDifference,
    TextValuePair AnchorTreeDistance,
    TextValuePair DragFactor,
    TextValuePair ElasticLimit,
    TextValuePair Elasto1Height,
    TextValuePair Elasto2Height,
    bool UniformSelected,
    DataSource SelectedDataSource,
    UniformData Uniform,
    EN1991Data EN1991,
    byte[] DrawnBiomechImage
)
{
    /// <summary>
    /// Each flag only tests whether the matching filtered array has any element, so reading it
    /// rebuilds that array.
    /// </summary>
    public bool HasAllInputsIncludingName => AllInputsIncludingName.Any();
    public bool HasAllInputsWithoutName => AllInputsWithoutName.Any();
    public bool HasElastoInputs => ElastoInputs.Any();

    public TextValuePair[] InputsIncludingName => TextValuePair.NotEmpty(AllTopInputs).ToArray();
    public TextValuePair[] InputsWithoutName => TextValuePair.NotEmpty(TopInputsWithoutName).ToArray();
    public TextValuePair[] ElastoInputs => TextValuePair.NotEmpty(AllBottomInputs).ToArray();

    /// <summary>
    /// Top inputs come first, then the elasto inputs, each group in the order of the record
    /// parameters.
    /// </summary>
    public TextValuePair[] AllInputsIncludingName => InputsIncludingName.Concat(ElastoInputs).ToArray();
    public TextValuePair[] AllInputsWithoutName => InputsWithoutName.Concat(ElastoInputs).ToArray();

    private TextValuePair[] AllTopInputs => new[] {
        Name,
        Species,
        RopeHeight,
        AnchorTreeLevelDifference,
        AnchorTreeDistance,
        DragFactor
    };

    private TextValuePair[] TopInputsWithoutName => new[] {
        Species,
        RopeHeight,
        AnchorTreeLevelDifference,
        AnchorTreeDistance,
        DragFactor
    };

    private TextValuePair[] AllBottomInputs => new[] {
        ElasticLimit,
        Elasto1Height,
        Elasto2Height
    };


    public bool HasAllResults => AllResults.Any();
    public SingleModelResult[] AllResults
        => GetAllResults().Where(res => res.HasOutputs).ToArray();

    /// <summary>
    /// Yields three results per DataSource value, in this order: uniform manual, uniform photo,
    /// then EN1991. With N enum values that is 3N items before filtering. Uniform labels join the
    /// Uniform text and the variant text with ", ".
    /// </summary>
    private IEnumerable<SingleModelResult> GetAllResults()
    {
        DataSource[] values = (DataSource[])Enum.GetValues(typeof(DataSource));
        foreach (DataSource ds in values) {
            yield return new SingleModelResult(
                GetDisplayName(ds), string.Join(", ", Uniform.Text, Uniform.Manual.Text),
                Uniform.Manual.GetResult(ds)
            );
            yield return new SingleModelResult(
                GetDisplayName(ds), string.Join(", ", Uniform.Text, Uniform.Photo.Text),
                Uniform.Photo.GetResult(ds)
            );
            yield return new SingleModelResult(GetDisplayName(ds), "EN1991", EN1991.GetResult(ds));
        }
    }

    /// <summary>
    /// Reads the DescriptionAttribute on the enum field with the same name, and returns null when
    /// that field has none.
    /// </summary>
    private static string? GetDisplayName(DataSource ds)
    {
        return typeof(DataSource).GetField(ds.ToString())
            .GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false)
            .Cast<System.ComponentModel.DescriptionAttribute>()
            .FirstOrDefault()
            ?.Description;
    }

    public bool HasCurrentBiomechResults => CurrentBiomechResults.Any();

    public SingleModelResult[] CurrentBiomechResults 
        => GetCurrentBiomechResults().Where(r => r.HasOutputs).ToArray();

    private IEnumerable<SingleModelResult> GetCurrentBiomechResults()
    {
        (string name, DeviceModelResults data) = GetCurrentBiomech();
        DataSource[] values = (DataSource[])Enum.GetValues(typeof(DataSource));
        foreach (DataSource ds in values) {
            yield return new SingleModelResult(GetDisplayName(ds), name, data.GetResult(ds));
        }
    }

    /// <summary>
    /// When UniformSelected is true, ManualSelected picks the manual or the photo variant;
    /// otherwise EN1991 is used. The names match the labels built in GetAllResults.
    /// </summary>
    private (string name, DeviceModelResults data) GetCurrentBiomech()
    {
        if (UniformSelected) {
            (string name, UniformManualOrPhotoData data) =
                Uniform.ManualSelected
                    ? (string.Join(", ", Uniform.Text, Uniform.Manual.Text), Uniform.Manual)
                    : (string.Join(", ", Uniform.Text, Uniform.Photo.Text), Uniform.Photo);
            return (name, data);
        }
        else {
            return (name: "EN1991", data: EN1991);
        }
    }

    /// <summary>
    /// False when the image is null or has zero bytes.
    /// </summary>
    public bool HasDrawnBiomechImage => DrawnBiomechImage is {} img && img.Any();
    public string SelectedBiomechModelName
        => UniformSelected
            ? Uniform.Text + ", " + (Uniform.ManualSelected ? Uniform.Manual.Text : Uniform.Photo.Text)
            : "EN1991";

    /// <summary>
    /// Uniform models are checked for inputs but EN1991 for outputs, matching what
    /// SelectedBiomechParameters returns in each case.
    /// </summary>
    public bool HasSelectedBiomechParameters =>
        UniformSelected
            ? (Uniform.ManualSelected ? Uniform.Manual.HasInputs : Uniform.Photo.HasInputs)
            : EN1991.HasOutputs;
    public TextValuePair[] SelectedBiomechParameters =>
        UniformSelected
            ? (Uniform.ManualSelected ? Uniform.Manual.Inputs : Uniform.Photo.Inputs)
            : EN1991.Outputs;

    public bool HasPlotModels => PlotModels.Any();
    /// <summary>
    /// Unlike AllResults, this filters on HasPlotImage only, so a result with a plot but no outputs
    /// still appears here.
    /// </summary>
    public SingleModelResult[] PlotModels
        => GetAllResults().Where(r => r.HasPlotImage).ToArray();
}
