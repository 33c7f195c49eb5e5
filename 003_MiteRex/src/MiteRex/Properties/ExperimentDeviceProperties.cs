/*
 * Groups everything an experiment runs with into one object: the stages, encoder, GPIO, filter,
 * turret, camera, focus and stitcher controllers, plus the optical, miscellaneous and timeout
 * settings. The full constructor wires them in one call; the empty one lets callers fill the
 * fields later.
 */
using MiteRex.HighLevelDeviceControl;
using MiteRex.HighLevelDeviceControl.Stitcher;
using System.Xml.Serialization;

namespace MiteRex.Properties
{
    public class ExperimentDeviceProperties
    {

        /// <summary>
        /// Assigns each argument to the field of the same role. For the class types shown here,
        /// such as RealTimeStitcher, Misc, OpticalProperties and TimeoutSettings, the caller's
        /// instances are shared, not copied.
        /// </summary>
        public ExperimentDeviceProperties(ZStage zStage, XStage xStage, GPIOControl gPIOControl, ZEncoder zEncoder, XYStage xYStage, DualFilter filterController, TurretChanger turretChanger, RealTimeStitcher stitcher, CameraLib.Camera camera, OptoFocus optoFocus, OpticalProperties opticalProperties, Misc misc, TimeoutSettings timeoutSettings)
        {
            ZStage = zStage;
            XStage = xStage;
            GPIOControl = gPIOControl;
            ZEncoder = zEncoder;
            XYStage = xYStage;
            FilterController = filterController;
            TurretChanger = turretChanger;
            this.Stitcher = stitcher;
            Camera = camera;
            OptoFocus = optoFocus;
            OpticalProperties = opticalProperties;
            this.Misc = misc;
            TimeoutSettings = timeoutSettings;
        }

        /// <summary>
        /// Leaves every field at its default, so class-typed fields such as Misc and
        /// TimeoutSettings stay null until they are assigned.
        /// </summary>
        public ExperimentDeviceProperties()
        {
        }

        public ZStage ZStage;
        public XStage XStage;
        public GPIOControl GPIOControl;
        public ZEncoder ZEncoder;
        public XYStage XYStage;
        public DualFilter FilterController;
        public TurretChanger TurretChanger;
        public RealTimeStitcher Stitcher;
        public CameraLib.Camera Camera;
        public OptoFocus OptoFocus;
        public OpticalProperties OpticalProperties;

        public Misc Misc;
        public TimeoutSettings TimeoutSettings;

      
    }
}
