/*
 * Backs a paged, filterable list of insights, with dialogs to create, edit and delete them. On
 * init it checks the InsightsWrite policy once to set the write flag, then loads the first page.
 * Filter changes and each successful save or delete end by calling LoadAsync, so the grid is
 * refreshed from the service. The form and delete dialogs share the _saving flag. Confidence is
 * edited as a 0–100 percent integer and mapped to and from the entity's 0–1 float.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using MudBlazor;
using Ogham.Api.Components.Shared;
using Ogham.Application.Interfaces;
using Ogham.Application.Queries;
using Ogham.Domain.Entities;
using Ogham.Domain.Enums;
using Microsoft.Extensions.Localization;

namespace Ogham.Api.Components.Pages.Insights;


[Authorize(Policy = "InsightsRead")]
[Route("/ui/insights")]
public partial class InsightsList
{
    [Inject] private IStringLocalizer<SharedResources> L { get; set; } = default!;

    // ── Injected services ─────────────────────────────────────────────────────

    [Inject] private AuthenticationStateProvider AuthState { get; set; } = default!;
    [Inject] private IAuthorizationService AuthzSvc { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IInsightService InsightSvc { get; set; } = default!;

    // ── State ─────────────────────────────────────────────────────────────────

    private bool _loading = true;


    private bool _canWrite;

    private List<Insight> _items = [];


    private int _total;
    private int _page = 1;
    private const int PageSize = 20;
    /// <summary>
    /// Rounds up and never drops below one page: a total of 41 gives ceil(2.05) = 3 pages, and a
    /// total of 0 still gives 1.
    /// </summary>
    private int TotalPages => Math.Max(1, (int)Math.Ceiling(_total / (double)PageSize));

    // ── Filters ───────────────────────────────────────────────────────────────

    private InsightStatus? _filterStatus;
    private InsightCategory? _filterCategory;

    // ── Form state ────────────────────────────────────────────────────────────

    private bool _showForm;
    private bool _saving;
    private Insight? _editTarget;

    private InsightFormModel _form = new();
    private readonly DialogOptions _dialogOpts = new() { MaxWidth = MaxWidth.Small, FullWidth = true };

    // ── Delete state ──────────────────────────────────────────────────────────

    private bool _showDelete;
    private Insight? _deleteTarget;

    // ── Init ──────────────────────────────────────────────────────────────────

    protected override async Task OnInitializedAsync()
    {
        var authState = await AuthState.GetAuthenticationStateAsync();
        var writeResult = await AuthzSvc.AuthorizeAsync(authState.User, "InsightsWrite");
        // Evaluated only here, so the write flag holds for the component's lifetime.
        _canWrite = writeResult.Succeeded;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            // A single status is wrapped in a one-element list, and null means no status filter.
            // The second criterion is always null. Pages are 1-based.
            var filter = new InsightListFilter(
                _filterStatus != null ? [_filterStatus.Value] : null,
                null,
                _filterCategory,
                Page: _page,
                PageSize: PageSize);

            // If the call throws, the previous _items and _total stay on screen.
            var (items, total) = await InsightSvc.ListAsync(filter);
            _items = items;
            _total = total;
        }
        catch (Exception ex)
        {
            Snackbar.Add($"{L["Msg_LoadError"]}: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Cleared in finally so the loading indicator stops even when the load fails.
            _loading = false;
        }
    }

    private async Task ApplyFilterAsync()
    {
        // Returns to the first page so a narrower filter never requests a page past its results.
        _page = 1;
        await LoadAsync();
    }

    private async Task ResetFilter()
    {
        _filterStatus = null;
        _filterCategory = null;
        _page = 1;
        await LoadAsync();
    }

    // ── Form ──────────────────────────────────────────────────────────────────

    private void OpenCreate()
    {
        _editTarget = null;
        _form = new InsightFormModel();
        _showForm = true;
    }

    private void OpenEdit(Insight insight)
    {
        _editTarget = insight;
        // Confidence 0.8 becomes 80, rounded to the nearest integer. Tags are joined with ", ",
        // and a tag link with no Tag adds an empty entry that the split on save drops.
        _form = new InsightFormModel
        {
            Category = insight.Category,
            SituationPattern = insight.SituationPattern,
            Recommendation = insight.Recommendation,
            ConfidencePercent = (int)Math.Round(insight.Confidence * 100),
            Tags = string.Join(", ", insight.InsightTags.Select(t => t.Tag?.Value ?? ""))
        };
        _showForm = true;
    }

    private async Task SaveFormAsync()
    {
        // An invalid form returns silently and leaves the dialog open.
        if (!_form.IsValid)
        {
            return;
        }

        _saving = true;
        try
        {
            // The two split options together turn "a, ,b " into ["a", "b"].
            var tags = _form.Tags
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();
            // Out-of-range input is clamped: 150 becomes 1.0 and -5 becomes 0.0.
            float confidence = Math.Clamp(_form.ConfidencePercent / 100f, 0f, 1f);

            if (_editTarget == null)
            {
                await InsightSvc.CreateAsync(new(_form.Category,
                    _form.SituationPattern, _form.Recommendation, confidence, tags, "ui-admin"));
                Snackbar.Add(L["Msg_InsightValidated"], Severity.Success);
            }
            else
            {
                // A null result means the insight no longer exists. The early return skips closing
                // the dialog and reloading, while finally still clears _saving.
                if (await InsightSvc.UpdateAsync(_editTarget.Id, new(_form.Category, _form.SituationPattern, _form.Recommendation, confidence, tags, "ui-admin")) is null) { Snackbar.Add(L["Insight_NotFound"], Severity.Error); return; }
                Snackbar.Add(L["Insight_Updated"], Severity.Success);
            }
            _showForm = false;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            _saving = false;
        }
    }

    // ── Delete ────────────────────────────────────────────────────────────────

    private void OpenDelete(Insight insight)
    {
        _deleteTarget = insight;
        _showDelete = true;
    }

    private async Task ConfirmDeleteAsync()
    {
        // Guards against confirming when no delete target has been chosen.
        if (_deleteTarget == null)
        {
            return;
        }
        _saving = true;
        try
        {
            // On failure the delete dialog stays open and the list is not reloaded.
            await InsightSvc.DeleteAsync(_deleteTarget.Id);
            Snackbar.Add(L["Insight_Deleted"], Severity.Success);
            _showDelete = false;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            _saving = false;
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static Color StatusColor(InsightStatus s) => s switch
    {
        InsightStatus.Validated => Color.Success,
        InsightStatus.Fading => Color.Warning,
        InsightStatus.Invalidated => Color.Error,
        _ => Color.Default
    };

    /// <summary>
    /// Keeps the first max characters and adds an ellipsis: ("abcdef", 4) gives "abcd…". A string
    /// of exactly max characters is returned unchanged.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length > max ? s[..max] + "…" : s;

    // ── Form model ────────────────────────────────────────────────────────────

    private sealed class InsightFormModel
    {
        public InsightCategory Category { get; set; } = InsightCategory.Operational;
        public string SituationPattern { get; set; } = string.Empty;
        public string Recommendation { get; set; } = string.Empty;
        public int ConfidencePercent { get; set; } = 80;
        public string Tags { get; set; } = string.Empty;

        /// <summary>
        /// Only the two text fields are required. Tags may be empty, and the category keeps its
        /// Operational default.
        /// </summary>
        public bool IsValid =>
            !string.IsNullOrWhiteSpace(SituationPattern) && !string.IsNullOrWhiteSpace(Recommendation);
    }
}
