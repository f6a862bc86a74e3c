/*
 * Returns a tag's id, value and optional half-life in days.
 */
namespace Ogham.Api.Dtos.Admin;

public sealed class TagResponse
{
    public Guid Id { get; set; }
    public string Value { get; set; } = string.Empty;
    public int? HalfLifeDays { get; set; }
}
