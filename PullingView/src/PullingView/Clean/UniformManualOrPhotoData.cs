using System.Collections.Generic;
using System.Linq;
using PullingView.Report;

namespace PullingView.Clean;

/// <summary>
/// The uniform wind-load model with one source of its inputs (manual entry or the photo).
/// Inputs holds the pairs that have a value.
/// </summary>
internal class UniformManualOrPhotoData : DeviceModelResults
{
    internal UniformManualOrPhotoData(string text, TextValuePair[] inputs,
        IReadOnlyDictionary<DataSource, (TextValuePair[] Outputs, byte[] PlotImage)> results)
        : base(results)
    {
        Text = text;
        Inputs = TextValuePair.NotEmpty(inputs).ToArray();
    }

    public string Text { get; }
    public TextValuePair[] Inputs { get; }
    public bool HasInputs => Inputs.Length > 0;
}
