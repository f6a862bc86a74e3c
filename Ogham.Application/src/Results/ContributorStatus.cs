/*
 * Four contributor states: Exempt, Full, GracePeriod and Limited.
 */
namespace Ogham.Application.Results;

public enum ContributorStatus { Exempt, Full, GracePeriod, Limited }
