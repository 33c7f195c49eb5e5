/*
 * Checks the experiment class's device check, which fills a status dictionary keyed by device name
 * and sets an overall flag passed by ref. A rig whose Z encoder, turret changer and filter
 * controller are set up on simulation types is the ready baseline. Each failing case starts from a
 * fresh baseline, spoils one device, and then checks that only that device's entry changes.
 */
using System;
using MiteRex.HighLevelDeviceControl;
using Xunit;
using Check = MiteRex.Experiment.Experiment;

namespace MiteRex.Tests
{
    public class CheckDevicesTests
    {
        /// <summary>
        /// Asks for every optional device, so none is skipped from the check.
        /// </summary>
        private static readonly Check.DeviceUseCollection All = new Check.DeviceUseCollection { XYStage = true, ZEncoder = true, FilterWheel = true, Focus = true, TurretChanger = true };

        /// <summary>
        /// Starts from the rig's own devices and sets up the three that the rig leaves
        /// uninitialised. The same id string is passed by ref to each Init call.
        /// </summary>
        private static Rig Ready()
        {
            var rig = new Rig();
            string id = "";
            rig.Devices.ZEncoder.Init(ref id, "", ZEncoder.ZEncoderTypes.Simulation);
            rig.Devices.TurretChanger.Init(ref id, "", TurretChanger.ChangerType.SIMULATION);
            rig.Devices.FilterController.Init(new DualFilter.FilterSpec(true), new DualFilter.FilterSpec(true), ref id);
            return rig;
        }

        [Fact]
        public void EveryDeviceReadyReportsOk()
        {
            bool ok = false;

            // The flag starts false, so a passing assertion shows that the check itself set it.
            var status = Check.CheckDevices(Ready().Devices, All, ref ok);

            Assert.True(ok);
            // Nine entries, one for each device checked on this rig, all Ok.
            Assert.Equal(9, status.Count);
            Assert.All(status.Values, s => Assert.Equal(Check.DeviceReturnStatus.Ok, s));
        }

        [Fact]
        public void AMissingUnconnectedOrUnhomedDeviceAloneFailsTheCheck()
        {
            string id = "";
            // Each case gives the key it expects to fail, the status expected there, and how to
            // spoil the device. The XY stage is removed, the camera is never opened, the Z encoder
            // is never initialised, or the X stage is initialised without an origin search.
            var cases = new (string device, Check.DeviceReturnStatus expected, Action<Properties.ExperimentDeviceProperties> spoil)[]
            {
                ("XY Stage", Check.DeviceReturnStatus.NotConnected, d => d.XYStage = null),
                ("Camera", Check.DeviceReturnStatus.NotConnected, d => d.Camera = new CameraLib.BaslerCamera()),
                ("Z Encoder", Check.DeviceReturnStatus.NotConnected, d => d.ZEncoder = new ZEncoder()),
                ("X Stage", Check.DeviceReturnStatus.OriginSearchRequired, d => { d.XStage = new XStage(); d.XStage.Init(Properties.MotorTypes.SaturnMotors, ref id, "", 1); }),
            };
            foreach (var c in cases)
            {
                // A fresh rig for each case, so a device spoiled in one case cannot carry over to
                // the next.
                var devices = Ready().Devices;
                c.spoil(devices);
                // The flag starts true, so the assertion shows the check clears it for a single
                // bad device.
                bool ok = true;

                var status = Check.CheckDevices(devices, All, ref ok);

                Assert.False(ok, c.device);
                Assert.Equal(c.expected, status[c.device]);
                // The Z stage still reads Ok, so one bad device does not mark the others.
                Assert.Equal(Check.DeviceReturnStatus.Ok, status["Z Stage"]);
            }
        }
    }
}
