/*
 * Check phases: awaiting bane choices, then complete, with fixed numeric values.
 */
namespace DalsaRen.Application.State;

public enum CheckPhase
{
    AwaitingBaneChoices = 0,
    Complete = 1,
}
