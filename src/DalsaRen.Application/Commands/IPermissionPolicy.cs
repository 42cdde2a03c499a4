/*
 * Answers who holds game-master authority and who may control an entity.
 */
using DalsaRen.Application.State;

namespace DalsaRen.Application.Commands
{
    public interface IPermissionPolicy
    {
        bool IsGameMaster(string actorId);
        bool CanControl(string actorId, EntityState entity);
    }
}
