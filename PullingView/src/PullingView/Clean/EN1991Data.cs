using System.Collections.Generic;
using System.Linq;
using PullingView.Report;

namespace PullingView.Clean;

/// <summary>
/// The EN 1991 wind-load model: its outputs from the drawn crown (crown area, torque), which
/// have a value only when a drawing was calculated.
/// </summary>
internal class EN1991Data : DeviceModelResults
{
    internal EN1991Data(TextValuePair[] outputs,
        IReadOnlyDictionary<DataSource, (TextValuePair[] Outputs, byte[] PlotImage)> results)
        : base(results)
    {
        Outputs = TextValuePair.NotEmpty(outputs).ToArray();
    }

    public TextValuePair[] Outputs { get; }
    public bool HasOutputs => Outputs.Length > 0;
}
