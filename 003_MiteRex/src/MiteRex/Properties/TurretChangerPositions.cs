/*
 * Turret positions are numbered from zero, so POS1 is 0 and -1 is reserved for UNDEFINED.
 */
namespace MiteRex.Properties
{
    public enum TurretChangerPositions
    {
        UNDEFINED = -1,
        POS1 = 0,
        POS2 = 1,
        POS3 = 2
    }
}
