/*
 * Renders the routed license page. OnInitialized loads the app's own LICENSE and third-party
 * notices text files into two fields before the first render. BuildRenderTree then lays out a page
 * title, a heading with the logo, an info alert and two expansion panels that show those texts as
 * preformatted blocks. Render-tree sequence numbers are fixed literals, one per call site, which
 * the renderer uses to match frames between renders, so keep them constant rather than computed.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Ogham.Api.Components.Pages;

[Route("/ui/license")]
public class License : ComponentBase
{
    /// <summary>
    /// pre-wrap keeps the line breaks of the text files but wraps long lines, and break-word splits
    /// unbroken tokens such as long URLs, so the panels do not scroll sideways.
    /// </summary>
    private const string PreStyle = "margin:0;font-size:0.8rem;white-space:pre-wrap;word-break:break-word";

    [Inject]
    private IStringLocalizer<SharedResources> L { get; set; } = null!;

    /// <summary>
    /// Set once in OnInitialized to the file text or the localized not-found message; the empty
    /// default is what renders if that never runs.
    /// </summary>
    private string _licenseText = string.Empty;
    private string _thirdPartyText = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The tab title is the localized page name followed by a constant suffix, added as markup
        // because it is a fixed literal.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["License_Title"].Value);
            title.AddMarkupContent(3, " – Ogham");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\r\n\r\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "d-flex align-center mb-4");
        builder.AddAttribute(7, "style", "gap:12px;");
        builder.OpenComponent<OghamLogo>(8);
        builder.AddComponentParameter(9, "Size", 40);
        builder.CloseComponent();
        builder.AddMarkupContent(10, "\r\n    ");
        builder.OpenComponent<MudText>(11);
        builder.AddComponentParameter(12, "Typo", Typo.h4);
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(heading =>
            heading.AddContent(14, L["License_Title"].Value)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n\r\n");

        builder.OpenComponent<MudAlert>(16);
        builder.AddComponentParameter(17, "Severity", Severity.Info);
        builder.AddComponentParameter(18, "Class", "mb-4");
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(alert =>
            alert.AddContent(20, L["License_Summary"].Value)));
        builder.CloseComponent();
        builder.AddMarkupContent(21, "\r\n\r\n");

        // MultiExpansion lets both panels stay open at once instead of one collapsing when the
        // other opens.
        builder.OpenComponent<MudExpansionPanels>(22);
        builder.AddComponentParameter(23, "MultiExpansion", true);
        builder.AddAttribute(24, "ChildContent", (RenderFragment)(panels =>
        {
            panels.OpenComponent<MudExpansionPanel>(25);
            panels.AddComponentParameter(26, "Text", L["License_Apache"].Value);
            // Only the project license starts expanded; the third-party notices panel starts
            // collapsed.
            panels.AddComponentParameter(27, "Expanded", true);
            panels.AddAttribute(28, "ChildContent", (RenderFragment)(panel =>
            {
                panel.OpenElement(29, "pre");
                panel.AddAttribute(30, "style", PreStyle);
                panel.AddContent(31, _licenseText);
                panel.CloseElement();
            }));
            panels.CloseComponent();
            panels.AddMarkupContent(32, "\r\n    ");

            panels.OpenComponent<MudExpansionPanel>(33);
            panels.AddComponentParameter(34, "Text", L["License_ThirdParty"].Value);
            panels.AddAttribute(35, "ChildContent", (RenderFragment)(panel =>
            {
                panel.OpenElement(36, "pre");
                panel.AddAttribute(37, "style", PreStyle);
                panel.AddContent(38, _thirdPartyText);
                panel.CloseElement();
            }));
            panels.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Both files are read from the application's base directory, so they must be deployed next
        // to the binaries for real text to appear.
        _licenseText = ReadOrFallback("LICENSE");
        _thirdPartyText = ReadOrFallback("THIRD-PARTY-NOTICES.md");
    }

    /// <summary>
    /// Returns the whole file text, or the localized not-found message when the file is absent or
    /// reading throws for any reason, so the page always has something to show.
    /// </summary>
    private string ReadOrFallback(string fileName)
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, fileName);
            return File.Exists(path) ? File.ReadAllText(path) : L["License_NotFound"].Value;
        }
        catch
        {
            return L["License_NotFound"].Value;
        }
    }
}
