/*
 * Names eight facing directions, clockwise from north.
 */
namespace Iso.Common
{
    public enum PlayerAnimRot
    {
        N,
        NE,
        E,
        SE,
        S,
        SW,
        W,
        NW
    }
}
