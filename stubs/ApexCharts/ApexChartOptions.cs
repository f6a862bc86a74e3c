// Stand-in for the Blazor-ApexCharts package, written for this project because the package
// registry here does not serve it. Only the options that the HeatMap page sets are declared.
// The HTML table that ApexChart renders uses only the colour-scale ranges; the tooltip and
// x-axis settings are kept so the page compiles, but nothing reads them.

namespace ApexCharts;

public class ApexChartOptions<TItem>
{
    public PlotOptions? PlotOptions { get; set; }
    public Tooltip? Tooltip { get; set; }
    public XAxis? Xaxis { get; set; }
}

public class PlotOptions
{
    public PlotOptionsHeatmap? Heatmap { get; set; }
}

public class PlotOptionsHeatmap
{
    public PlotOptionsHeatmapColorScale? ColorScale { get; set; }
}

public class PlotOptionsHeatmapColorScale
{
    public List<PlotOptionsHeatmapColorScaleRange>? Ranges { get; set; }
}

/// <summary>An inclusive value range From..To and the cell colour used for it.</summary>
public class PlotOptionsHeatmapColorScaleRange
{
    public double From { get; set; }
    public double To { get; set; }
    public string? Color { get; set; }
    public string? Name { get; set; }
}

public class Tooltip
{
    public TooltipY? Y { get; set; }
}

public class TooltipY
{
    /// <summary>A JavaScript function in the real package; ignored here.</summary>
    public string? Formatter { get; set; }
}

public class XAxis
{
    public XAxisLabels? Labels { get; set; }
}

public class XAxisLabels
{
    public double? Rotate { get; set; }
    public double? MaxHeight { get; set; }
}

public enum SeriesType
{
    Heatmap,
}
