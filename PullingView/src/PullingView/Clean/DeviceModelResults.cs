using System;
using System.Collections.Generic;
using PullingView.Report;

namespace PullingView.Clean;

/// <summary>
/// The results of one wind-load model for each data source: the output pairs (Alpha, F_max, ...)
/// and the plot image, if one was taken. A source without a fit has no entry.
/// </summary>
internal class DeviceModelResults
{
    private readonly IReadOnlyDictionary<DataSource, (TextValuePair[] Outputs, byte[] PlotImage)> results;

    internal DeviceModelResults(IReadOnlyDictionary<DataSource, (TextValuePair[] Outputs, byte[] PlotImage)> results)
    {
        this.results = results;
    }

    internal (TextValuePair[] Outputs, byte[] PlotImage) GetResult(DataSource ds)
        => results.TryGetValue(ds, out var result) ? result : (Array.Empty<TextValuePair>(), null);
}
