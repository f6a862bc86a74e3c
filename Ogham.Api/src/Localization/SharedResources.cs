namespace Ogham.Api.Localization;

/// <summary>Marker class for the shared UI strings in SharedResources.resx, used as IStringLocalizer&lt;SharedResources&gt;.</summary>
public class SharedResources { }
