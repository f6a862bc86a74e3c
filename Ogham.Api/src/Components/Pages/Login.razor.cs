/*
 * Renders the login page under LoginLayout. The page asks only for an API key and sends it in a
 * plain HTML form that the browser POSTs to /ui/do-login as an ordinary request, so this component
 * handles no submit event and keeps no key in memory. Its only state is whether to show an error
 * alert. That flag is derived once in OnInitialized from the error query parameter, so a redirect
 * back here with error=1 makes the next render include the alert above the form.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using MudBlazor;
using Ogham.Api.Components.Layout;

namespace Ogham.Api.Components.Pages;

[Route("/ui/login")]
[Layout(typeof(LoginLayout))]
public class Login : ComponentBase
{
    /// <summary>
    /// Decides whether the error alert is rendered; set only in OnInitialized.
    /// </summary>
    private bool _showError;
    
    /// <summary>
    /// Bound from the query string parameter of the same name, for example error=1 in
    /// /ui/login?error=1; it is null when the parameter is absent.
    /// </summary>
    [SupplyParameterFromQuery]
    private string? error { get; set; }

    [Inject]
    private IStringLocalizer<SharedResources> L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "Ogham – ");
            title.AddContent(3, L["Login_Title"].Value);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\r\n\r\n");

        builder.OpenComponent<MudCard>(5);
        builder.AddComponentParameter(6, "Elevation", 4);
        builder.AddComponentParameter(7, "Class", "pa-6");
        // Caps the card at 420px while letting it shrink to the full width on narrow screens.
        builder.AddComponentParameter(8, "Style", "width:100%; max-width:420px;");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudCardContent>(10);
            card.AddAttribute(11, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(12, "div");
                content.AddAttribute(13, "class", "d-flex flex-column align-center mb-1");
                content.OpenComponent<OghamLogo>(14);
                content.AddComponentParameter(15, "Size", 64);
                content.AddComponentParameter(16, "Class", "mb-3");
                content.CloseComponent();
                content.AddMarkupContent(17, "\r\n            ");
                content.OpenComponent<MudText>(18);
                content.AddComponentParameter(19, "Typo", Typo.h4);
                content.AddAttribute(20, "ChildContent", (RenderFragment)(heading =>
                    heading.AddContent(21, "Ogham")));
                content.CloseComponent();
                content.CloseElement();
                content.AddMarkupContent(22, "\r\n        ");

                content.OpenComponent<MudText>(23);
                content.AddComponentParameter(24, "Typo", Typo.subtitle2);
                content.AddComponentParameter(25, "Align", Align.Center);
                content.AddComponentParameter(26, "Color", Color.Secondary);
                content.AddComponentParameter(27, "Class", "mb-6");
                content.AddAttribute(28, "ChildContent", (RenderFragment)(subtitle =>
                    subtitle.AddContent(29, L["Login_Subtitle"].Value)));
                content.CloseComponent();

                // The alert keeps its own fixed sequence numbers, so the renderer can tell whether
                // it was added or removed between renders without disturbing the form frames that
                // follow.
                if (_showError)
                {
                    content.OpenComponent<MudAlert>(30);
                    content.AddComponentParameter(31, "Severity", Severity.Error);
                    content.AddComponentParameter(32, "Class", "mb-4");
                    content.AddAttribute(33, "ChildContent", (RenderFragment)(alert =>
                        alert.AddContent(34, L["Login_Error"].Value)));
                    content.CloseComponent();
                }

                // A native form rather than a Blazor-bound one: submitting performs a full browser
                // POST to /ui/do-login, so the page reloads and any login outcome arrives through
                // that endpoint's response.
                content.OpenElement(35, "form");
                content.AddAttribute(36, "method", "post");
                content.AddAttribute(37, "action", "/ui/do-login");

                content.OpenElement(38, "div");
                content.AddAttribute(39, "class", "mb-4");
                content.OpenElement(40, "label");
                content.AddAttribute(41, "for", "apiKey");
                content.AddAttribute(42, "style", "display:block; margin-bottom:4px; font-size:.875rem;");
                content.AddContent(43, L["Login_ApiKey"].Value);
                content.CloseElement();
                content.AddMarkupContent(44, "\r\n                ");
                content.OpenElement(45, "input");
                content.AddAttribute(46, "id", "apiKey");
                // The name attribute is the key under which the POST body carries the entered
                // value, so it must match what the /ui/do-login handler reads.
                content.AddAttribute(47, "name", "apiKey");
                // Password type masks the key on screen like a password.
                content.AddAttribute(48, "type", "password");
                // A valueless required attribute makes the browser refuse to submit an empty field
                // before any request is sent.
                content.AddAttribute(49, "required");
                content.AddAttribute(50, "style", "width:100%; padding:12px; border:1px solid #ccc; border-radius:4px; font-size:1rem; box-sizing:border-box;");
                content.AddAttribute(51, "placeholder", L["Login_ApiKey"].Value + "…");
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(52, "\r\n            ");

                content.OpenComponent<MudButton>(53);
                // Submit type makes the button post the enclosing form natively, in place of a
                // click handler.
                content.AddComponentParameter(54, "ButtonType", ButtonType.Submit);
                content.AddComponentParameter(55, "Variant", Variant.Filled);
                content.AddComponentParameter(56, "Color", Color.Primary);
                content.AddComponentParameter(57, "FullWidth", true);
                content.AddComponentParameter(58, "Size", Size.Large);
                content.AddAttribute(59, "ChildContent", (RenderFragment)(button =>
                    button.AddContent(60, L["Login_Submit"].Value)));
                content.CloseComponent();

                content.CloseElement();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Only the exact string "1" shows the alert: /ui/login?error=1 does, while ?error=true,
        // ?error= or no parameter leave it hidden. It is evaluated once per component instance,
        // not on every parameter update.
        _showError = error == "1";
    }

}
