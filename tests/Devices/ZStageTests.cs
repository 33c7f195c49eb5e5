/*
 * Tests ZStage for LinR256, Indigo, AZoom and a simulation reached with an empty port. Each test
 * connects at 0.001 mm per step, moves with Move or MoveMM and homes. It then checks StepPosition,
 * RealPosition and the commands or settings the device received. Moves requires a given return
 * code and one more ZInPosition. The final test runs ZCalibration against an ND280 readout driven
 * by the stage's position.
 */
using System;
using System.Linq;
using MiteRex.HighLevelDeviceControl;
using Xunit;

namespace MiteRex.Tests
{
    public class ZStageTests
    {
        /// <summary>
        /// Incremented only by the ZInPosition handler attached in Connect.
        /// </summary>
        private int inPosition;

        /// <summary>
        /// 0.001 mm per step makes 500 steps a RealPosition of 0.5. maxHeight defaults to 30 and
        /// startPosition to −1.
        /// </summary>
        private ZStage Connect(ZStage.ZType type, string port, int startPosition = -1, double maxHeight = 30)
        {
            var z = new ZStage();
            z.ZInPosition += () => inPosition++;
            string id = "";
            Assert.Equal(0, z.Init(0.001m, maxHeight, ref id, port, type, startPosition));
            Assert.True(z.CheckIfConnected());
            return z;
        }

        /// <summary>
        /// move returns Move's code: 0 succeeds and 1 means refused, as the height-limit test
        /// shows.
        /// </summary>
        private void Moves(Func<int> move, int expectedOk = 0)
        {
            int before = inPosition;
            Assert.Equal(expectedOk, move());
            Assert.True(Wait.For(() => inPosition > before), "no ZInPosition");
        }

        [Fact]
        public void LinR256StartsAtItsStartPositionMovesAndHomes()
        {
            using (var device = new Devices.LinR256(Wait.Link()))
            {
                var z = Connect(ZStage.ZType.LinR256, device.Link, startPosition: 100);
                Assert.Equal(100, z.Properties.StepPosition);
                z.SetVelocity(1000);

                Moves(() => z.Move(500, isAbsolute: true));
                z.SetCurrents(40, 60);
                // SetVelocity(1000) and SetCurrents(40, 60) arrive as the settings V, h and m.
                Assert.Equal(new[] { 1000, 40, 60 }, new[] { "V", "h", "m" }.Select(k => device.Settings[k]));
                Assert.Equal(500, z.Properties.StepPosition);
                Assert.Equal(0.5m, z.Properties.RealPosition);
                // A relative move: 500 − 200 = 300 steps.
                Moves(() => z.MoveMM(-0.2m));
                z.SetCurrents(30, 55);
                Assert.Equal(300, z.Properties.StepPosition);
                Moves(() => z.MoveMM(-0.5m)); // below 0: one home command, of the distance asked
                // The home command carries the full 0.5 mm = 500 steps, although only 300 remained
                // above 0.
                Assert.Equal(new[] { "/1Z500R" }, device.Commands.Where(c => c.StartsWith("/1Z")));
                Assert.Equal(0, z.Properties.StepPosition);
                Moves(() => z.Home(1));
                z.SetCurrents(12, 50);
                Assert.Equal(0, z.Properties.StepPosition);
                Assert.Equal(0m, z.Properties.RealPosition);
                // Skip(2) drops the two current commands sent before the test's first SetCurrents.
                // Each call then sends h followed by m.
                Assert.Equal(new[] { "/1h40R", "/1m60R", "/1h30R", "/1m55R", "/1h12R", "/1m50R" }, device.Commands.Where(c => c.StartsWith("/1h") || c.StartsWith("/1m")).Skip(2));

                string error = "";
                z.Disconnect(ref error);
                Assert.False(z.zStagePort.IsOpen);
            }
        }

        [Fact]
        public void LinR256RefusesAMoveAboveTheHeightLimit()
        {
            using (var device = new Devices.LinR256(Wait.Link()))
            {
                // With maxHeight 1 at 0.001 mm per step the limit is 1000 steps, so 1500 steps is
                // beyond it.
                var z = Connect(ZStage.ZType.LinR256, device.Link, maxHeight: 1);
                bool error = false;
                z.ZError += () => error = true;

                Assert.Equal(1, z.Move(1500, isAbsolute: true));
                Assert.True(error);
                Assert.Contains("out of range", z.ZErrorString);
                // A refused move also disconnects the stage, so the test connects a new one below.
                Assert.False(z.CheckIfConnected());

                error = false;
                z = Connect(ZStage.ZType.LinR256, device.Link, maxHeight: 1);
                z.ZError += () => error = true;
                Assert.Equal(1, z.MoveMM(1.5m, isAbsolute: true));
                Assert.True(error);
                Assert.False(z.CheckIfConnected());
                // Neither refused move sent an absolute-move command.
                Assert.DoesNotContain(device.Commands, c => c.StartsWith("/1A"));
            }
        }

