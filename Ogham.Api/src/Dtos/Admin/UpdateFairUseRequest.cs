/*
 * Body carrying the single fair-use flag an admin sets.
 */
namespace Ogham.Api.Dtos.Admin;

public sealed class UpdateFairUseRequest
{
    public bool FairUseApplies { get; set; }
}
