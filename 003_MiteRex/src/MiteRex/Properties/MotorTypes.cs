/*
 * Lists four motor kinds; their values follow declaration order from zero.
 */
namespace MiteRex.Properties
{
    public enum MotorTypes
    {
        CoolMuscleMotorTwoAxis,
        FaulHaberMotorTwoAxis,
        SaturnMotors,
        IndigoXYControllerTwoAxis
    }
}
