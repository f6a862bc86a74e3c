/*
 * Renders an admin page for personal access tokens: a form that creates a key, a one-time alert
 * that shows the new plain key, a grid of existing keys, and a confirmation dialog for revoking
 * one. The render tree is built by hand in BuildRenderTree, which places four RenderFragment
 * properties that read the component's fields. Event callbacks created with this as receiver write
 * those fields, and the component re-renders after each handler. OnInitializedAsync reads the
 * caller's scope claims before loading the list. CreateAsync and RevokeAsync call the token
 * service and then reload the list. Shared state links the pieces: _saving disables the create
 * button during either call, and _revokeTarget carries the row chosen in the grid into the dialog.
 */
using System.Linq.Expressions;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using Ogham.Application.Commands;
using Ogham.Application.Interfaces;
using Ogham.Domain.Entities;

namespace Ogham.Api.Components.Pages;

/// <summary>
/// Only callers who satisfy the authorization policy named AdminScope reach this component at the
/// route below.
/// </summary>
[Authorize(Policy = "AdminScope")]
[Route("/ui/api-keys")]
public class ApiKeys : ComponentBase
{
    /// <summary>
    /// Supplies every localized label by key. Values are read with .Value so plain strings are
    /// passed as component parameters.
    /// </summary>
    [Inject] private IStringLocalizer<SharedResources> L { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    /// <summary>
    /// Every server operation on tokens goes through this service: listing, creating and revoking.
    /// </summary>
    [Inject] private IPatService PatSvc { get; set; } = null!;

    /// <summary>
    /// Starts true, so the first render, which happens before LoadAsync completes, shows the
    /// progress bar instead of an empty grid.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Replaced as a whole by each LoadAsync and never edited in place.
    /// </summary>
    private List<PersonalAccessToken> _pats = [];
    private string _newName = string.Empty;
    /// <summary>
    /// Fixed set of options in the scope multi-select. ScopeColor colours the grid chips by the
    /// prefixes of these names.
    /// </summary>
    private static readonly string[] AllScopes =
        ["episodes:read", "episodes:write", "insights:read", "insights:write", "insights:query", "feedback:write", "tags:write", "admin"];
    /// <summary>
    /// Bound to the multi-select. CreateAsync refuses to run while it is empty, and after a
    /// successful creation it is replaced with a new empty HashSet.
    /// </summary>
    private IReadOnlyCollection<string> _selectedScopes = new HashSet<string>();
    /// <summary>
    /// Defaults to true and is set back to true after each successful creation.
    /// </summary>
    private bool _newFairUseApplies = true;
    /// <summary>
    /// Null means no expiry. The date picker is clearable, so the user can return to null.
    /// </summary>
    private DateTime? _expiry;
    /// <summary>
    /// Holds the plain key returned by the latest creation. While it is non-empty the success alert
    /// is rendered. It is cleared by the alert's close button or at the start of the next creation.
    /// </summary>
    private string _newPlainKey = string.Empty;
    private bool _saving;
    /// <summary>
    /// Filled from the caller's claims in OnInitializedAsync and handed unchanged to every
    /// CreatePatCommand.
    /// </summary>
    private IEnumerable<string> _callerScopes = [];
    /// <summary>
    /// Together with _revokeTarget, this drives the revoke dialog. The grid button sets both, and
    /// cancel or a confirmed revoke clears both.
    /// </summary>
    private bool _revokeDialogOpen;
    private PersonalAccessToken? _revokeTarget;

    /// <summary>
    /// Sequence numbers are fixed per call site so the renderer's diff can match frames between
    /// renders. Each RenderFragment property below is its own builder scope, so each restarts
    /// numbering at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "API-Keys – Ogham")));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(3);
        builder.AddComponentParameter(4, "Typo", Typo.h4);
        builder.AddComponentParameter(5, "Class", "mb-4");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(b => b.AddContent(7, L["Nav_ApiKeys"].Value)));
        builder.CloseComponent();

