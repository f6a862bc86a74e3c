namespace Ogham.Application.Results;

/// <summary>
/// Result of observability heatmap query.
/// </summary>
public record HeatmapResult(
    string Dimension,
    string Granularity,
    List<DateTime> Dates,
    List<HeatmapSeries> Series);

/// <summary>
/// A single series in the heatmap.
/// </summary>
public record HeatmapSeries(
    string Label,
    List<int> Values);

/// <summary>
/// Filter parameters for heatmap query.
/// </summary>
public record HeatmapFilter(
    string Dimension,
    DateTime From,
    DateTime To,
    string Granularity);
