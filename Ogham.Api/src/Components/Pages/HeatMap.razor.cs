/*
 * An admin-only page that lets the user choose a grouping dimension, a time granularity and a date
 * range, asks the query log service for a heatmap and draws it with ApexCharts. The render tree is
 * built by hand: a filter card with two selects, two date pickers and a Load button, then a
 * progress bar, an info alert for an empty result, or a summary line plus the chart.
 * OnInitializedAsync seeds a 30-day window, builds the chart options once and loads at once. After
 * that, the button reruns LoadAsync with whatever the fields hold. LoadAsync keeps the raw result
 * and reshapes it into per-row point lists, which the chart reads on the next render.
 */
using ApexCharts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using Ogham.Application.Interfaces;
using Ogham.Application.Results;

namespace Ogham.Api.Components.Pages;

/// <summary>
/// Access requires the "AdminScope" authorization policy, and the page is served at /ui/heatmap.
/// </summary>
[Authorize(Policy = "AdminScope")]
[Route("/ui/heatmap")]
public class HeatMap : ComponentBase
{
    [Inject] private IStringLocalizer<SharedResources> L { get; set; } = null!;
    [Inject] private IQueryLogService QueryLogSvc { get; set; } = null!;

    /// <summary>
    /// These hold the select values and go into HeatmapFilter unchanged. The defaults match one
    /// option in each select, so the selects show a chosen item on first render.
    /// </summary>
    private string _dimension = "client";
    private string _granularity = "day";
    /// <summary>
    /// True only while LoadAsync runs. It disables the Load button and makes the progress bar
    /// replace the result area.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Null means "use the default" in LoadAsync: 30 days back for _from and the current time for
    /// _to.
    /// </summary>
    private DateTime? _from;
    private DateTime? _to;

    /// <summary>
    /// Stays null until the first load succeeds, and while it is null nothing renders below the
    /// filter card. A failed load leaves the previous result in place.
    /// </summary>
    private HeatmapResult? _result;
    /// <summary>
    /// Derived from _result in LoadAsync, with one entry per result series. The chart reads this
    /// list and never reads _result.Series directly.
    /// </summary>
    private List<ApexSeries> _apexSeries = new();
    private ApexChartOptions<HeatmapPoint> _chartOptions = new();

    /// <summary>
    /// One heatmap cell: the x-axis label for a period and the count plotted for it.
    /// </summary>
    record HeatmapPoint
    {
        public string DateLabel { get; init; } = string.Empty;
        public int Value { get; init; }
    }

