using DalsaRen.Application.State;

namespace DalsaRen.Application.Commands
{
    /// <summary>
    /// Commands consult this policy, the drag UI consults it for feedback, and Rewind gates on
    /// IsGameMaster.
    /// </summary>
    public interface IPermissionPolicy
    {
        bool IsGameMaster(string actorId);
        bool CanControl(string actorId, EntityState entity);
    }
}
