using System.ComponentModel;

namespace PullingView.Clean;

/// <summary>
/// The inclinometer whose measurement a result comes from. Description is the name the report
/// shows (the caption of the result tab).
/// </summary>
internal enum DataSource
{
    [Description("Inclino 1")]
    Inclino1,
    [Description("Inclino 2")]
    Inclino2,
}
