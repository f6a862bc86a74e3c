// Stand-in for the Blazor-ApexCharts package, written for this project because the package
// registry here does not serve it. A series renders nothing itself. It registers with the
// enclosing ApexChart (found through a cascading value), which draws it as a table row.

using Microsoft.AspNetCore.Components;

namespace ApexCharts;

public class ApexPointSeries<TItem> : ComponentBase, IDisposable
{
    [CascadingParameter] private ApexChart<TItem>? Chart { get; set; }

    [Parameter] public string? Name { get; set; }
    [Parameter] public IEnumerable<TItem> Items { get; set; } = [];
    [Parameter] public SeriesType SeriesType { get; set; }
    [Parameter] public Func<TItem, object>? XValue { get; set; }
    [Parameter] public Func<TItem, decimal?>? YValue { get; set; }

    protected override void OnInitialized()
    {
        if (Chart is null)
        {
            throw new InvalidOperationException(
                $"{nameof(ApexPointSeries<TItem>)} must be placed inside an ApexChart<{typeof(TItem).Name}>.");
        }
        Chart.AddSeries(this);
    }

    protected override bool ShouldRender() => false;

    void IDisposable.Dispose() => Chart?.RemoveSeries(this);
}