    /// <summary>
    /// One heatmap row, with one point per period of the result.
    /// </summary>
    record ApexSeries
    {
        public string Label { get; init; } = string.Empty;
        public List<HeatmapPoint> Points { get; init; } = new();
    }

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor's diff can match frames across renders. Each
    /// AddSelectItem call uses four consecutive numbers, so the option starts are spaced five
    /// apart, for example 31, 36 and 41, before the next frame at 46.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Builds the browser tab title from the localized page name followed by " – Ogham".
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["Nav_HeatMap"].Value);
            title.AddMarkupContent(3, " – Ogham");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(5);
        builder.AddComponentParameter(6, "Typo", Typo.h4);
        builder.AddComponentParameter(7, "Class", "mb-4");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(heading =>
        {
            heading.AddContent(9, L["Nav_HeatMap"].Value);
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudCard>(11);
        builder.AddComponentParameter(12, "Elevation", 2);
        builder.AddComponentParameter(13, "Class", "mb-4");
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudCardContent>(15);
            card.AddAttribute(16, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudGrid>(17);
                content.AddComponentParameter(18, "Spacing", 2);
                content.AddComponentParameter(19, "AlignItems", "AlignItems.End");
                content.AddAttribute(20, "ChildContent", (RenderFragment)(grid =>
                {
                    grid.OpenComponent<MudItem>(21);
                    grid.AddComponentParameter(22, "xs", 12);
                    grid.AddComponentParameter(23, "sm", 3);
                    grid.AddAttribute(24, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudSelect<string>>(25);
                        item.AddComponentParameter(26, "Label", L["HeatMap_Dimension"].Value);
                        item.AddComponentParameter(27, "Variant", Variant.Outlined);
                        item.AddComponentParameter(28, "Value", _dimension);
                        // Changing the selection only updates the field. Nothing reloads until
                        // Load is clicked.
                        item.AddComponentParameter(29, "ValueChanged",
                            EventCallback.Factory.Create<string>(this, (string value) => _dimension = value));
                        item.AddAttribute(30, "ChildContent", (RenderFragment)(options =>
                        {
                            // The option values here are the strings sent in the filter and later
                            // matched by DimensionLabel.
                            AddSelectItem(options, 31, "client", L["HeatMap_Dim_Client"].Value);
                            AddSelectItem(options, 36, "tag", L["HeatMap_Dim_Tag"].Value);
                            AddSelectItem(options, 41, "insight", L["HeatMap_Dim_Insight"].Value);
                        }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(46);
                    grid.AddComponentParameter(47, "xs", 12);
                    grid.AddComponentParameter(48, "sm", 2);
                    grid.AddAttribute(49, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudSelect<string>>(50);
                        item.AddComponentParameter(51, "Label", L["HeatMap_Granularity"].Value);
                        item.AddComponentParameter(52, "Variant", Variant.Outlined);
                        item.AddComponentParameter(53, "Value", _granularity);
                        item.AddComponentParameter(54, "ValueChanged",
                            EventCallback.Factory.Create<string>(this, (string value) => _granularity = value));
                        item.AddAttribute(55, "ChildContent", (RenderFragment)(options =>
                        {
                            // These values are matched by GranularityLabel, which uses different
                            // resource keys for the summary text than these option captions.
                            AddSelectItem(options, 56, "day", L["HeatMap_Gran_Day"].Value);
                            AddSelectItem(options, 61, "week", L["HeatMap_Gran_Week"].Value);
                            AddSelectItem(options, 66, "month", L["HeatMap_Gran_Month"].Value);
                        }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(71);
                    grid.AddComponentParameter(72, "xs", 12);
                    grid.AddComponentParameter(73, "sm", 3);
                    grid.AddAttribute(74, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudDatePicker>(75);
                        item.AddComponentParameter(76, "Label", L["Lbl_From"].Value);
                        item.AddComponentParameter(77, "Variant", Variant.Outlined);
                        item.AddComponentParameter(78, "Clearable", true);
                        item.AddComponentParameter(79, "Date", _from);
                        // Binds the picker's nullable date, and clearing it sets _from to null,
                        // which LoadAsync replaces with 30 days before the current time.
                        item.AddComponentParameter(80, "DateChanged",
                            EventCallback.Factory.Create<DateTime?>(this, (DateTime? value) => _from = value));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(82);
                    grid.AddComponentParameter(83, "xs", 12);
                    grid.AddComponentParameter(84, "sm", 3);
                    grid.AddAttribute(85, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudDatePicker>(86);
                        item.AddComponentParameter(87, "Label", L["Lbl_To"].Value);
                        item.AddComponentParameter(88, "Variant", Variant.Outlined);
                        item.AddComponentParameter(89, "Clearable", true);
                        item.AddComponentParameter(90, "Date", _to);
                        // A cleared "to" date becomes null, and LoadAsync then uses the current
                        // time as the end of the range.
                        item.AddComponentParameter(91, "DateChanged",
                            EventCallback.Factory.Create<DateTime?>(this, (DateTime? value) => _to = value));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(93);
                    grid.AddComponentParameter(94, "xs", 12);
                    grid.AddComponentParameter(95, "sm", 1);
                    grid.AddAttribute(96, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudButton>(97);
                        item.AddComponentParameter(98, "Variant", Variant.Filled);
                        item.AddComponentParameter(99, "Color", Color.Primary);
                        item.AddComponentParameter(100, "FullWidth", true);
                        // EventCallback.Factory binds LoadAsync to this component, so the
                        // component re-renders when the returned task completes.
                        item.AddComponentParameter(101, "OnClick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
                        // Reflects _loading at render time. Because LoadAsync calls
                        // StateHasChanged before awaiting, the button greys out while a request is
                        // in flight.
                        item.AddComponentParameter(102, "Disabled", _loading);
                        item.AddAttribute(103, "ChildContent", (RenderFragment)(button =>
                        {
                            button.AddContent(104, L["Btn_Load"].Value);
                        }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();
                }));
                content.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();

        // Three mutually exclusive states: loading, a result present, or neither (no result yet),
        // which renders nothing here.
        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(105);
            builder.AddComponentParameter(106, "Indeterminate", true);
            builder.AddComponentParameter(107, "Color", Color.Primary);
            builder.AddComponentParameter(108, "Class", "mb-4");
            builder.CloseComponent();
        }
        else if (_result is not null)
        {
            // An empty result shows an info alert in place of an empty chart. The summary line is
            // skipped too.
            if (_result.Series.Count == 0)
            {
                builder.OpenComponent<MudAlert>(109);
                builder.AddComponentParameter(110, "Severity", Severity.Info);
                builder.AddAttribute(111, "ChildContent", (RenderFragment)(alert =>
                {
                    alert.AddContent(112, L["HeatMap_NoData"].Value);
                }));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<MudCard>(113);
                builder.AddComponentParameter(114, "Elevation", 2);
                builder.AddAttribute(115, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<MudCardContent>(116);
                    card.AddAttribute(117, "ChildContent", (RenderFragment)(content =>
                    {
                        content.OpenComponent<MudText>(118);
                        content.AddComponentParameter(119, "Typo", Typo.subtitle1);
                        content.AddComponentParameter(120, "Class", "mb-3");
                        content.AddAttribute(121, "ChildContent", (RenderFragment)(summary =>
                        {
                            // For a result with 31 dates and 4 series, the text reads as dimension
                            // label, then granularity label, then "(31 …, 4 …)" with the localized
                            // words for periods and rows.
                            summary.AddContent(122, DimensionLabel(_result.Dimension));
                            summary.AddMarkupContent(123, " — ");
                            summary.AddContent(124, GranularityLabel(_result.Granularity));
                            summary.AddMarkupContent(125, " (");
                            summary.AddContent(126, _result.Dates.Count);
                            summary.AddContent(127, " ");
                            summary.AddContent(128, L["HeatMap_Periods"].Value);
                            summary.AddContent(129, ", ");
                            summary.AddContent(130, _result.Series.Count);
                            summary.AddContent(131, " ");
                            summary.AddContent(132, L["HeatMap_SeriesRows"].Value);
                            summary.AddMarkupContent(133, ")");
                        }));
                        content.CloseComponent();

                        // Uses the options built by ConfigureChart. The empty title leaves the
                        // summary text above as the only heading.
                        content.OpenComponent<ApexChart<HeatmapPoint>>(135);
                        content.AddComponentParameter(136, "Title", "");
                        content.AddComponentParameter(137, "Options", _chartOptions);
                        content.AddComponentParameter(138, "Height", 500);
                        content.AddAttribute(139, "ChildContent", (RenderFragment)(chart =>
                        {
                            // Emits one heatmap series per ApexSeries, in the order the service
                            // returned them.
                            foreach (var series in _apexSeries)
                            {
                                chart.OpenComponent<ApexPointSeries<HeatmapPoint>>(140);
                                chart.AddComponentParameter(141, "Items", series.Points);
                                chart.AddComponentParameter(142, "Name", series.Label);
                                chart.AddComponentParameter(143, "SeriesType", SeriesType.Heatmap);
                                // The x-axis uses the formatted date label. The count is widened
                                // from int to decimal? because ApexCharts expects that type for
                                // YValue.
                                chart.AddComponentParameter(144, "XValue", new Func<HeatmapPoint, object>(p => p.DateLabel));
                                chart.AddComponentParameter(145, "YValue", new Func<HeatmapPoint, decimal?>(p => p.Value));
                                chart.CloseComponent();
                            }
                        }));
                        content.CloseComponent();
                    }));
                    card.CloseComponent();
                }));
                builder.CloseComponent();
            }
        }
    }

    /// <summary>
    /// Emits one option frame using sequence, sequence+1, sequence+2 and sequence+3. Callers must
    /// leave at least four numbers between consecutive calls.
    /// </summary>
    private static void AddSelectItem(RenderTreeBuilder builder, int sequence, string value, string text)
    {
        builder.OpenComponent<MudSelectItem<string>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Value", value);
        builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(option =>
        {
            option.AddContent(sequence + 3, text);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Sets the default window in UTC and builds the chart options before the first load. Without
    /// ConfigureChart, the first chart would render with empty default options.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _from = DateTime.UtcNow.AddDays(-30);
        _to = DateTime.UtcNow;
        ConfigureChart();
        await LoadAsync();
    }

    /// <summary>
    /// Colour ranges are inclusive: a cell with 0 is "none", 1–3 "low", 4–10 "medium" and 11–9999
    /// "high". For example, a count of 7 gets the medium colour. The tooltip formatter is a
    /// JavaScript function built as a string, so a cell of 12 shows "12" followed by the localized
    /// word for queries. X-axis labels are tilted −45 degrees and capped at 80 pixels high to fit
    /// long date lists.
    /// </summary>
    private void ConfigureChart()
    {
        _chartOptions = new ApexChartOptions<HeatmapPoint>
        {
            PlotOptions = new PlotOptions
            {
                Heatmap = new PlotOptionsHeatmap
                {
                    ColorScale = new PlotOptionsHeatmapColorScale
                    {
                        Ranges = new List<PlotOptionsHeatmapColorScaleRange>
                        {
                            new() { From = 0, To = 0, Color = "#f5f5f5", Name = L["HeatMap_Color_None"].Value },
                            new() { From = 1, To = 3, Color = "#90caf9", Name = L["HeatMap_Color_Low"].Value },
                            new() { From = 4, To = 10, Color = "#42a5f5", Name = L["HeatMap_Color_Medium"].Value },
                            new() { From = 11, To = 9999, Color = "#1565c0", Name = L["HeatMap_Color_High"].Value },
                        },
                    },
                },
            },
            Tooltip = new Tooltip
            {
                Y = new TooltipY
                {
                    Formatter = "function(val) { return val + ' " + L["HeatMap_Queries"].Value + "'; }",
                },
            },
            Xaxis = new XAxis
            {
                Labels = new XAxisLabels
                {
                    Rotate = -45,
                    MaxHeight = 80,
                },
            },
        };
    }

    /// <summary>
    /// Shows the loading state first, then builds the filter from the current fields and awaits the
    /// service. It then converts the result into chart rows, and the finally block restores the
    /// normal view whether the call succeeds or throws.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        StateHasChanged();

        try
        {
            // ToUniversalTime treats a DateTime of Unspecified kind, as a date picker may produce,
            // as local time and converts it. Values that are already UTC, such as the seeded
            // defaults, are unchanged.
            var fromUtc = (_from ?? DateTime.UtcNow.AddDays(-30)).ToUniversalTime();
            var toUtc = (_to ?? DateTime.UtcNow).ToUniversalTime();
            var filter = new HeatmapFilter(_dimension, fromUtc, toUtc, _granularity);
            // If this throws, the exception propagates after the finally block, and _result and
            // _apexSeries keep their previous contents.
            _result = await QueryLogSvc.GetHeatmapAsync(filter);
            // Each series value is paired with the date at the same index and formatted as
            // month-day, e.g. "03-07". If a series has more values than there are dates, the extra
            // points fall back to their index. With 2 dates and 3 values, the third label is "2".
            _apexSeries = _result.Series
                .Select(s => new ApexSeries
                {
                    Label = s.Label,
                    Points = s.Values.Select((val, idx) => new HeatmapPoint
                    {
                        DateLabel = idx < _result.Dates.Count
                            ? _result.Dates[idx].ToString("MM-dd")
                            : idx.ToString(),
                        Value = val,
                    }).ToList(),
                })
                .ToList();
        }
        finally
        {
            // Runs even when the service call fails, so the button re-enables and the progress bar
            // goes away.
            _loading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Maps the dimension echoed back in the result to the same localized text the select shows. An
    /// unrecognised value is displayed as-is.
    /// </summary>
    private string DimensionLabel(string d) => d switch
    {
        "tag" => L["HeatMap_Dim_Tag"].Value,
        "insight" => L["HeatMap_Dim_Insight"].Value,
        "client" => L["HeatMap_Dim_Client"].Value,
        _ => d,
    };

    /// <summary>
    /// Uses the "Gran_Label" resource keys for the summary line, not the select's option captions.
    /// An unrecognised value is displayed as-is.
    /// </summary>
    private string GranularityLabel(string g) => g switch
    {
        "day" => L["HeatMap_Gran_Label_Day"].Value,
        "week" => L["HeatMap_Gran_Label_Week"].Value,
        "month" => L["HeatMap_Gran_Label_Month"].Value,
        _ => g,
    };
}
