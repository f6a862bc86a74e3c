// Stand-in for the Blazor-ApexCharts package, written for this project because the package
// registry here does not serve it. Instead of drawing a chart with JavaScript it renders its
// series as an HTML table: one row per series, one column per distinct X value in first-seen
// order, and each cell shows the Y value on the colour of the first configured colour-scale
// range whose From..To contains it (no colour when none does).

using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ApexCharts;

public class ApexChart<TItem> : ComponentBase
{
    private readonly List<ApexPointSeries<TItem>> _series = new();

    [Parameter] public string? Title { get; set; }
    [Parameter] public ApexChartOptions<TItem> Options { get; set; } = new();
    [Parameter] public object? Height { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    internal IReadOnlyList<ApexPointSeries<TItem>> Series => _series;

    internal void AddSeries(ApexPointSeries<TItem> series) => _series.Add(series);

    internal void RemoveSeries(ApexPointSeries<TItem> series) => _series.Remove(series);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The series register while the cascading value renders its child content. The table is
        // a separate child component placed after it, so the renderer draws it only once the
        // series of this render have their parameters.
        builder.OpenComponent<CascadingValue<ApexChart<TItem>>>(0);
        builder.AddComponentParameter(1, "Value", this);
        builder.AddComponentParameter(2, "IsFixed", true);
        builder.AddComponentParameter(3, "ChildContent", ChildContent);
        builder.CloseComponent();

        builder.OpenComponent<ApexGrid<TItem>>(4);
        builder.AddComponentParameter(5, "Chart", this);
        builder.CloseComponent();
    }
}

internal sealed class ApexGrid<TItem> : ComponentBase
{
    [Parameter] public ApexChart<TItem> Chart { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var columns = new List<string>();
        var rows = new List<(string? Name, Dictionary<string, decimal?> Cells)>();
        foreach (var series in Chart.Series)
        {
            var cells = new Dictionary<string, decimal?>();
            foreach (var item in series.Items ?? [])
            {
                var x = Convert.ToString(series.XValue?.Invoke(item), CultureInfo.InvariantCulture) ?? "";
                if (cells.ContainsKey(x)) continue;
                if (!columns.Contains(x)) columns.Add(x);
                cells[x] = series.YValue?.Invoke(item);
            }
            rows.Add((series.Name, cells));
        }
        var ranges = Chart.Options?.PlotOptions?.Heatmap?.ColorScale?.Ranges ?? [];

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "apexcharts-standin");
        builder.AddAttribute(2, "style", HeightStyle(Chart.Height));
        builder.OpenElement(3, "table");
        if (!string.IsNullOrEmpty(Chart.Title))
        {
            builder.OpenElement(4, "caption");
            builder.AddContent(5, Chart.Title);
            builder.CloseElement();
        }
        builder.OpenElement(6, "thead");
        builder.OpenElement(7, "tr");
        builder.OpenElement(8, "th");
        builder.CloseElement();
        foreach (var x in columns)
        {
            builder.OpenElement(9, "th");
            builder.AddContent(10, x);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "tbody");
        foreach (var (name, cells) in rows)
        {
            builder.OpenElement(12, "tr");
            builder.OpenElement(13, "th");
            builder.AddContent(14, name);
            builder.CloseElement();
            foreach (var x in columns)
            {
                var y = cells.GetValueOrDefault(x);
                var range = y is null
                    ? null
                    : ranges.FirstOrDefault(r => r.From <= (double)y.Value && (double)y.Value <= r.To);
                builder.OpenElement(15, "td");
                if (!string.IsNullOrEmpty(range?.Color))
                {
                    builder.AddAttribute(16, "style", $"background-color:{range.Color}");
                }
                builder.AddAttribute(17, "title", range?.Name);
                builder.AddContent(18, y?.ToString(CultureInfo.CurrentCulture));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    // A number is taken as pixels and a string as a CSS length, as the chart's height would be.
    private static string? HeightStyle(object? height) => height switch
    {
        null => null,
        string s => $"max-height:{s};overflow:auto",
        IFormattable n => $"max-height:{n.ToString(null, CultureInfo.InvariantCulture)}px;overflow:auto",
        _ => $"max-height:{height};overflow:auto",
    };
}
