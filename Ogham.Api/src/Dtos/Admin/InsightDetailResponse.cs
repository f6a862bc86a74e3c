using Ogham.Domain.Enums;

namespace Ogham.Api.Dtos.Admin;

/// <summary>
/// Response DTO for an insight with audit log.
/// </summary>
public sealed class InsightDetailResponse : InsightResponse
{
    /// <summary>
    /// Adds the change history of the insight to the fields of InsightResponse.
    /// </summary>
    public List<AuditLogEntryDto> AuditLog { get; set; } = new();
}
