/*
 * Progress of an episode's distillation; new episodes default to Pending.
 */
namespace Ogham.Domain.Enums;

public enum DistillationStatus
{
    Pending,
    Processing,
    Done
}
