/*
 * Backs a detail page for one episode, which is reached by its guid route and gated by the
 * EpisodesRead policy. On initialization it checks the EpisodesWrite policy, loads the episode
 * through the episode service and builds breadcrumbs from it. Editing copies the loaded episode
 * into a private form model. Saving turns that form into an update command, and the result
 * replaces the shown episode. Deleting calls the service and then returns to the episode list,
 * with outcomes reported through snackbar messages and exception messages shown as they come.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Localization;
using MudBlazor;
using Ogham.Application.Commands;
using Ogham.Application.Interfaces;
using Ogham.Domain.Entities;
using Ogham.Domain.Enums;

namespace Ogham.Api.Components.Pages.Episodes;

[Authorize(Policy = "EpisodesRead")]
[Route("/ui/episodes/{Id:guid}")]
public partial class EpisodeDetail : ComponentBase
{
    [Inject] private IStringLocalizer<SharedResources> L { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = default!;
    [Inject] private IAuthorizationService AuthzSvc { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IEpisodeService EpisodeSvc { get; set; } = default!;

    [Parameter] public Guid Id { get; set; }

    private bool _loading = true;
    private bool _canWrite;
    private bool _showEdit;
    private bool _showDelete;
    private bool _saving;
    private Episode? _ep;
    private List<BreadcrumbItem> _breadcrumbs = [];
    private EpisodeFormModel _form = new();

    protected override async Task OnInitializedAsync()
    {
        var state = await AuthState.GetAuthenticationStateAsync();
        // _canWrite only records whether the user also meets EpisodesWrite, since reading the page
        // needs just the EpisodesRead policy.
        _canWrite = (await AuthzSvc.AuthorizeAsync(state.User, "EpisodesWrite")).Succeeded;

        _ep = await EpisodeSvc.GetAsync(Id);
        // When no episode is found, the breadcrumbs stay empty and only _loading is cleared.
        if (_ep is not null)
        {
            // The second crumb shows the situation cut to 40 characters, so a 55-character
            // situation becomes its first 40 characters plus an ellipsis.
            _breadcrumbs =
            [
                new BreadcrumbItem("Episodes", "/ui/episodes"),
                new BreadcrumbItem(Truncate(_ep.Situation, 40), $"/ui/episodes/{Id}")
            ];
        }
        _loading = false;
    }

    private void OpenEdit()
    {
        if (_ep is null) return;
        // Tags are joined with ", ". A tag whose Tag is null becomes an empty entry, which the
        // split in SaveEditAsync drops again.
        _form = new EpisodeFormModel
        {
            ClientSystemName = _ep.ClientSystemName,
            Situation = _ep.Situation,
            DecisionChosenOption = _ep.DecisionChosenOption,
            DecisionReasoning = _ep.DecisionReasoning,
            EscalationType = _ep.EscalationType,
            Tags = string.Join(", ", _ep.EpisodeTags.Select(t => t.Tag?.Value ?? ""))
        };
        _showEdit = true;
    }

    private void OpenDelete() => _showDelete = true;

    private async Task SaveEditAsync()
    {
        // An invalid form is ignored without a message, and IsValid needs all four text fields to
        // be non-blank.
        if (_ep is null || !_form.IsValid) return;
        _saving = true;
        try
        {
            // Splitting trims each piece and removes empties, so " a, ,b " yields the two tags "a"
            // and "b".
            var tags = _form.Tags.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
            var cmd = new UpdateEpisodeCommand(_form.ClientSystemName, _form.Situation, _form.DecisionChosenOption, _form.DecisionReasoning, _form.EscalationType, tags);
            var updated = await EpisodeSvc.UpdateAsync(_ep.Id, cmd);
            // A null result means the episode is gone; the dialog stays open with the edits.
            if (updated is null) { Snackbar.Add(L["Ep_NotFound"], Severity.Error); return; }
            _ep = updated;
            Snackbar.Add(L["Ep_Updated"], Severity.Success);
            _showEdit = false;
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _saving = false; }
    }

    private async Task ConfirmDeleteAsync()
    {
        if (_ep is null) return;
        // _saving stays set for the whole call, and the finally clears it even when the service
        // throws.
        _saving = true;
        try
        {
            await EpisodeSvc.DeleteAsync(_ep.Id);
            Snackbar.Add(L["Ep_Deleted"], Severity.Success);
            // Navigation happens only after a successful delete, and on an exception the user
            // stays on the page with the message.
            Nav.NavigateTo("/ui/episodes");
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _saving = false; }
    }

    /// <summary>
    /// Quality values other than Complete and Incomplete fall back to the default color.
    /// </summary>
    private static Color QualityColor(EpisodeQuality q) => q switch
    {
        EpisodeQuality.Complete   => Color.Success,
        EpisodeQuality.Incomplete => Color.Warning,
        _                         => Color.Default
    };

    private static Color OutcomeColor(OutcomeResult r) => r switch
    {
        OutcomeResult.Success => Color.Success,
        OutcomeResult.Failure => Color.Error,
        OutcomeResult.Partial => Color.Warning,
        _                    => Color.Default
    };

    /// <summary>
    /// Strings at or under max come back unchanged, while longer ones keep max characters plus one
    /// ellipsis character, giving max + 1 characters in all.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max] + "…";

    private sealed class EpisodeFormModel
    {
        public string ClientSystemName { get; set; } = string.Empty;
        public string Situation { get; set; } = string.Empty;
        public string DecisionChosenOption { get; set; } = string.Empty;
        public string DecisionReasoning { get; set; } = string.Empty;
        public EscalationType EscalationType { get; set; }
        public string Tags { get; set; } = string.Empty;
        /// <summary>
        /// Tags and EscalationType are not checked, so an empty tag list is a valid form.
        /// </summary>
        public bool IsValid =>
            !string.IsNullOrWhiteSpace(ClientSystemName) &&
            !string.IsNullOrWhiteSpace(Situation) &&
            !string.IsNullOrWhiteSpace(DecisionChosenOption) &&
            !string.IsNullOrWhiteSpace(DecisionReasoning);
    }
}
