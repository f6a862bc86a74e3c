namespace Ogham.Api.Dtos.Admin;

public sealed class UpsertTagRequest
{
    public string Value { get; set; } = string.Empty;

    /// <summary>
    /// Half-life for this tag in days.
    /// </summary>
    public int? HalfLifeDays { get; set; }
}
