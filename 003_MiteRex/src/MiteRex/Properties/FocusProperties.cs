/*
 * Holds small state records for several devices. These cover a focus drive's connection and
 * position within a default range of -1000 to 1000, a turret changer's position and motion flag, a
 * plain connection flag, and a controller's read type with two joystick values. Each record starts
 * disconnected.
 */
using System.Xml.Serialization;

namespace MiteRex.Properties
{
    public class FocusProperties
    {
        public bool isConnected = false;

        public int CurrentPosition = 0;
        public int MaxPosition = 1000;
        public int MinPosition = -1000;
    }
    public class TurretChangerProperties
    {

        public bool isConnected = false;
        public TurretChangerPositions CurrentPosition = TurretChangerPositions.UNDEFINED;
        public bool isMoving = false;


    }

    public class DevProperties
    {
        public bool isConnected = false;

    }

    public class ControllerProperties
    {
        public bool isConnected = false;
        public ControllerReadType CurrentReadType = ControllerReadType.XY_Stage;

        /// <summary>
        /// Two joystick axis readings, both zero at start.
        /// </summary>
        public int[] JoystickValues = new int[2] { 0, 0 };


    }
}
