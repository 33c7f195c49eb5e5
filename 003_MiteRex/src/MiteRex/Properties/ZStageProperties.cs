/*
 * Holds Z stage settings and state: step size, serial port name, velocity, height limit, step and
 * real positions, and a connection flag.
 */
using System.Xml.Serialization;

namespace MiteRex.Properties
{
    public class ZStageProperties
    {
        public ZStageProperties(decimal stepsize, string COMPORT)
        {
            ZStepSize = stepsize;
            ComPort = COMPORT;

        }

        /// <summary>
        /// Can be set only from code inside this assembly.
        /// </summary>
        public int Velocity { get; internal set; }
        public double MaxZHeight = 30;
        public decimal[] ExperimentPrepareMoveSize = new decimal[2];
        public int StepPosition = 0;
        public decimal RealPosition = 0;
        public decimal ZStepSize;

        public bool isConnected = false;
        /// <summary>
        /// Readonly, so only the constructor can set it.
        /// </summary>
        public readonly string ComPort;
    }
}
