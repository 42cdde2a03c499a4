/*
 * Declares a die roller whose state is captured and restored as a string.
 */
namespace DalsaRen.Core.Randomness
{
    public interface IRandomSource
    {
        int Roll(int sides);
        string CaptureState();
        void RestoreState(string state);
    }
}
