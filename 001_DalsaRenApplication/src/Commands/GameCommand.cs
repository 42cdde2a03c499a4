using DalsaRen.Application.State;

namespace DalsaRen.Application.Commands;

public interface IGameCommand
{
    void Apply(CommandContext context);
}

public interface IPermissionPolicy
{
    bool IsGameMaster(string actorId);
    /// <summary>
    /// Control is decided per entity, so one actor may control some tokens but not others.
    /// </summary>
    bool CanControl(string actorId, EntityState entity);
}