        [Fact]
        public void IndigoMovesReportsInPositionAndHomes()
        {
            using (var device = new Devices.IndigoZ(Wait.Link()))
            {
                var z = Connect(ZStage.ZType.Indigo, device.Link);

                Moves(() => z.Move(300, isAbsolute: true));
                Assert.Equal(300, z.Properties.StepPosition);
                Assert.Equal(0.3m, z.Properties.RealPosition);
                Moves(() => z.Move(-100));
                Moves(() => z.MoveMM(0.05m));
                // The moves add up: 300 − 100 + 50 (0.05 mm) = 250 steps, and the device agrees.
                Assert.Equal(250, z.Properties.StepPosition);
                Assert.Equal(250, device.Z.Position);
                Moves(() => z.Home(1));
                Assert.Equal(0, z.Properties.StepPosition);
                // A 5 s move lets StopCommand arrive mid-move. ZInPosition still fires, and
                // StepPosition takes the device's rounded position.
                device.Z.MoveTime = TimeSpan.FromSeconds(5);
                Moves(() => { z.Move(1000, isAbsolute: true); z.StopCommand(); return 0; });
                Assert.True(device.Z.Position < 1000);
                Assert.Equal(Math.Round(device.Z.Position), z.Properties.StepPosition);

                z.SetVelocity(7);
                // SetVelocity on the Indigo stage sets the device's Acceleration, which the test
                // waits for.
                Assert.True(Wait.For(() => device.Acceleration == 7));
                string error = "";
                z.Disconnect(ref error);
                Assert.False(z.zStagePort.IsOpen);
            }
        }

        [Fact]
        public void IndigoNotFoundOnAPortWhereAnotherDeviceAnswers()
        {
            using (var device = new Devices.LinR256(Wait.Link()))
            {
                var z = new ZStage();
                string id = "";
                // LinR256 answers but is not an Indigo stage: Init returns 1 and the port is
                // closed.
                Assert.Equal(1, z.Init(0.001m, 30, ref id, device.Link, ZStage.ZType.Indigo));
                Assert.Contains("Z stage not found", id);
                Assert.False(z.CheckIfConnected());
                Assert.False(z.zStagePort.IsOpen);
            }
        }

        [Fact]
        public void AZoomMovesFromItsReportedPosition()
        {
            using (var device = new Devices.AZoom(Wait.Link()))
            {
                // The device starts at −40. After Init one ZInPosition fires and StepPosition
                // reads 40, the sign reversed.
                device.Z.Stop(-40);
                var z = Connect(ZStage.ZType.AZoom, device.Link);
                Assert.True(Wait.For(() => inPosition == 1));
                Assert.Equal(40, z.Properties.StepPosition);

                Moves(() => z.Move(200, isAbsolute: true));
                Assert.Equal(200, z.Properties.StepPosition);
                Moves(() => z.Move(-50));
                Assert.Equal(150, z.Properties.StepPosition);
                // Home(0.15) brings the stage from 150 steps back to 0, and the device reads 0.0
                // as well.
                Moves(() => z.Home(0.15m));
                Assert.Equal(0, z.Properties.StepPosition);
                Assert.Equal(0.0, device.Z.Position);
                string error = "";
                z.Disconnect(ref error);
            }
        }

        [Fact]
        public void SimulationMovesAndKeepsItsRealPosition()
        {
            var z = Connect(ZStage.ZType.Simulation, "");

            Moves(() => z.Move(100, isAbsolute: true));
            Moves(() => z.Move(50));
            Assert.Equal(150, z.Properties.StepPosition);
            Assert.Equal(0.15m, z.Properties.RealPosition);
            // An absolute move of 0.05 mm is 50 steps.
            Moves(() => z.MoveMM(0.05m, isAbsolute: true));
            Assert.Equal(50, z.Properties.StepPosition);
            // −0.0004 mm is −0.4 steps; 50 − 0.4 = 49.6 ends as 49.
            Moves(() => z.MoveMM(-0.0004m));
            Assert.Equal(49, z.Properties.StepPosition);
            Moves(() => z.MoveMM(0m, isAbsolute: true));
            Assert.Equal(0, z.Properties.StepPosition);
            Moves(() => z.Home(1));
            Assert.Equal(0m, z.Properties.RealPosition);
        }

        [Fact]
        public void RunZCalibrationDerivesTheDistancePerStepFromTheEncoder()
        {
            using (var stage = new Devices.IndigoZ(Wait.Link()))
            using (var readout = new Devices.ND280(Wait.Link()))
            {
                // The readout follows the stage at 0.0008 mm per step, the figure the calibration
                // must find.
                readout.ScaleMM = () => stage.Z.Position * 0.0008;
                var z = Connect(ZStage.ZType.Indigo, stage.Link);
                var encoder = new ZEncoder();
                string id = "";
                Assert.Equal(0, encoder.Init(ref id, readout.Link));
                bool done = false;

                // Two rounds of +100 and −50 leave the stage at 100 steps. The handler is attached
                // after this call and still catches CalibrationDone.
                z.RunZCalibration(encoder, new[] { 100, -50 }, 2);
                z.ZCalibration.CalibrationDone += () => done = true;

                Assert.True(Wait.For(() => done, 10000));
                Assert.Equal(0.0008m, z.ZCalibration.MMPerStep);
                Assert.Equal(100, z.Properties.StepPosition);

                // Calibrated again on the same object, against a scale that now reads 0.0005 mm per step.
                readout.ScaleMM = () => stage.Z.Position * 0.0005;
                // Refreshes the encoder's reading under the new scale before the second
                // calibration starts.
                encoder.TryGetMeasurement();
                done = false;
                // The same ZCalibration object is reused, so the CalibrationDone handler attached
                // earlier still sets done.
                z.ZCalibration.StartCalibration(new[] { 100 }, 1);
                Assert.True(Wait.For(() => done, 10000));
                Assert.Equal(0.0005m, z.ZCalibration.MMPerStep);
                z.Disconnect(ref id);
                encoder.Disconnect(ref id);
            }
        }
    }
}