        builder.AddContent(8, NewKeyCard);

        // The alert exists only while a freshly created key is held. Clearing _newPlainKey removes
        // it on the next render.
        if (!string.IsNullOrEmpty(_newPlainKey))
            builder.AddContent(9, NewKeyAlert);

        // The bar replaces the grid during every load, including the reloads after create and
        // revoke, so the grid is unmounted and rebuilt each time.
        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(10);
            builder.AddComponentParameter(11, "Indeterminate", true);
            builder.AddComponentParameter(12, "Color", Color.Primary);
            builder.CloseComponent();
        }
        else
        {
            builder.AddContent(13, KeyGrid);
        }

        // The dialog is always in the tree. Its visibility comes from _revokeDialogOpen, not from
        // whether it is rendered.
        builder.AddContent(14, RevokeDialog);
    }

    /// <summary>
    /// The creation form. Each input is bound two ways: a Value parameter reads a field and a
    /// matching ValueChanged callback writes it back.
    /// </summary>
    private RenderFragment NewKeyCard => b =>
    {
        b.OpenComponent<MudCard>(0);
        b.AddComponentParameter(1, "Elevation", 2);
        b.AddComponentParameter(2, "Class", "mb-4");
        b.AddAttribute(3, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudCardContent>(4);
            card.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudText>(6);
                content.AddComponentParameter(7, "Typo", Typo.h6);
                content.AddComponentParameter(8, "Class", "mb-3");
                content.AddAttribute(9, "ChildContent", (RenderFragment)(t => t.AddContent(10, L["ApiKeys_NewKeyTitle"].Value)));
                content.CloseComponent();

                content.OpenComponent<MudGrid>(11);
                content.AddComponentParameter(12, "Spacing", 2);
                content.AddAttribute(13, "ChildContent", (RenderFragment)(grid =>
                {
                    grid.OpenComponent<MudItem>(14);
                    grid.AddComponentParameter(15, "xs", 12);
                    grid.AddComponentParameter(16, "sm", 4);
                    grid.AddAttribute(17, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudTextField<string>>(18);
                        item.AddComponentParameter(19, "Label", L["Col_Name"].Value);
                        item.AddComponentParameter(20, "Variant", Variant.Outlined);
                        item.AddComponentParameter(21, "Placeholder", L["ApiKeys_Name_Ph"].Value);
                        item.AddComponentParameter(22, "Value", _newName);
                        item.AddComponentParameter(23, "ValueChanged",
                            EventCallback.Factory.Create<string>(this, v => _newName = v));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(24);
                    grid.AddComponentParameter(25, "xs", 12);
                    grid.AddComponentParameter(26, "sm", 4);
                    grid.AddAttribute(27, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudSelect<string>>(28);
                        item.AddComponentParameter(29, "MultiSelection", true);
                        item.AddComponentParameter(30, "SelectedValues", _selectedScopes);
                        item.AddComponentParameter(31, "SelectedValuesChanged",
                            EventCallback.Factory.Create<IReadOnlyCollection<string>>(this, v => _selectedScopes = v));
                        item.AddComponentParameter(32, "Label", L["Col_Scopes"].Value);
                        item.AddComponentParameter(33, "Variant", Variant.Outlined);
                        item.AddAttribute(34, "ChildContent", (RenderFragment)(select =>
                        {
                            // One option per entry of AllScopes. All options share sequence 35
                            // because they come from one loop, and without keys they are matched
                            // by position.
                            foreach (var scope in AllScopes)
                            {
                                select.OpenComponent<MudSelectItem<string>>(35);
                                select.AddComponentParameter(36, "Value", scope);
                                select.AddAttribute(37, "ChildContent", (RenderFragment)(o => o.AddContent(38, scope)));
                                select.CloseComponent();
                            }
                        }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(39);
                    grid.AddComponentParameter(40, "xs", 12);
                    grid.AddComponentParameter(41, "sm", 4);
                    grid.AddAttribute(42, "ChildContent", (RenderFragment)(item =>
                    {
                        // The picked date is passed on as is. CreateAsync only relabels its kind
                        // as UTC before sending.
                        item.OpenComponent<MudDatePicker>(43);
                        item.AddComponentParameter(44, "Label", L["ApiKeys_Expiry_Lbl"].Value);
                        item.AddComponentParameter(45, "Variant", Variant.Outlined);
                        item.AddComponentParameter(46, "Clearable", true);
                        item.AddComponentParameter(47, "Date", _expiry);
                        item.AddComponentParameter(48, "DateChanged",
                            EventCallback.Factory.Create<DateTime?>(this, v => _expiry = v));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(49);
                    grid.AddComponentParameter(50, "xs", 12);
                    grid.AddAttribute(51, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudTooltip>(52);
                        item.AddComponentParameter(53, "Text", "Wenn aktiv, wird der Contributor-Score dieses Clients geprüft. Clients die ausreichend beitragen erhalten volle Ergebnisse.");
                        item.AddComponentParameter(54, "Placement", Placement.Right);
                        item.AddComponentParameter(55, "Arrow", true);
                        item.AddAttribute(56, "ChildContent", (RenderFragment)(tip =>
                        {
                            tip.OpenComponent<MudCheckBox<bool>>(57);
                            tip.AddComponentParameter(58, "Label", "Fair-Use-Prüfung aktiv");
                            tip.AddComponentParameter(59, "Color", Color.Primary);
                            tip.AddComponentParameter(60, "Value", _newFairUseApplies);
                            tip.AddComponentParameter(61, "ValueChanged",
                                EventCallback.Factory.Create<bool>(this, v => _newFairUseApplies = v));
                            tip.CloseComponent();
                        }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(62);
                    grid.AddComponentParameter(63, "xs", 12);
                    grid.AddAttribute(64, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudButton>(65);
                        item.AddComponentParameter(66, "Variant", Variant.Filled);
                        item.AddComponentParameter(67, "Color", Color.Primary);
                        item.AddComponentParameter(68, "StartIcon", Icons.Material.Filled.Add);
                        // Disabled while _saving is true. CreateAsync still returns silently when
                        // the name is blank or no scope is selected.
                        item.AddComponentParameter(69, "OnClick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, CreateAsync));
                        item.AddComponentParameter(70, "Disabled", _saving);
                        item.AddAttribute(71, "ChildContent", (RenderFragment)(t => t.AddContent(72, L["Btn_Create"].Value)));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();
                }));
                content.CloseComponent();
            }));
            card.CloseComponent();
        }));
        b.CloseComponent();
    };

    /// <summary>
    /// The only place the plain key is shown. Once _newPlainKey is cleared, it is not shown again.
    /// </summary>
    private RenderFragment NewKeyAlert => b =>
    {
        b.OpenComponent<MudAlert>(0);
        b.AddComponentParameter(1, "Severity", Severity.Success);
        b.AddComponentParameter(2, "Class", "mb-4");
        b.AddComponentParameter(3, "Icon", Icons.Material.Filled.Key);
        b.AddAttribute(4, "ChildContent", (RenderFragment)(alert =>
        {
            alert.OpenComponent<MudText>(5);
            alert.AddComponentParameter(6, "Typo", Typo.subtitle2);
            alert.AddAttribute(7, "ChildContent", (RenderFragment)(t => t.AddContent(8, L["ApiKeys_RevealTitle"].Value)));
            alert.CloseComponent();

            alert.OpenComponent<MudText>(9);
            alert.AddComponentParameter(10, "Class", "font-mono mt-1");
            // Breaks the long unspaced key at any character so it wraps inside the alert instead
            // of overflowing.
            alert.AddComponentParameter(11, "Style", "word-break:break-all;");
            alert.AddAttribute(12, "ChildContent", (RenderFragment)(t => t.AddContent(13, _newPlainKey)));
            alert.CloseComponent();

            alert.OpenComponent<MudButton>(14);
            alert.AddComponentParameter(15, "Size", Size.Small);
            alert.AddComponentParameter(16, "Variant", Variant.Outlined);
            alert.AddComponentParameter(17, "Class", "mt-2");
            alert.AddComponentParameter(18, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => _newPlainKey = string.Empty));
            alert.AddAttribute(19, "ChildContent", (RenderFragment)(t => t.AddContent(20, L["Btn_Close"].Value)));
            alert.CloseComponent();
        }));
        b.CloseComponent();
    };

    /// <summary>
    /// The token table. Each column gets the row through CellContext.Item, or reads it through the
    /// Property expression in a PropertyColumn.
    /// </summary>
    private RenderFragment KeyGrid => b =>
    {
        b.OpenComponent<MudDataGrid<PersonalAccessToken>>(0);
        b.AddComponentParameter(1, "Items", _pats);
        b.AddComponentParameter(2, "Hover", true);
        b.AddAttribute(3, "Columns", (RenderFragment)(cols =>
        {
            cols.OpenComponent<PropertyColumn<PersonalAccessToken, string>>(4);
            cols.AddComponentParameter(5, "Property", (Expression<Func<PersonalAccessToken, string>>)(x => x.Name));
            cols.AddComponentParameter(6, "Title", L["Col_Name"].Value);
            cols.CloseComponent();

            cols.OpenComponent<TemplateColumn<PersonalAccessToken>>(7);
            cols.AddComponentParameter(8, "Title", L["Col_Scopes"].Value);
            cols.AddComponentParameter(9, "CellTemplate", (RenderFragment<CellContext<PersonalAccessToken>>)(context => cell =>
            {
                cell.OpenElement(10, "div");
                cell.AddAttribute(11, "class", "d-flex flex-wrap gap-1");
                // Scopes are stored as one comma-separated string. Splitting with
                // RemoveEmptyEntries and TrimEntries turns "admin, tags:write,," into the two
                // chips admin and tags:write.
                foreach (var scope in context.Item.Scopes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    cell.OpenComponent<MudChip<string>>(12);
                    cell.AddComponentParameter(13, "Size", Size.Small);
                    cell.AddComponentParameter(14, "Color", ScopeColor(scope));
                    cell.AddAttribute(15, "ChildContent", (RenderFragment)(t => t.AddContent(16, scope)));
                    cell.CloseComponent();
                }
                cell.CloseElement();
            }));
            cols.CloseComponent();

            cols.OpenComponent<TemplateColumn<PersonalAccessToken>>(17);
            cols.AddComponentParameter(18, "Title", "Fair-Use");
            // When FairUseApplies is true the chip is default-coloured and reads Aktiv. When it is
            // false the chip is success-coloured and reads Exempt, each with its own tooltip.
            cols.AddComponentParameter(19, "CellTemplate", (RenderFragment<CellContext<PersonalAccessToken>>)(context => cell =>
            {
                cell.OpenComponent<MudTooltip>(20);
                cell.AddComponentParameter(21, "Text", context.Item.FairUseApplies ? "Contributor-Score wird geprüft" : "Dauerhaft ausgenommen");
                cell.AddComponentParameter(22, "Placement", Placement.Start);
                cell.AddComponentParameter(23, "Arrow", true);
                cell.AddAttribute(24, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<MudChip<string>>(25);
                    tip.AddComponentParameter(26, "Size", Size.Small);
                    tip.AddComponentParameter(27, "Color", context.Item.FairUseApplies ? Color.Default : Color.Success);
                    tip.AddAttribute(28, "ChildContent", (RenderFragment)(t => t.AddContent(29, context.Item.FairUseApplies ? "Aktiv" : "Exempt")));
                    tip.CloseComponent();
                }));
                cell.CloseComponent();
            }));
            cols.CloseComponent();

            cols.OpenComponent<TemplateColumn<PersonalAccessToken>>(30);
            cols.AddComponentParameter(31, "Title", L["Col_Expiry"].Value);
            cols.AddComponentParameter(32, "CellTemplate", (RenderFragment<CellContext<PersonalAccessToken>>)(context => cell =>
                cell.AddContent(33, context.Item.ExpiresAt.HasValue ? context.Item.ExpiresAt.Value.ToString("d") : "—")));
            cols.CloseComponent();

            cols.OpenComponent<TemplateColumn<PersonalAccessToken>>(34);
            cols.AddComponentParameter(35, "Title", L["Col_LastUsed"].Value);
            cols.AddComponentParameter(36, "CellTemplate", (RenderFragment<CellContext<PersonalAccessToken>>)(context => cell =>
                cell.AddContent(37, context.Item.LastUsedAt.HasValue ? context.Item.LastUsedAt.Value.ToString("g") : "—")));
            cols.CloseComponent();

            cols.OpenComponent<PropertyColumn<PersonalAccessToken, DateTime>>(38);
            cols.AddComponentParameter(39, "Property", (Expression<Func<PersonalAccessToken, DateTime>>)(x => x.CreatedAt));
            cols.AddComponentParameter(40, "Title", L["Col_Created"].Value);
            cols.AddComponentParameter(41, "Format", "d");
            cols.CloseComponent();

            cols.OpenComponent<TemplateColumn<PersonalAccessToken>>(42);
            cols.AddComponentParameter(43, "Title", "");
            cols.AddComponentParameter(44, "CellTemplate", (RenderFragment<CellContext<PersonalAccessToken>>)(context => cell =>
            {
                cell.OpenComponent<MudButton>(45);
                cell.AddComponentParameter(46, "Variant", Variant.Outlined);
                cell.AddComponentParameter(47, "Color", Color.Error);
                cell.AddComponentParameter(48, "Size", Size.Small);
                cell.AddComponentParameter(49, "StartIcon", Icons.Material.Filled.Block);
                // Does not revoke. It remembers the row and opens the dialog, and RevokeAsync
                // later acts on _revokeTarget.
                cell.AddComponentParameter(50, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    {
                        _revokeTarget = context.Item;
                        _revokeDialogOpen = true;
                    }));
                cell.AddAttribute(51, "ChildContent", (RenderFragment)(t => t.AddContent(52, L["Btn_Revoke"].Value)));
                cell.CloseComponent();
            }));
            cols.CloseComponent();
        }));
        b.CloseComponent();
    };

    /// <summary>
    /// The revoke confirmation. Cancel clears the selection, and the confirm button calls
    /// RevokeAsync.
    /// </summary>
    private RenderFragment RevokeDialog => b =>
    {
        b.OpenComponent<MudDialog>(0);
        b.AddComponentParameter(1, "Visible", _revokeDialogOpen);
        // Keeps the flag in step when the dialog closes itself. Only the flag changes here, and
        // _revokeTarget is overwritten the next time a row's button is pressed.
        b.AddComponentParameter(2, "VisibleChanged",
            EventCallback.Factory.Create<bool>(this, v => _revokeDialogOpen = v));
        b.AddAttribute(3, "TitleContent", (RenderFragment)(t => t.AddContent(4, L["ApiKeys_RevokeTitle"].Value)));
        b.AddAttribute(5, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(6);
            content.AddAttribute(7, "ChildContent", (RenderFragment)(t =>
            {
                t.AddContent(8, L["Col_Name"].Value);
                t.AddContent(9, ": ");
                t.OpenElement(10, "strong");
                // The null-conditional is needed because the dialog is rendered while no row is
                // selected.
                t.AddContent(11, _revokeTarget?.Name);
                t.CloseElement();
            }));
            content.CloseComponent();
        }));
        b.AddAttribute(12, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(13);
            actions.AddComponentParameter(14, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    // Cancel clears both fields, so a later confirm with no new selection finds no
                    // target and does nothing.
                    _revokeDialogOpen = false;
                    _revokeTarget = null;
                }));
            actions.AddAttribute(15, "ChildContent", (RenderFragment)(t => t.AddContent(16, L["Btn_Cancel"].Value)));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(17);
            actions.AddComponentParameter(18, "Variant", Variant.Filled);
            actions.AddComponentParameter(19, "Color", Color.Error);
            actions.AddComponentParameter(20, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, RevokeAsync));
            actions.AddAttribute(21, "ChildContent", (RenderFragment)(t => t.AddContent(22, L["Btn_Revoke"].Value)));
            actions.CloseComponent();
        }));
        b.CloseComponent();
    };

    /// <summary>
    /// Scopes are read before the list is loaded, so _callerScopes is set before any creation can
    /// be started.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var authState = await AuthState.GetAuthenticationStateAsync();
        // Every claim of type "scope" contributes one entry. The Select is deferred and is
        // evaluated when the command's consumer enumerates it.
        _callerScopes = authState.User.FindAll("scope").Select(c => c.Value);
        await LoadAsync();
    }

    /// <summary>
    /// The finally block ends the loading state even when ListAsync throws. The exception still
    /// reaches the caller, where CreateAsync and RevokeAsync show it in their error snackbar.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        try { _pats = await PatSvc.ListAsync(); }
        finally { _loading = false; }
    }

    /// <summary>
    /// Creates a key from the form fields. On success it reveals the plain key, resets the form and
    /// reloads the list. Any exception is shown as an error snackbar.
    /// </summary>
    private async Task CreateAsync()
    {
        // Returns without any message when the trimmed name would be empty or no scope is
        // selected.
        if (string.IsNullOrWhiteSpace(_newName) || _selectedScopes.Count == 0) return;
        _saving = true;
        // Hides the alert for any previous key while the new request runs.
        _newPlainKey = string.Empty;
        try
        {
            // The first tuple element is discarded and the second is the plain key. SpecifyKind
            // changes only the Kind: a picked midnight stays midnight, now marked UTC, with no
            // offset applied.
            var (_, key) = await PatSvc.CreateAsync(new CreatePatCommand(
                _newName.Trim(),
                _selectedScopes.ToList(),
                _expiry.HasValue ? DateTime.SpecifyKind(_expiry.Value, DateTimeKind.Utc) : null,
                _callerScopes,
                _newFairUseApplies));
            // These fields are reset only after the service call succeeds. If it throws, the
            // inputs are kept for a retry.
            _newPlainKey = key;
            _newName = string.Empty;
            _selectedScopes = new HashSet<string>();
            _expiry = null;
            _newFairUseApplies = true;
            Snackbar.Add(L["Msg_ApiKeyCreated"], Severity.Success);
            // If this reload throws, the key has already been created and revealed, yet the catch
            // still shows an error message.
            await LoadAsync();
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _saving = false; }
    }

    /// <summary>
    /// Revokes the row chosen in the grid. It closes the dialog first, then calls the service and
    /// reloads the list.
    /// </summary>
    private async Task RevokeAsync()
    {
        if (_revokeTarget is null) return;
        // The id is captured first because the target is cleared on the next lines to close the
        // dialog.
        var id = _revokeTarget.Id;
        _revokeDialogOpen = false;
        _revokeTarget = null;
        // Shares the flag with creation, so the create button stays disabled until the revoke
        // finishes.
        _saving = true;
        try
        {
            await PatSvc.RevokeAsync(id);
            Snackbar.Add(L["Msg_ApiKeyRevoked"], Severity.Success);
            await LoadAsync();
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _saving = false; }
    }

    /// <summary>
    /// Picks a chip colour per scope. "admin" is Error, names starting with "insights" such as
    /// "insights:query" are Secondary, names starting with "episodes" are Primary, and others such
    /// as "tags:write" use Default.
    /// </summary>
    private static Color ScopeColor(string scope) => scope switch
    {
        "admin" => Color.Error,
        var s when s.StartsWith("insights") => Color.Secondary,
        var s when s.StartsWith("episodes") => Color.Primary,
        _ => Color.Default,
    };
}
