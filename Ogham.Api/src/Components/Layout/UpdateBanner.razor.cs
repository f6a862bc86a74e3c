/*
 * Renders an informational alert when the update service reports an update and the user has not
 * hidden it in this component instance. The alert shows the latest and current versions and offers
 * download and release-notes links when those URLs are present. "Later" hides the alert only for
 * this component's lifetime. "Skip" saves the latest version through the settings writer and then
 * notifies the update service. The component subscribes to the service's StateChanged event when
 * initialized and unsubscribes in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using Ogham.Api.Localization;
using Ogham.Api.Services;

namespace Ogham.Api.Components.Layout;

public class UpdateBanner : ComponentBase, IDisposable
{
    [Inject]
    private IStringLocalizer<SharedResources> L { get; set; } = default!;

    [Inject]
    private ISettingsWriterService SettingsWriter { get; set; } = default!;

    [Inject]
    private UpdateService Updates { get; set; } = default!;

    /// <summary>
    /// Held only in memory, so it resets whenever the component is created again.
    /// </summary>
    private bool _dismissedThisSession;

    private bool IsVisible =>
        Updates.UpdateAvailable && !_dismissedThisSession;

    /// <summary>
    /// When hidden, the component renders nothing at all, not an empty alert.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!IsVisible)
            return;

        // Sequence numbers are fixed per source position, including those inside the optional
        // buttons, so the renderer can diff frames when a URL appears or disappears.
        builder.OpenComponent<MudAlert>(0);
        builder.AddComponentParameter(1, "Severity", Severity.Info);
        builder.AddComponentParameter(2, "Variant", Variant.Filled);
        builder.AddComponentParameter(3, "Dense", true);
        builder.AddComponentParameter(4, "Class", "mb-3");
        builder.AddComponentParameter(5, "ShowCloseIcon", false);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)BuildAlertContent);
        builder.CloseComponent();
    }

    private void BuildAlertContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "d-flex align-center flex-wrap");
        builder.AddAttribute(9, "style", "gap:.75rem");

        builder.OpenComponent<MudIcon>(10);
        builder.AddComponentParameter(11, "Icon", Icons.Material.Filled.SystemUpdateAlt);
        builder.CloseComponent();
        builder.AddMarkupContent(12, "\n            ");

        builder.OpenElement(13, "span");
        // The localized format receives the latest version first and the current version second. A
        // null latest version is shown as an empty string.
        builder.AddContent(14, (string)L["Update_Available", Updates.LatestVersion ?? "", Updates.CurrentVersion]);
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n            ");

        builder.OpenComponent<MudSpacer>(16);
        builder.CloseComponent();

        // A null or whitespace URL removes its button entirely.
        if (!string.IsNullOrWhiteSpace(Updates.DownloadUrl))
        {
            builder.OpenComponent<MudButton>(17);
            builder.AddComponentParameter(18, "Size", Size.Small);
            builder.AddComponentParameter(19, "Variant", Variant.Filled);
            builder.AddComponentParameter(20, "Color", Color.Primary);
            builder.AddComponentParameter(21, "Href", Updates.DownloadUrl);
            builder.AddComponentParameter(22, "Target", "_blank");
            builder.AddComponentParameter(23, "StartIcon", Icons.Material.Filled.Download);
            builder.AddAttribute(24, "ChildContent",
                (RenderFragment)(b => b.AddContent(25, (string)L["Update_Download"])));
            builder.CloseComponent();
        }

        if (!string.IsNullOrWhiteSpace(Updates.ReleaseNotesUrl))
        {
            builder.OpenComponent<MudButton>(26);
            builder.AddComponentParameter(27, "Size", Size.Small);
            builder.AddComponentParameter(28, "Variant", Variant.Text);
            builder.AddComponentParameter(29, "Href", Updates.ReleaseNotesUrl);
            builder.AddComponentParameter(30, "Target", "_blank");
            builder.AddAttribute(31, "ChildContent",
                (RenderFragment)(b => b.AddContent(32, (string)L["Update_ReleaseNotes"])));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudButton>(33);
        builder.AddComponentParameter(34, "Size", Size.Small);
        builder.AddComponentParameter(35, "Variant", Variant.Text);
        // EventCallback created with this component re-renders it after the handler runs. That is
        // why Later needs no StateHasChanged.
        builder.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Later));
        builder.AddAttribute(37, "ChildContent",
            (RenderFragment)(b => b.AddContent(38, (string)L["Update_Later"])));
        builder.CloseComponent();
        builder.AddMarkupContent(39, "\n            ");

        builder.OpenComponent<MudButton>(40);
        builder.AddComponentParameter(41, "Size", Size.Small);
        builder.AddComponentParameter(42, "Variant", Variant.Text);
        // After SkipAsync completes, this callback also re-renders the component.
        builder.AddComponentParameter(43, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SkipAsync));
        builder.AddAttribute(44, "ChildContent",
            (RenderFragment)(b => b.AddContent(45, (string)L["Update_Skip"])));
        builder.CloseComponent();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        Updates.StateChanged += OnStateChanged;
    }

    /// <summary>
    /// The event may be raised outside the renderer's context, so the re-render is dispatched
    /// through InvokeAsync. The returned task is discarded.
    /// </summary>
    private void OnStateChanged()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    private void Later()
    {
        _dismissedThisSession = true;
    }

    private async Task SkipAsync()
    {
        // Without a latest version nothing is saved, but the notification is still raised.
        var version = Updates.LatestVersion;
        if (!string.IsNullOrWhiteSpace(version))
        {
            await SettingsWriter.PatchUpdateDismissedVersionAsync(version);
        }
        Updates.NotifyStateChanged();
    }

    /// <summary>
    /// Without unsubscribing, the update service would keep calling into a disposed component.
    /// </summary>
    public void Dispose()
    {
        Updates.StateChanged -= OnStateChanged;
    }
}
