/*
 * Shows one insight, looked up by the route's Guid, and lets users with write permission edit,
 * validate, invalidate or delete it and link or unlink episodes. OnInitializedAsync loads the
 * insight, the source-episode list and the write permission once. BuildRenderTree then builds the
 * whole page by hand from small fragment methods through AddComponent, which wraps every component
 * in its own sequence region. Each action handler sets _saving, calls the insight or episode
 * service, replaces the cached _insight or lists with the result and reports through a snackbar;
 * the re-render after each event redraws from those fields. Four dialogs are emitted on every
 * render and shown or hidden by boolean fields.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using Ogham.Application.Commands;
using Ogham.Application.Interfaces;
using Ogham.Application.Queries;
using Ogham.Domain.Entities;
using Ogham.Domain.Enums;

namespace Ogham.Api.Components.Pages.Insights;

/// <summary>
/// The route only matches when the segment parses as a Guid, so a malformed id never reaches this
/// component; viewing needs the InsightsRead policy, while write actions depend on an InsightsWrite
/// check made at load time.
/// </summary>
[Authorize(Policy = "InsightsRead")]
[Route("/ui/insights/{Id:guid}")]
public class InsightDetail : ComponentBase
{
    /// <summary>
    /// Bound from the route; loading, validating, invalidating and episode linking use this value,
    /// while saving and deleting use the loaded _insight.Id.
    /// </summary>
    [Parameter] public Guid Id { get; set; }

    /// <summary>
    /// Indexer results are LocalizedString; where a component parameter is typed string they are
    /// cast explicitly, because AddComponentParameter takes object and would otherwise pass the
    /// LocalizedString itself.
    /// </summary>
    [Inject] private IStringLocalizer<SharedResources> L { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = default!;
    [Inject] private IAuthorizationService AuthzSvc { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IEpisodeService EpisodeSvc { get; set; } = default!;
    [Inject] private IInsightService InsightSvc { get; set; } = default!;

    /// <summary>
    /// Starts true so the first render, which happens while OnInitializedAsync is still awaiting,
    /// shows the spinner instead of the not-found alert.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Shared busy flag: each mutating handler sets it before its first await, and buttons bound to
    /// Disabled=_saving grey out during the re-render that ComponentBase performs when an async
    /// handler yields.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Computed once at load and not re-checked when actions run; it gates the status, edit and
    /// delete buttons and the manage-episodes button.
    /// </summary>
    private bool _canWrite;
    /// <summary>
    /// Null both before loading finishes and when the lookup finds nothing; _loading tells the two
    /// cases apart.
    /// </summary>
    private Insight? _insight;
    private List<Episode> _episodes = [];
    /// <summary>
    /// Stays empty unless an insight is found, so the breadcrumb bar only renders with both
    /// entries.
    /// </summary>
    private List<BreadcrumbItem> _breadcrumbs = [];

    // Edit
    private bool _showEdit;
    /// <summary>
    /// Replaced wholesale by OpenEdit, so edits abandoned with Cancel do not carry over into the
    /// next opening.
    /// </summary>
    private InsightFormModel _form = new();

    // Invalidate confirm
    private bool _confirmInvalidate;
    /// <summary>
    /// Not cleared after invalidating or cancelling, so reopening the confirmation shows the last
    /// reason typed.
    /// </summary>
    private string _invalidateReason = string.Empty;

    // Delete confirm
    private bool _confirmDelete;

    // Manage linked episodes
    private bool _showManageEps;
    /// <summary>
    /// Raw text of the search box; it is trimmed and sent only when a search is run, not as the
    /// user types.
    /// </summary>
    private string _epsSearch = string.Empty;
    private List<Episode> _epsSearchResult = [];
    private bool _searchingEps;
    /// <summary>
    /// Distinguishes never searched from searched and found nothing; only the second case shows the
    /// no-data message.
    /// </summary>
    private bool _epsSearched;

    protected override async Task OnInitializedAsync()
    {
        var authState = await AuthState.GetAuthenticationStateAsync();
        // Evaluates the InsightsWrite policy against the current user and keeps only Succeeded, so
        // any failure details are discarded.
        _canWrite = (await AuthzSvc.AuthorizeAsync(authState.User, "InsightsWrite")).Succeeded;

        _insight = await InsightSvc.GetAsync(Id);
        if (_insight is not null)
        {
            // This list feeds the source-episodes card. The manage dialog reads
            // _insight.EpisodeInsights instead; both are reloaded after linking or unlinking.
            _episodes = await EpisodeSvc.GetSourceEpisodesForInsightAsync(Id);
            // The second crumb links back to this page and shows at most 40 characters of the
            // situation, e.g. a 55-character pattern becomes its first 40 characters plus an
            // ellipsis.
            _breadcrumbs =
            [
                new BreadcrumbItem("Insights", "/ui/insights"),
                new BreadcrumbItem(Truncate(_insight.SituationPattern, 40), $"/ui/insights/{Id}")
            ];
        }
        // Cleared whether or not the insight exists, switching the render from the spinner to
        // either the alert or the content.
        _loading = false;
    }

    // ── Rendering ────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The three branches below use distinct sequence numbers (1 to 4), so switching between
        // spinner, alert and content replaces the subtree instead of diffing unrelated components.
        AddComponent<PageTitle>(builder, 0, ("ChildContent", Text("Insight – Ogham")));

        if (_loading)
        {
            AddComponent<MudProgressCircular>(builder, 1, ("Indeterminate", true));
        }
        else if (_insight is null)
        {
            AddComponent<MudAlert>(builder, 2,
                ("Severity", Severity.Warning),
                ("ChildContent", Text(L["Insight_NotFound"])));
        }
        else
        {
            AddComponent<MudBreadcrumbs>(builder, 3, ("Items", _breadcrumbs), ("Class", "mb-2"));
            AddComponent<MudGrid>(builder, 4, ("Spacing", 3), ("ChildContent", (RenderFragment)(grid =>
            {
                // On medium and wider screens the details take 8 of 12 columns and the tags 4; on
                // smaller screens each item spans the full row, and the source episodes always do.
                AddComponent<MudItem>(grid, 0, ("xs", 12), ("md", 8), ("ChildContent", (RenderFragment)RenderDetailsCard));
                AddComponent<MudItem>(grid, 1, ("xs", 12), ("md", 4), ("ChildContent", (RenderFragment)RenderTagsCard));
                AddComponent<MudItem>(grid, 2, ("xs", 12), ("ChildContent", (RenderFragment)RenderSourceEpisodesCard));
            })));
        }

        // The dialogs keep fixed sequences 5 to 8 and are emitted even while loading or when the
        // insight is missing; their visibility comes only from their boolean fields.
        AddDialog(builder, 5, new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true },
            _showEdit, v => _showEdit = v, L["Insight_EditTitle"], RenderEditForm,
            actions =>
            {
                AddComponent<MudButton>(actions, 0,
                    ("OnClick", Click(() => _showEdit = false)),
                    ("ChildContent", Text(L["Btn_Cancel"])));
                // Save stays clickable when the form is invalid; SaveEditAsync then returns
                // without a message and the dialog stays open.
                AddComponent<MudButton>(actions, 1,
                    ("Variant", Variant.Filled),
                    ("Color", Color.Primary),
                    ("OnClick", Click(SaveEditAsync)),
                    ("Disabled", _saving),
                    ("ChildContent", Text(L["Btn_Save"])));
            });

        // Passes null options, so this confirmation uses the dialog defaults instead of the medium
        // full-width layout used for editing.
        AddDialog(builder, 6, null,
            _confirmInvalidate, v => _confirmInvalidate = v, L["Insight_InvalidateTitle"],
            content => AddComponent<MudTextField<string>>(content, 0,
                ("Label", (string)L["Insight_InvalidateReason"]),
                ("Variant", Variant.Outlined),
                ("Lines", 3),
                ("Value", _invalidateReason),
                ("ValueChanged", Bind<string>(v => _invalidateReason = v))),
            actions =>
            {
                AddComponent<MudButton>(actions, 0,
                    ("OnClick", Click(() => _confirmInvalidate = false)),
                    ("ChildContent", Text(L["Btn_Cancel"])));
                // InvalidateAsync closes this dialog itself before the request starts.
                AddComponent<MudButton>(actions, 1,
                    ("Variant", Variant.Filled),
                    ("Color", Color.Error),
                    ("OnClick", Click(InvalidateAsync)),
                    ("ChildContent", Text(L["Btn_Invalidate"])));
            });

        AddDialog(builder, 7, null,
            _confirmDelete, v => _confirmDelete = v, L["Insight_DeleteTitle"],
            content => AddComponent<MudText>(content, 0, ("ChildContent", Text(L["Insight_DeleteWarning"]))),
            actions =>
            {
                AddComponent<MudButton>(actions, 0,
                    ("OnClick", Click(() => _confirmDelete = false)),
                    ("ChildContent", Text(L["Btn_Cancel"])));
                // Disabled while any save is running, so a second click cannot start a second
                // delete during the request.
                AddComponent<MudButton>(actions, 1,
                    ("Variant", Variant.Filled),
                    ("Color", Color.Error),
                    ("OnClick", Click(ConfirmDeleteAsync)),
                    ("Disabled", _saving),
                    ("ChildContent", Text(L["Btn_Delete"])));
            });

        // Large and full width because the dialog holds episode tables with an action column.
        AddDialog(builder, 8, new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true },
            _showManageEps, v => _showManageEps = v, L["Insight_ManageEpisodes"], RenderManageEpisodes,
            actions => AddComponent<MudButton>(actions, 0,
                ("OnClick", Click(() => _showManageEps = false)),
                ("ChildContent", Text(L["Btn_Close"]))));
    }

    private void RenderDetailsCard(RenderTreeBuilder builder) =>
        AddComponent<MudCard>(builder, 0, ("Elevation", 2), ("ChildContent", (RenderFragment)(card =>
        {
            AddComponent<MudCardHeader>(card, 0,
                ("CardHeaderContent", (RenderFragment)(header =>
                {
                    header.OpenElement(0, "div");
                    header.AddAttribute(1, "class", "d-flex align-center gap-2");
                    // The chip colour comes from StatusColor and the text from the enum member
                    // name, so renaming a member changes what users see.
                    AddComponent<MudChip<string>>(header, 2,
                        ("Color", StatusColor(_insight!.Status)),
                        ("Size", Size.Small),
                        ("ChildContent", Text(_insight.Status.ToString())));
                    AddComponent<MudChip<string>>(header, 3,
                        ("Variant", Variant.Outlined),
                        ("Size", Size.Small),
                        ("ChildContent", Text(_insight.Category.ToString())));
                    header.CloseElement();
                })),
                ("CardHeaderActions", (RenderFragment)RenderDetailActions));
            AddComponent<MudCardContent>(card, 1, ("ChildContent", (RenderFragment)RenderDetailBody));
        })));

    private void RenderDetailActions(RenderTreeBuilder builder)
    {
        // Readers get an empty actions area; the check uses the permission captured at load.
        if (!_canWrite) return;

        var status = _insight!.Status;
        // Validate is offered for Proposed and Fading, and Invalidate for Proposed and
        // Validated. An Invalidated insight therefore shows neither button, only Edit and Delete.
        if (status is InsightStatus.Proposed or InsightStatus.Fading)
        {
            // The buttons keep fixed sequences 0 to 3 even when some are skipped, so a status
            // change adds or removes one button without shifting the others in the diff.
            AddComponent<MudButton>(builder, 0,
                ("Variant", Variant.Filled),
                ("Color", Color.Success),
                ("StartIcon", Icons.Material.Filled.CheckCircle),
                ("OnClick", Click(ValidateAsync)),
                ("Disabled", _saving),
                ("ChildContent", Text(L["Btn_Validate"])));
        }
        if (status is InsightStatus.Proposed or InsightStatus.Validated)
        {
            // Only opens the confirmation; the service call is made from that dialog's button.
            AddComponent<MudButton>(builder, 1,
                ("Variant", Variant.Outlined),
                ("Color", Color.Warning),
                ("StartIcon", Icons.Material.Filled.Cancel),
                ("OnClick", Click(() => _confirmInvalidate = true)),
                ("Disabled", _saving),
                ("Class", "ml-1"),
                ("ChildContent", Text(L["Btn_Invalidate"])));
        }
        // Edit and Delete appear for every status once the user may write.
        AddComponent<MudIconButton>(builder, 2,
            ("Icon", Icons.Material.Filled.Edit),
            ("Size", Size.Small),
            ("Class", "ml-1"),
            ("OnClick", Click(OpenEdit)));
        AddComponent<MudIconButton>(builder, 3,
            ("Icon", Icons.Material.Filled.Delete),
            ("Size", Size.Small),
            ("Color", Color.Error),
            ("OnClick", Click(() => _confirmDelete = true)));
    }

    private void RenderDetailBody(RenderTreeBuilder builder)
    {
        // Safe to assert non-null because this fragment is only reached from the branch where the
        // insight was found.
        var insight = _insight!;
        AddComponent<MudText>(builder, 0, ("Typo", Typo.h6), ("Class", "mb-1"), ("ChildContent", Text(L["Col_Situation"])));
        AddComponent<MudText>(builder, 1, ("Class", "mb-3"), ("ChildContent", Text(insight.SituationPattern)));
        AddComponent<MudText>(builder, 2, ("Typo", Typo.h6), ("Class", "mb-1"), ("ChildContent", Text(L["Insight_Recommendation"])));
        AddComponent<MudText>(builder, 3, ("Class", "mb-3"), ("ChildContent", Text(insight.Recommendation)));
        AddComponent<MudDivider>(builder, 4, ("Class", "my-3"));
        AddComponent<MudGrid>(builder, 5, ("Spacing", 2), ("ChildContent", (RenderFragment)(grid =>
        {
            // Confidence and relevance are fractions formatted as whole percentages, e.g. 0.8
            // shows as 80% and 0.836 as 84%, with the spacing of the percent sign set by the
            // current culture.
            AddFact(grid, 0, L["Col_Confidence"], insight.Confidence.ToString("P0"));
            AddFact(grid, 1, L["Col_Relevance"], insight.RelevanceScore.ToString("P0"));
            AddFact(grid, 2, L["Col_AccessCount"], insight.AccessCount.ToString());
            // Short date in the current culture; the time of day is dropped.
            AddFact(grid, 3, L["Col_Created"], insight.CreatedAt.ToString("d"));
        })));
    }

    /// <summary>
    /// Each fact takes half a row on extra-small screens and a quarter from small screens upwards,
    /// so all four fit on one line there.
    /// </summary>
    private static void AddFact(RenderTreeBuilder builder, int sequence, string label, string value) =>
        AddComponent<MudItem>(builder, sequence, ("xs", 6), ("sm", 3), ("ChildContent", (RenderFragment)(item =>
        {
            AddComponent<MudText>(item, 0, ("Typo", Typo.caption), ("Color", Color.Secondary), ("ChildContent", Text(label)));
            AddComponent<MudText>(item, 1, ("ChildContent", Text(value)));
        })));

    private void RenderTagsCard(RenderTreeBuilder builder) =>
        AddComponent<MudCard>(builder, 0, ("Elevation", 2), ("ChildContent", (RenderFragment)(card =>
        {
            AddComponent<MudCardHeader>(card, 0, ("CardHeaderContent", (RenderFragment)(header =>
                AddComponent<MudText>(header, 0, ("Typo", Typo.h6), ("ChildContent", Text("Tags"))))));
            AddComponent<MudCardContent>(card, 1, ("ChildContent", (RenderFragment)(content =>
            {
                // Sequence 0 for the empty message and 1 for the chip set, so switching between
                // them replaces the component rather than reusing it.
                if (_insight!.InsightTags.Count == 0)
                {
                    AddComponent<MudText>(content, 0, ("Color", Color.Secondary), ("ChildContent", Text(L["Msg_NoTags"])));
                    return;
                }
                AddComponent<MudChipSet<string>>(content, 1, ("ChildContent", (RenderFragment)(chips =>
                {
                    // Every chip uses sequence 0; AddComponent's region makes that valid, and with
                    // no keys set the diff matches chips by position.
                    foreach (var t in _insight.InsightTags)
                    {
                        AddComponent<MudChip<string>>(chips, 0,
                            ("Color", Color.Primary),
                            ("Size", Size.Small),
                            ("ChildContent", Text(t.Tag?.Value)));
                    }
                })));
            })));
        })));

    private void RenderSourceEpisodesCard(RenderTreeBuilder builder) =>
        AddComponent<MudCard>(builder, 0, ("Elevation", 2), ("ChildContent", (RenderFragment)(card =>
        {
            AddComponent<MudCardHeader>(card, 0,
                ("CardHeaderContent", (RenderFragment)(header =>
                    AddComponent<MudText>(header, 0, ("Typo", Typo.h6), ("ChildContent", Text(L["Insight_SourceEpisodes", _episodes.Count]))))),
                ("CardHeaderActions", (RenderFragment)(actions =>
                {
                    if (!_canWrite) return;
                    AddComponent<MudButton>(actions, 0,
                        ("Variant", Variant.Outlined),
                        ("Size", Size.Small),
                        ("StartIcon", Icons.Material.Filled.Link),
                        ("OnClick", Click(OpenManageEpisodes)),
                        ("ChildContent", Text(L["Insight_ManageEpisodes"])));
                })));
            AddComponent<MudCardContent>(card, 1, ("ChildContent", (RenderFragment)(content =>
            {
                if (_episodes.Count == 0)
                {
                    AddComponent<MudText>(content, 0, ("Color", Color.Secondary), ("ChildContent", Text(L["Msg_NoData"])));
                    return;
                }
                AddComponent<MudSimpleTable>(content, 1, ("Hover", true), ("ChildContent", (RenderFragment)(table =>
                {
                    AddEpisodeTableHead(table, 0);
                    table.OpenElement(1, "tbody");
                    foreach (var episode in _episodes)
                    {
                        // Situations are cut to 70 characters for the table; the action opens the
                        // episode page in the same tab, unlike the links in the manage dialog.
                        AddEpisodeRow(table, 2, episode.ClientSystemName, Truncate(episode.Situation, 70), episode.CreatedAt.ToString("d"),
                            cell => AddComponent<MudIconButton>(cell, 0,
                                ("Icon", Icons.Material.Filled.OpenInNew),
                                ("Size", Size.Small),
                                ("Href", $"/ui/episodes/{episode.Id}")));
                    }
                    table.CloseElement();
                })));
            })));
        })));

    private void RenderEditForm(RenderTreeBuilder builder) =>
        AddComponent<MudGrid>(builder, 0, ("Spacing", 2), ("ChildContent", (RenderFragment)(grid =>
        {
            AddComponent<MudItem>(grid, 0, ("xs", 12), ("sm", 6), ("ChildContent", (RenderFragment)(item =>
                AddComponent<MudSelect<InsightCategory>>(item, 0,
                    ("Label", (string)L["Col_Category"]),
                    ("Variant", Variant.Outlined),
                    ("Value", _form.Category),
                    ("ValueChanged", Bind<InsightCategory>(v => _form.Category = v)),
                    ("ChildContent", (RenderFragment)(options =>
                    {
                        // Options come from Enum.GetValues, so every category member is offered,
                        // labelled by its member name.
                        foreach (var category in Enum.GetValues<InsightCategory>())
                        {
                            AddComponent<MudSelectItem<InsightCategory>>(options, 0,
                                ("Value", category),
                                ("ChildContent", Text(category.ToString())));
                        }
                    }))))));
            // Edited as a whole percentage; SaveEditAsync divides by 100 and clamps, so 150 is
            // saved as 1 and -5 as 0.
            AddComponent<MudItem>(grid, 1, ("xs", 12), ("sm", 6), ("ChildContent", (RenderFragment)(item =>
                AddComponent<MudTextField<int>>(item, 0,
                    ("Label", $"{L["Col_Confidence"]} (0–100)"),
                    ("Variant", Variant.Outlined),
                    ("InputType", InputType.Number),
                    ("Value", _form.ConfidencePercent),
                    ("ValueChanged", Bind<int>(v => _form.ConfidencePercent = v))))));
            // Required only marks the field; whether saving proceeds is decided by
            // InsightFormModel.IsValid.
            AddComponent<MudItem>(grid, 2, ("xs", 12), ("ChildContent", (RenderFragment)(item =>
                AddComponent<MudTextField<string>>(item, 0,
                    ("Label", (string)L["Col_Situation"]),
                    ("Variant", Variant.Outlined),
                    ("Lines", 3),
                    ("Required", true),
                    ("Value", _form.SituationPattern),
                    ("ValueChanged", Bind<string>(v => _form.SituationPattern = v))))));
            AddComponent<MudItem>(grid, 3, ("xs", 12), ("ChildContent", (RenderFragment)(item =>
                AddComponent<MudTextField<string>>(item, 0,
                    ("Label", (string)L["Insight_Recommendation"]),
                    ("Variant", Variant.Outlined),
                    ("Lines", 3),
                    ("Required", true),
                    ("Value", _form.Recommendation),
                    ("ValueChanged", Bind<string>(v => _form.Recommendation = v))))));
            // Comma-separated free text; it is split and trimmed only when saving.
            AddComponent<MudItem>(grid, 4, ("xs", 12), ("ChildContent", (RenderFragment)(item =>
                AddComponent<MudTextField<string>>(item, 0,
                    ("Label", "Tags"),
                    ("Variant", Variant.Outlined),
                    ("Value", _form.Tags),
                    ("ValueChanged", Bind<string>(v => _form.Tags = v))))));
        })));

    private void RenderManageEpisodes(RenderTreeBuilder builder) =>
        AddComponent<MudTabs>(builder, 0,
            ("Elevation", 0),
            ("Rounded", true),
            ("ApplyEffectsToContainer", true),
            ("ChildContent", (RenderFragment)(tabs =>
            {
                // The count in the tab title reads _insight.EpisodeInsights, so it updates after
                // the reload that follows each link or unlink.
                AddComponent<MudTabPanel>(tabs, 0,
                    ("Text", $"{L["Insight_LinkedEpisodes"]} ({_insight?.EpisodeInsights.Count ?? 0})"),
                    ("ChildContent", (RenderFragment)RenderLinkedEpisodesTab));
                AddComponent<MudTabPanel>(tabs, 1,
                    ("Text", (string)L["Btn_New"]),
                    ("Icon", Icons.Material.Filled.Add),
                    ("ChildContent", (RenderFragment)RenderSearchEpisodesTab));
            })));

    private void RenderLinkedEpisodesTab(RenderTreeBuilder builder)
    {
        if (_insight?.EpisodeInsights.Count == 0)
        {
            AddComponent<MudText>(builder, 0,
                ("Color", Color.Secondary),
                ("Class", "pa-4"),
                ("ChildContent", Text(L["Msg_NoData"])));
            return;
        }
        AddComponent<MudSimpleTable>(builder, 1, ("Hover", true), ("Class", "mt-2"), ("ChildContent", (RenderFragment)(table =>
        {
            AddEpisodeTableHead(table, 0);
            table.OpenElement(1, "tbody");
            // The foreach variable is captured fresh per iteration, so each unlink button sends
            // its own row's EpisodeId.
            foreach (var ei in _insight!.EpisodeInsights)
            {
                // The Episode navigation may be null, so system and date are passed as nullable
                // and the situation falls back to an empty string before truncating.
                AddEpisodeRow(table, 2, ei.Episode?.ClientSystemName, Truncate(ei.Episode?.Situation ?? "", 70), ei.Episode?.CreatedAt.ToString("d"),
                    cell =>
                    {
                        AddComponent<MudIconButton>(cell, 0,
                            ("Icon", Icons.Material.Filled.LinkOff),
                            ("Size", Size.Small),
                            ("Color", Color.Warning),
                            ("Title", (string)L["Btn_Unlink"]),
                            ("OnClick", Click(() => UnlinkEpisodeAsync(ei.EpisodeId))),
                            ("Disabled", _saving));
                        // Opens in a new browser tab so this page and the open dialog stay as they
                        // are.
                        AddComponent<MudIconButton>(cell, 1,
                            ("Icon", Icons.Material.Filled.OpenInNew),
                            ("Size", Size.Small),
                            ("Href", $"/ui/episodes/{ei.EpisodeId}"),
                            ("Target", "_blank"));
                    });
            }
            table.CloseElement();
        })));
    }

    private void RenderSearchEpisodesTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex gap-2 mb-3 mt-2");
        AddComponent<MudTextField<string>>(builder, 2,
            ("Label", (string)L["Col_System"]),
            ("Placeholder", (string)L["Ep_Situation_Ph"]),
            ("Variant", Variant.Outlined),
            ("Adornment", Adornment.End),
            ("AdornmentIcon", Icons.Material.Filled.Search),
            ("OnAdornmentClick", Click(SearchEpisodesAsync)),
            ("Class", "flex-grow-1"),
            ("Value", _epsSearch),
            ("ValueChanged", Bind<string>(v => _epsSearch = v)));
        AddComponent<MudButton>(builder, 3,
            ("Variant", Variant.Filled),
            ("Color", Color.Primary),
            ("OnClick", Click(SearchEpisodesAsync)),
            ("Disabled", _searchingEps),
            ("Class", "align-self-center"),
            ("ChildContent", Text(L["Btn_Filter"])));
        builder.CloseElement();

        // Three mutually exclusive states with their own sequences 4, 5 and 6: a progress bar
        // while searching, the no-data text after a search that returned nothing, and the results
        // table otherwise; before any search none of them shows.
        if (_searchingEps)
        {
            AddComponent<MudProgressLinear>(builder, 4, ("Indeterminate", true), ("Color", Color.Primary));
        }
        else if (_epsSearchResult.Count == 0 && _epsSearched)
        {
            AddComponent<MudText>(builder, 5, ("Color", Color.Secondary), ("ChildContent", Text(L["Msg_NoData"])));
        }
        else if (_epsSearchResult.Count > 0)
        {
            AddComponent<MudSimpleTable>(builder, 6, ("Hover", true), ("ChildContent", (RenderFragment)RenderSearchResults));
        }
    }

    private void RenderSearchResults(RenderTreeBuilder builder)
    {
        AddEpisodeTableHead(builder, 0);
        builder.OpenElement(1, "tbody");
        foreach (var ep in _epsSearchResult)
        {
            // Computed per row at render time against the currently loaded links, so once
            // LinkEpisodeAsync reloads _insight the button for that episode turns into a check
            // chip.
            var linked = _insight?.EpisodeInsights.Any(ei => ei.EpisodeId == ep.Id) ?? false;
            AddEpisodeRow(builder, 2, ep.ClientSystemName, Truncate(ep.Situation, 70), ep.CreatedAt.ToString("d"),
                cell =>
                {
                    if (linked)
                    {
                        // Chip and button use sequences 0 and 1, so the change from unlinked to
                        // linked replaces the component instead of reusing the button.
                        AddComponent<MudChip<string>>(cell, 0,
                            ("Size", Size.Small),
                            ("Color", Color.Success),
                            ("Disabled", true),
                            ("ChildContent", Text("✓")));
                    }
                    else
                    {
                        AddComponent<MudButton>(cell, 1,
                            ("Size", Size.Small),
                            ("Variant", Variant.Filled),
                            ("Color", Color.Primary),
                            ("OnClick", Click(() => LinkEpisodeAsync(ep.Id))),
                            ("Disabled", _saving),
                            ("ChildContent", Text(L["Btn_Link"])));
                    }
                });
        }
        builder.CloseElement();
    }

    private void AddEpisodeTableHead(RenderTreeBuilder builder, int sequence)
    {
        // The region lets the inner sequence numbers start at 0 whatever sequence the caller
        // passes; the fourth, empty header sits above the action cells.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "thead");
        builder.OpenElement(1, "tr");
        builder.OpenElement(2, "th");
        builder.AddContent(3, (string)L["Col_System"]);
        builder.CloseElement();
        builder.OpenElement(4, "th");
        builder.AddContent(5, (string)L["Col_Situation"]);
        builder.CloseElement();
        builder.OpenElement(6, "th");
        builder.AddContent(7, (string)L["Col_Created"]);
        builder.CloseElement();
        builder.AddMarkupContent(8, "<th></th>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void AddEpisodeRow(RenderTreeBuilder builder, int sequence, string? system, string situation, string? created, RenderFragment actions)
    {
        // Same four-column layout as AddEpisodeTableHead, with the actions fragment filling the
        // last cell; callers add every row with the same sequence, so rows are matched by
        // position.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "tr");
        builder.OpenElement(1, "td");
        builder.AddContent(2, system);
        builder.CloseElement();
        builder.OpenElement(3, "td");
        builder.AddContent(4, situation);
        builder.CloseElement();
        builder.OpenElement(5, "td");
        builder.AddContent(6, created);
        builder.CloseElement();
        builder.OpenElement(7, "td");
        builder.AddContent(8, actions);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void AddDialog(RenderTreeBuilder builder, int sequence, DialogOptions? options, bool visible,
        Action<bool> setVisible, string title, RenderFragment content, RenderFragment actions)
    {
        // Options are added first and only when given; since AddComponent numbers parameters by
        // position, each call site passes either options every time or null every time, which
        // keeps its sequence numbers stable.
        var parameters = new List<(string Name, object? Value)>();
        if (options is not null) parameters.Add(("Options", options));
        parameters.Add(("Visible", visible));
        // Lets the dialog write its own visibility back into the owning field, for example when it
        // closes itself.
        parameters.Add(("VisibleChanged", EventCallback.Factory.Create(builder, setVisible)));
        parameters.Add(("TitleContent", Text(title)));
        parameters.Add(("DialogContent", content));
        parameters.Add(("DialogActions", actions));
        AddComponent<MudDialog>(builder, sequence, parameters.ToArray());
    }

    /// <summary>
    /// Wraps each component in a region so callers can number siblings from 0 inside nested
    /// fragments. Parameters get sequence numbers 1, 2, 3 in the order passed, e.g. ("Icon", …) and
    /// ("Size", …) become 1 and 2, so a parameter added only sometimes would shift every later
    /// number; call sites keep their lists fixed and vary values instead, as with Disabled.
    /// </summary>
    private static void AddComponent<TComponent>(RenderTreeBuilder builder, int sequence, params (string Name, object? Value)[] parameters)
        where TComponent : IComponent
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TComponent>(0);
        var seq = 1;
        foreach (var (name, value) in parameters)
            builder.AddComponentParameter(seq++, name, value);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps a string as a child-content fragment holding a single text node at sequence 0.
    /// </summary>
    private static RenderFragment Text(string? value) => b => b.AddContent(0, value);

    /// <summary>
    /// Creates the callback with this component as receiver, so ComponentBase re-renders after the
    /// handler runs.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(Action handler) => EventCallback.Factory.Create<MouseEventArgs>(this, handler);

    /// <summary>
    /// For an async handler ComponentBase renders once when the handler yields at its first await
    /// and again when the task completes, which is what makes the _saving flag visible during a
    /// request.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(Func<Task> handler) => EventCallback.Factory.Create<MouseEventArgs>(this, handler);

    /// <summary>
    /// Paired with Value to form two-way binding: the component reports each new value, the setter
    /// stores it in a field, and the re-render feeds it back as Value.
    /// </summary>
    private EventCallback<T> Bind<T>(Action<T> setter) => EventCallback.Factory.Create<T>(this, setter);

    // ── Edit ─────────────────────────────────────────────────────────────

    private void OpenEdit()
    {
        // Does nothing until the insight has loaded.
        if (_insight is null) return;
        _form = new InsightFormModel
        {
            Category = _insight.Category,
            SituationPattern = _insight.SituationPattern,
            Recommendation = _insight.Recommendation,
            ConfidencePercent = (int)Math.Round(_insight.Confidence * 100f),
            Tags = string.Join(", ", _insight.InsightTags.Select(t => t.Tag?.Value ?? ""))
        };
        _showEdit = true;
    }

    private async Task SaveEditAsync()
    {
        // An invalid form returns before _saving is set, with no message and the dialog left open.
        if (_insight is null || !_form.IsValid) return;
        _saving = true;
        try
        {
            // Splits on commas, trims, and drops empty pieces, e.g. "ops,  db , ,net" gives ops,
            // db and net in that order; duplicates are kept.
            var tags = _form.Tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            // The percentage goes back to a 0 to 1 fraction, clamped so 150 becomes 1 and -5
            // becomes 0; the last argument is the fixed string "ui-admin".
            var cmd = new UpdateInsightCommand(_form.Category, _form.SituationPattern, _form.Recommendation,
                Math.Clamp(_form.ConfidencePercent / 100f, 0f, 1f), tags, "ui-admin");
            var updated = await InsightSvc.UpdateAsync(_insight.Id, cmd);
            // A null result means the insight is gone; the dialog stays open with the edits.
            if (updated is null) { Snackbar.Add(L["Insight_NotFound"], Severity.Error); return; }
            // The returned entity replaces the cached one, so the details and tags cards redraw
            // from the service's copy rather than from the form.
            _insight = updated;
            Snackbar.Add(L["Insight_Updated"], Severity.Success);
            _showEdit = false;
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _saving = false; }
    }

    // ── Validate ──────────────────────────────────────────────────────────

    private async Task ValidateAsync()
    {
        _saving = true;
        try
        {
            // The first argument is sent as null; the second is the same fixed "ui-admin" string
            // as in the other commands.
            var cmd = new ValidateInsightCommand(null, "ui-admin");
            var updated = await InsightSvc.ValidateAsync(Id, cmd);
            // A null result leaves the displayed insight unchanged.
            if (updated is not null) _insight = updated;
            Snackbar.Add(L["Msg_InsightValidated"], Severity.Success);
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _saving = false; }
    }

    // ── Invalidate ────────────────────────────────────────────────────────

    private async Task InvalidateAsync()
    {
        // Closing the confirmation first hides it during the call; on failure it stays closed and
        // the snackbar shows the exception message.
        _confirmInvalidate = false;
        _saving = true;
        try
        {
            // Argument order differs from UpdateInsightCommand: here the "ui-admin" string comes
            // first and the reason second.
            var cmd = new InvalidateInsightCommand("ui-admin", _invalidateReason);
            var updated = await InsightSvc.InvalidateAsync(Id, cmd);
            if (updated is not null) _insight = updated;
            Snackbar.Add(L["Msg_InsightInvalidated"], Severity.Success);
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _saving = false; }
    }

    // ── Manage linked episodes ────────────────────────────────────────────

    private void OpenManageEpisodes()
    {
        // Resets the search state on each opening, so results and the no-data message from an
        // earlier visit do not show; the linked tab reads _insight and needs no reset.
        _epsSearch = string.Empty;
        _epsSearchResult = [];
        _epsSearched = false;
        _showManageEps = true;
    }

    private async Task SearchEpisodesAsync()
    {
        _searchingEps = true;
        // Set before the call so that, once it finishes with no items, the no-data message appears
        // rather than an empty area.
        _epsSearched = true;
        try
        {
            // Whitespace-only input is sent as null rather than an empty string, other input is
            // trimmed, and at most 50 episodes come back; the second tuple element is discarded.
            var filter = new EpisodeListFilter(
                Search: string.IsNullOrWhiteSpace(_epsSearch) ? null : _epsSearch.Trim(),
                PageSize: 50);
            var (items, _) = await EpisodeSvc.ListAsync(filter);
            _epsSearchResult = items;
        }
        catch (Exception ex)
        {
            // On failure the previous results stay in place.
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            _searchingEps = false;
        }
    }

    private async Task LinkEpisodeAsync(Guid episodeId)
    {
        _saving = true;
        try
        {
            // Sends the single episode as a one-element collection.
            await InsightSvc.LinkEpisodesAsync(Id, [episodeId]);
            // The link call returns nothing used here, so both the insight and the source list are
            // reloaded; this keeps the tab count, the linked table, the check marks in the search
            // results and the source card in step.
            _insight = await InsightSvc.GetAsync(Id);
            _episodes = await EpisodeSvc.GetSourceEpisodesForInsightAsync(Id);
            Snackbar.Add(L["Insight_EpisodeLinked"], Severity.Success);
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _saving = false; }
    }

    private async Task UnlinkEpisodeAsync(Guid episodeId)
    {
        _saving = true;
        try
        {
            await InsightSvc.UnlinkEpisodeAsync(Id, episodeId);
            // Reloaded for the same reason as after linking, so the removed row disappears from
            // both the dialog and the source card.
            _insight = await InsightSvc.GetAsync(Id);
            _episodes = await EpisodeSvc.GetSourceEpisodesForInsightAsync(Id);
            Snackbar.Add(L["Insight_EpisodeUnlinked"], Severity.Success);
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _saving = false; }
    }

    // ── Delete ────────────────────────────────────────────────────────────

    private async Task ConfirmDeleteAsync()
    {
        if (_insight is null) return;
        _saving = true;
        try
        {
            // Deletes by the loaded entity's Id.
            await InsightSvc.DeleteAsync(_insight.Id);
            Snackbar.Add(L["Insight_Deleted"], Severity.Success);
            // Navigation happens only on success; on failure the confirmation stays open so the
            // user can retry or cancel.
            Nav.NavigateTo("/ui/insights");
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _saving = false; }
    }

    // ── Helpers ───────────────────────────────────────────────────────────

    private static Color StatusColor(InsightStatus s) => s switch
    {
        InsightStatus.Validated => Color.Success,
        InsightStatus.Proposed => Color.Info,
        InsightStatus.Fading => Color.Warning,
        InsightStatus.Invalidated => Color.Error,
        _ => Color.Default
    };

    /// <summary>
    /// Cuts strings longer than max to max characters plus an ellipsis, so the result can be max+1
    /// characters long; a string of exactly max characters is returned unchanged.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length > max ? s[..max] + "…" : s;

    /// <summary>
    /// Holds the edit dialog's values apart from the loaded entity, so typing does not change the
    /// displayed insight until a save returns.
    /// </summary>
    private sealed class InsightFormModel
    {
        /// <summary>
        /// These defaults only apply to a fresh instance; OpenEdit overwrites each property from
        /// the insight before the dialog opens.
        /// </summary>
        public InsightCategory Category { get; set; } = InsightCategory.Operational;
        public string SituationPattern { get; set; } = string.Empty;
        public string Recommendation { get; set; } = string.Empty;
        public int ConfidencePercent { get; set; } = 80;
        public string Tags { get; set; } = string.Empty;
        /// <summary>
        /// Only the two text fields are checked; confidence is kept in range by the clamp in
        /// SaveEditAsync, and tags may be empty.
        /// </summary>
        public bool IsValid => !string.IsNullOrWhiteSpace(SituationPattern) && !string.IsNullOrWhiteSpace(Recommendation);
    }
}
