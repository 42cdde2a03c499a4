/*
 * Contract for one state change applied inside a session-provided CommandContext.
 */
using DalsaRen.Application.State;

namespace DalsaRen.Application.Commands;

public interface IGameCommand
{
    void Apply(CommandContext context);
}
