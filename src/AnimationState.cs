/*
 * Declares four animation states, two frozen and two not frozen.
 */
namespace Calvavex.CameraSuite 
{
    public enum AnimationState
    {
        FrozenAction,
        FrozenIdle,
        StandingStill,
        Action
    }
}
