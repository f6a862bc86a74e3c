/*
 * Runs a Blazor page that lists episodes in pages of 20, with optional quality, escalation and
 * distillation filters, and create, edit, delete and re-distill dialogs. On initialization it
 * resolves the user's write and admin policies once, then loads the first page. Each dialog opens
 * by setting its show flag and target state. Its confirm method then calls the episode or
 * distillation service, reports through a snackbar, closes the dialog and reloads via LoadAsync,
 * which also clears the selection. Create and edit share the single _form model, which is replaced
 * each time either dialog opens.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Localization;
using MudBlazor;
using Ogham.Application.Commands;
using Ogham.Application.Interfaces;
using Ogham.Application.Queries;
using Ogham.Domain.Entities;
using Ogham.Domain.Enums;
using Ogham.Domain.ValueObjects;

namespace Ogham.Api.Components.Pages.Episodes;

[Authorize(Policy = "EpisodesRead")]
[Route("/ui/episodes")]
public partial class EpisodesList : ComponentBase
{
    #region private classes
    /// <summary>
    /// Holds dialog input, with tags as one comma-separated string. IsValid checks only the four
    /// text fields for non-whitespace content; EscalationType and Tags are never checked.
    /// </summary>
    private sealed class EpisodeFormModel
    {
        public string ClientSystemName { get; set; } = string.Empty;
        public string Situation { get; set; } = string.Empty;
        public string DecisionChosenOption { get; set; } = string.Empty;
        public string DecisionReasoning { get; set; } = string.Empty;
        public EscalationType EscalationType { get; set; }
        public string Tags { get; set; } = string.Empty;
        public bool IsValid => !string.IsNullOrWhiteSpace(ClientSystemName)
                            && !string.IsNullOrWhiteSpace(Situation)
                            && !string.IsNullOrWhiteSpace(DecisionChosenOption)
                            && !string.IsNullOrWhiteSpace(DecisionReasoning);
    }
    #endregion private classes
    
    #region properties
    [Inject] private IStringLocalizer<SharedResources> L { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = default!;
    [Inject] private IAuthorizationService AuthzSvc { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDistillationService DistillSvc { get; set; } = default!;
    [Inject] private IEpisodeService EpisodeSvc { get; set; } = default!;

    // State
    private bool _loading = true;
    /// <summary>
    /// A single flag shared by every confirm method. It is set before the service call and reset in
    /// finally, so it clears on both success and failure.
    /// </summary>
    private bool _saving;
    private bool _canWrite;
    private bool _isAdmin;

    // Data
    private List<Episode> _items = [];
    private int _total;
    private int _page = 1;
    private const int PageSize = 20;
    /// <summary>
    /// Worked numbers: a _total of 41 gives 41/20 = 2.05, rounded up to 3 pages. A _total of 0
    /// gives 0, which Math.Max raises to 1, so there is always at least one page.
    /// </summary>
    private int TotalPages => Math.Max(1, (int)Math.Ceiling(_total / (double)PageSize));

    // Multiple selection
    private HashSet<Episode> _selectedEpisodes = [];

    // Filters
    private EpisodeQuality? _filterQuality = null;
    private EscalationType? _filterEscalation = null;
    private DistillationStatus? _filterDistillation = null;

    // Create/edit dialog
    private bool _showCreate;
    private bool _showEdit;
    private bool _showRedistill;
    private bool _redistillAll;
    private Episode? _editTarget;
    private EpisodeFormModel _form = new();

    // Delete dialog
    private bool _showDelete;
    private Episode? _deleteTarget;
    private int _deleteLinkedCount;

    private readonly DialogOptions _dialogOpts = new()
    {
        MaxWidth = MaxWidth.Medium,
        FullWidth = true,
    };
    #endregion properties
    
    #region lifecycle methods
    protected override async Task OnInitializedAsync()
    {
        var authState = await AuthState.GetAuthenticationStateAsync();
        // Both policy results are computed once here and kept for the component's lifetime; a
        // later change in authentication state does not re-evaluate them.
        _canWrite = (await AuthzSvc.AuthorizeAsync(authState.User, "EpisodesWrite")).Succeeded;
        _isAdmin = (await AuthzSvc.AuthorizeAsync(authState.User, "AdminScope")).Succeeded;
        await LoadAsync();
    }
    #endregion lifecycle methods

    #region private methods
    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            // Built fresh on each load from the current filter fields and _page, with the fixed
            // PageSize of 20.
            var filter = new EpisodeListFilter(
                Quality: _filterQuality,
                EscalationType: _filterEscalation,
                DistillationStatus: _filterDistillation,
                Page: _page, PageSize: PageSize);
            var (items, total) = await EpisodeSvc.ListAsync(filter);
            _items = items;
            _total = total;
            // Clearing the selection keeps it from holding episodes from the previous page list
            // after the items are replaced.
            _selectedEpisodes.Clear();
        }
        catch (Exception ex) { Snackbar.Add($"{L["Msg_LoadError"]}: {ex.Message}", Severity.Error); }
        finally { _loading = false; }
    }

    private async Task ResetFilter()
    {
        // The page goes back to 1 as well, so the unfiltered load starts at the first page.
        _filterQuality = null; _filterEscalation = null; _filterDistillation = null;
        _page = 1; await LoadAsync();
    }

    // ---------------- Re-distill ----------------
    private void OpenRedistillSelected()
    {
        _redistillAll = false;
        _showRedistill = true;
    }

    private void OpenRedistillAll()
    {
        _redistillAll = true;
        _showRedistill = true;
    }

    private async Task ConfirmRedistillAsync()
    {
        _saving = true;
        try
        {
            // When re-distilling all, null is passed instead of an id list. Otherwise the ids of
            // the currently selected episodes are passed, which may be an empty sequence.
            var ids = _redistillAll ? null : _selectedEpisodes.Select(e => e.Id).AsEnumerable();
            var count = await DistillSvc.QueueRedistillAsync(ids);

            // The count returned by the service fills the placeholder in the localized message. On
            // an exception the dialog stays open and the selection is kept, because the lines that
            // close and clear are skipped.
            Snackbar.Add(string.Format(L["Ep_Redistill_Queued"].Value, count), Severity.Success);
            _showRedistill = false;
            _selectedEpisodes.Clear();
            await LoadAsync();
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _saving = false; }
    }

    // ---------------- Create ----------------
    private void OpenCreate() { _form = new(); _showCreate = true; }

    private async Task SaveCreateAsync()
    {
        if (!_form.IsValid) return;
        _saving = true;
        try
        {
            // Splits on commas and drops blanks after trimming. For example, "a, b,,c " becomes
            // ["a", "b", "c"].
            var tags = _form.Tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            // A positional command: only the client system name, situation, chosen option,
            // reasoning, escalation type and tags are filled, and every other argument is null.
            var cmd = new SubmitEpisodeCommand(
                _form.ClientSystemName, null, null, null, null, null, null, null, null, null,
                _form.Situation, null, _form.DecisionChosenOption, _form.DecisionReasoning,
                _form.EscalationType, null, tags, null);
            await EpisodeSvc.SubmitAsync(cmd);
            Snackbar.Add(L["Ep_Created"], Severity.Success);
            _showCreate = false;
            await LoadAsync();
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _saving = false; }
    }

    // ---------------- Edit ----------------
    private void OpenEdit(Episode ep)
    {
        _editTarget = ep;
        _form = new EpisodeFormModel
        {
            ClientSystemName = ep.ClientSystemName,
            Situation = ep.Situation,
            DecisionChosenOption = ep.DecisionChosenOption,
            DecisionReasoning = ep.DecisionReasoning,
            EscalationType = ep.EscalationType,
            Tags = string.Join(", ", ep.EpisodeTags.Select(t => t.Tag?.Value ?? "")),
        };
        _showEdit = true;
    }

    private async Task SaveEditAsync()
    {
        if (_editTarget is null || !_form.IsValid) return;
        _saving = true;
        try
        {
            var tags = _form.Tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            var cmd = new UpdateEpisodeCommand(
                _form.ClientSystemName, _form.Situation,
                _form.DecisionChosenOption, _form.DecisionReasoning, _form.EscalationType, tags);
            // A null result is reported as not found. In that case the method returns early, so
            // the edit dialog stays open and no reload happens; _saving is still reset by finally.
            if (await EpisodeSvc.UpdateAsync(_editTarget.Id, cmd) is null) { Snackbar.Add(L["Ep_NotFound"], Severity.Error); return; }
            Snackbar.Add(L["Ep_Updated"], Severity.Success);
            _showEdit = false;
            await LoadAsync();
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _saving = false; }
    }

    // ---------------- Delete ----------------
    private void OpenDelete(Episode ep)
    {
        _deleteTarget = ep;
        // The linked-insight count is taken from the episode as loaded when the dialog opens, not
        // queried again.
        _deleteLinkedCount = ep.EpisodeInsights.Count;
        _showDelete = true;
    }

    private async Task ConfirmDeleteAsync()
    {
        if (_deleteTarget is null) return;
        _saving = true;
        try
        {
            // _deleteTarget is not cleared afterwards; the next OpenDelete overwrites it. A
            // failure leaves the dialog open with the error shown.
            await EpisodeSvc.DeleteAsync(_deleteTarget.Id);
            Snackbar.Add(L["Ep_Deleted"], Severity.Success);
            _showDelete = false;
            await LoadAsync();
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _saving = false; }
    }

    /// <summary>
    /// Maps an episode quality to a colour.
    /// </summary>
    private static Color QualityColor(EpisodeQuality q) => q switch
    {
        EpisodeQuality.Complete   => Color.Success,
        EpisodeQuality.Incomplete => Color.Warning,
        _                         => Color.Default
    };

    /// <summary>
    /// Cuts a string to at most max characters, with an ellipsis.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length > max ? s[..max] + "…" : s;
    #endregion private methods
}
