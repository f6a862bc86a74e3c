namespace Ogham.Api.Dtos.Admin;

/// <summary>
/// Heatmap response.
/// </summary>
public sealed class HeatmapResponse
{
    /// <summary>The dimension shown in the heatmap.</summary>
    public string Dimension { get; set; } = string.Empty;

    /// <summary>Time granularity of the heatmap.</summary>
    public string Granularity { get; set; } = string.Empty;

    /// <summary>Date labels based on granularity.</summary>
    public List<string> Dates { get; set; } = new();

    /// <summary>Data series.</summary>
    public List<HeatmapSeriesDto> Series { get; set; } = new();
}

/// <summary>
/// One heatmap row: a label and its counts in date order.
/// </summary>
public sealed class HeatmapSeriesDto
{
    public string Label { get; set; } = string.Empty;
    public List<int> Values { get; set; } = new();
}
