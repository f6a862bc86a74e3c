/*
 * Renders a MudBlazor card that stacks an icon, a large value and a small caption label, building
 * the component tree by hand in BuildRenderTree instead of Razor markup. The icon and the value
 * share the Color parameter, while the label is always drawn in the Secondary color.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using Ogham.Api.Components.Pages;
namespace Ogham.Api.Components.Pages;
public class StatCard : ComponentBase
{
    /// <summary>
    /// EditorRequired only produces a build-time warning, so a label left unset renders as an empty
    /// caption.
    /// </summary>
    [Parameter, EditorRequired] public string Label { get; set; } = string.Empty;
    [Parameter, EditorRequired] public string Value { get; set; } = string.Empty;
    /// <summary>
    /// Path(s) SVG de l'icône (passés à MudIcon).
    /// </summary>
    [Parameter] public string Icon { get; set; } = Icons.Material.Filled.Info;
    [Parameter] public Color Color { get; set; } = Color.Default;

    /// <summary>
    /// Sequence numbers 0 to 23 are fixed per source position so Blazor's diff can match frames
    /// across renders; a structural change should keep every number unique and never reuse one for
    /// a different frame.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudCard>(0);
        builder.AddComponentParameter(1, nameof(MudCard.Elevation), 2);
        builder.AddComponentParameter(2, nameof(MudCard.Class), "text-center pa-3");
        // The card fills its container's height rather than sizing to its content.
        builder.AddComponentParameter(3, nameof(MudCard.Style), "height:100%;");
        builder.AddAttribute(4, nameof(MudCard.ChildContent), (RenderFragment)(card =>
        {
            card.OpenComponent<MudCardContent>(5);
            card.AddAttribute(6, nameof(MudCardContent.ChildContent), (RenderFragment)(content =>
            {
                content.OpenComponent<MudIcon>(7);
                content.AddComponentParameter(8, nameof(MudIcon.Icon), Icon);
                content.AddComponentParameter(9, nameof(MudIcon.Color), Color);
                content.AddComponentParameter(10, nameof(MudIcon.Size), Size.Large);
                content.AddComponentParameter(11, nameof(MudIcon.Class), "mb-1");
                content.CloseComponent();
                // This whitespace sits between the icon and the value text.
                content.AddMarkupContent(12, "\r\n        ");

                content.OpenComponent<MudText>(13);
                content.AddComponentParameter(14, nameof(MudText.Typo), Typo.h4);
                content.AddComponentParameter(15, nameof(MudText.Color), Color);
                // Value is added as text content, so it is HTML-encoded rather than interpreted as
                // markup.
                content.AddAttribute(16, nameof(MudText.ChildContent), (RenderFragment)(text => text.AddContent(17, Value)));
                content.CloseComponent();
                content.AddMarkupContent(18, "\r\n        ");

                content.OpenComponent<MudText>(19);
                content.AddComponentParameter(20, nameof(MudText.Typo), Typo.caption);
                // The label's color stays Secondary whatever the Color parameter is.
                content.AddComponentParameter(21, nameof(MudText.Color), Color.Secondary);
                content.AddAttribute(22, nameof(MudText.ChildContent), (RenderFragment)(text => text.AddContent(23, Label)));
                content.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
