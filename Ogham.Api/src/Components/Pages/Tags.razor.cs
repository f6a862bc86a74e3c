/*
 * Code-behind for a page that lists tags and lets the user create, edit and delete them through
 * TagSvc, reporting each outcome with a Snackbar message. Every change sets _saving, calls the
 * service and, on success, reloads the whole list with LoadAsync. On failure the exception message
 * is shown and the list is not reloaded.
 */
using System.Linq.Expressions;
using MudBlazor;
using Ogham.Domain.Entities;

namespace Ogham.Api.Components.Pages;

public partial class Tags
{
    /// <summary>
    /// Starts true so the page shows its loading state until the first fetch finishes.
    /// </summary>
    private bool _loading = true;
    private List<Tag> _tags = new();
    private string _newValue = string.Empty;
    private bool _saving;
    private int? _newHalfLife;

    // Edit dialog
    private bool _editOpen;
    private Tag? _editTarget;
    private string _editValue = string.Empty;
    private int? _editHalfLife;

    // Delete dialog
    private bool _deleteDialogOpen;
    private Tag? _deleteTarget;

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            _tags = await TagSvc.ListAsync();
        }
        finally
        {
            // Cleared in finally, so loading also ends when ListAsync throws; the exception still
            // propagates.
            _loading = false;
        }
    }

    private async Task CreateAsync()
    {
        // Blank or whitespace-only input is ignored without a message.
        if (string.IsNullOrWhiteSpace(_newValue)) return;
        _saving = true;
        try
        {
            await TagSvc.UpsertAsync(_newValue.Trim(), _newHalfLife);
            // Inputs are reset only after a successful upsert, so a failure keeps what the user
            // typed.
            _newValue = string.Empty;
            _newHalfLife = null;
            Snackbar.Add(L["Msg_TagCreated"], Severity.Success);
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

    private void StartEdit(Tag t)
    {
        _editTarget = t;
        _editValue = t.Value;
        _editHalfLife = t.HalfLifeDays;
        _editOpen = true;
    }

    private async Task SaveEditAsync()
    {
        if (_editTarget is null) return;
        // The dialog closes before the call, so on failure it is already shut.
        _editOpen = false;
        _saving = true;
        try
        {
            await TagSvc.UpdateAsync(_editTarget.Id, _editValue.Trim(), _editHalfLife);
            Snackbar.Add(L["Msg_TagUpdated"], Severity.Success);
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

    private async Task DeleteAsync()
    {
        if (_deleteTarget is null) return;
        // The id is copied because _deleteTarget is cleared before the await.
        var id = _deleteTarget.Id;
        _deleteDialogOpen = false;
        _deleteTarget = null;
        _saving = true;
        try
        {
            var ok = await TagSvc.DeleteAsync(id);
            // A false result is shown as a not-found warning, and the list is still reloaded.
            Snackbar.Add(ok ? L["Msg_TagDeleted"] : L["Msg_TagNotFound"],
                ok ? Severity.Success : Severity.Warning);
            await LoadAsync();
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException is shown as a not-deletable error, with the localized
            // text prefixed to the exception message.
            Snackbar.Add($"{L["Msg_TagNotDeletable"]}: {ex.Message}", Severity.Error);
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
}
