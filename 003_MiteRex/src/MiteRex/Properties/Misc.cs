/*
 * Holds timing values and option flags for image capture. The timings are a wait before a shot, a
 * wait after it, and a pre-capture wait for the case with no peripherals. The flags switch
 * time-saving approach, reversed XY pattern, stitch attempts and fast Z.
 */
using System.Xml.Serialization;


namespace MiteRex.Properties
{
    public class Misc
    {

        /// <summary>
        /// This is the only constructor, and it assigns all seven fields. The initial values
        /// written on the field declarations below are therefore always replaced by the arguments.
        /// </summary>
        public Misc(double BeforeShotWaitTime, double AfterShotWaitTime, bool TimeSaveApproach, bool TimeSaveXYPatternReverse, bool AttemptStitch, bool FastZ, double WaitIntervalPreCaptureNoPeripherals)
        {

            this.BeforeShotWaitTime = BeforeShotWaitTime;
            this.AfterShotWaitTime = AfterShotWaitTime;
            this.TimeSaveApproach = TimeSaveApproach;
            this.TimeSaveXYPatternReverse = TimeSaveXYPatternReverse;
            this.AttemptStitch = AttemptStitch;
            this.FastZ = FastZ;
            this.WaitIntervalPreCaptureNoPeripherals = WaitIntervalPreCaptureNoPeripherals;
        }

        public double BeforeShotWaitTime = 0.1;
        public double AfterShotWaitTime = 0.1;
        public bool TimeSaveApproach = false;
        public bool TimeSaveXYPatternReverse = false;
        public bool AttemptStitch = false;
        public bool FastZ = false;
        public double WaitIntervalPreCaptureNoPeripherals = 0;
    }
}
