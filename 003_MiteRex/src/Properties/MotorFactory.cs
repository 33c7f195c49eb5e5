namespace MiteRex.Properties
{
    public enum MotorTypes
    {
        CoolMuscle,
        Faulhauber,
        Simulation,
        Indigo
    }
}
