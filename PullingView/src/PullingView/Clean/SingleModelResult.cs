using PullingView.Report;

namespace PullingView.Clean;

/// <summary>
/// One row of the report's results: a data source, a wind-load model, the outputs and the plot.
/// </summary>
internal class SingleModelResult
{
    internal SingleModelResult(string dataSourceName, string modelName, (TextValuePair[] Outputs, byte[] PlotImage) result)
    {
        DataSourceName = dataSourceName;
        ModelName = modelName;
        Outputs = result.Outputs;
        PlotImage = result.PlotImage;
    }

    public string DataSourceName { get; }
    public string ModelName { get; }
    public TextValuePair[] Outputs { get; }
    public byte[] PlotImage { get; }
    public bool HasOutputs => Outputs.Length > 0;
    public bool HasPlotImage => PlotImage is { Length: > 0 };
}
