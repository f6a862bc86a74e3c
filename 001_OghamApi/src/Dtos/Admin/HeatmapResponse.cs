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
