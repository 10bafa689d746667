/*
 * Lists five body rotation modes as plain values with no behaviour.
 */
namespace Calvavex.CameraSuite;

public enum ForceBodyRotationMode
{
    AlwaysForward,
    LockNearShoulders,
    ForceRotateAtShoulders,
    SnapRotateAtShoulders,
    RotateFreely,
}
