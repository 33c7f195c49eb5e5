/*
 * Tests XYStage for CoolMuscle motors, the IndigoXY controller and a simulation reached with an
 * empty port. Connect attaches counters for XYinPosition and OriginSearchComplete before Init.
 * Moves wraps an action and waits for one more in-position report. Each test then checks what
 * reached the device: motor positions, registers, settings or command strings. Montage, still and
 * multi-position modes are covered only in the simulation.
 */
using System.Collections.Generic;
using System.Linq;
using MiteRex.HighLevelDeviceControl;
using MiteRex.Properties;
using Xunit;

namespace MiteRex.Tests
{
    public class XYStageTests
    {
        /// <summary>
        /// Changed only by the handlers attached in Connect and read inside Wait.For conditions.
        /// </summary>
        private int inPosition, originFound;

        /// <summary>
        /// swapMotors defaults to false; stepSize scales the positions sent to the device.
        /// </summary>
        private XYStage Connect(XYStage.XYType type, string port, decimal stepSize = 1, bool swapMotors = false)
        {
            var xy = new XYStage();
            xy.XYinPosition += () => inPosition++;
            xy.OriginSearchComplete += (s, e) => originFound++;
            string id = "";
            Assert.Equal(0, xy.Init(ref id, port, stepSize, type, swapMotors));
            Assert.True(xy.CheckIfConnected());
            return xy;
        }

        /// <summary>
        /// Snapshots the count first, so a report raised by an earlier action does not satisfy the
        /// wait.
        /// </summary>
        private void Moves(System.Action move)
        {
            int before = inPosition;
            move();
            Assert.True(Wait.For(() => inPosition > before), "no XYinPosition");
        }

        [Fact]
        public void CoolMuscleSearchesOriginMovesAndStops()
        {
            using (var motors = new Devices.CoolMuscle(Wait.Link()))
            {
                // With swapped motors and step 0.5, Move {301, 400} reaches motor 1 as 400 × 0.5 =
                // 200 and motor 2 as 301 × 0.5 = 150.5 → 150.
                var xy = Connect(XYStage.XYType.CM, motors.Link, 0.5m, swapMotors: true);
                bool error = false;
                xy.motorError += () => error = true;
                xy.SetOriginParams(50, 0);
                xy.SetMoveParameters(20, 30, 40);

                xy.OriginSearch();
                Assert.True(Wait.For(() => originFound == 1));
                // The origin search also raises XYinPosition, exactly once.
                Assert.Equal(1, inPosition);
                Assert.True(xy.isOriginComplete);
                Moves(() => xy.Move(new decimal[] { 301, 400 }));
                Assert.Equal(new double[] { 200, 150 }, motors.Motors.Select(m => m.Position));
                Assert.Equal(new[] { "50", "100", "20", "30", "40" }, new[] { "K42.1", "K43.2", "S0.1", "A0.2", "M0.1" }.Select(k => motors.Registers[k]));
                int reported = inPosition;
                // Caps motor 2 at 180. Move {400, 600} should put it at 400 × 0.5 = 200, so it
                // stops short.
                motors.Motors[1].Limit = 180;
                xy.Move(new decimal[] { 400, 600 });
                // XYinPosition must not fire within 1.5 s while one motor is short of its target,
                // even though motor 1 reached 300.
                Assert.False(Wait.For(() => inPosition > reported, 1500), "in position with motor 2 short of its target");
                Assert.Equal(new double[] { 300, 180 }, motors.Motors.Select(m => m.Position));

                // STOP raises motorError, disconnects, and leaves no motor engaged.
                xy.STOP();
                Assert.True(error);
                Assert.False(xy.CheckIfConnected());
                Assert.True(Wait.For(() => !motors.Engaged.Any(e => e)));
            }
        }

        [Fact]
        public void CoolMuscleInitAgainWhileConnectedQueriesThePositionOnce()
        {
            using (var motors = new Devices.CoolMuscle(Wait.Link()))
            {
                // Init is called again below on an already connected stage and link.
                var xy = Connect(XYStage.XYType.CM, motors.Link);
                string id = "";
                // Init closes the port and opens it again: echoes of the commands sent on closing may come back in place of the motors' ID.
                Assert.True(Wait.For(() => xy.Init(ref id, motors.Link, 1, XYStage.XYType.CM) == 0), id);
                // Gives the reopened connection time to settle before the count starts.
                System.Threading.Thread.Sleep(500);
                int before = motors.Commands.Count(c => c == "?96.1");
                System.Threading.Thread.Sleep(2000); // one query of each motor every 500 ms
                // A single polling loop gives about 4 queries of "?96.1" in 2 s. The upper bound 6
                // fails if a second loop from the first Init keeps polling, which would give about
                // 8.
                Assert.InRange(motors.Commands.Count(c => c == "?96.1") - before, 1, 6);
                xy.Disconnect(ref id);
            }
        }

        [Fact]
        public void CoolMuscleNotFoundOnAPortWhereAnotherDeviceAnswers()
        {
            using (var device = new Devices.IndigoXY(Wait.Link()))
            {
                var xy = new XYStage();
                string id = "";
                // The IndigoXY controller answers but is not a CoolMuscle, so Init returns 1.
                Assert.Equal(1, xy.Init(ref id, device.Link, 1, XYStage.XYType.CM));
                Assert.Contains("Cool muscle motors not found", id);
                Assert.False(xy.CheckIfConnected());
            }
        }

        [Fact]
        public void IndigoXYMovesInStepsOnlyAfterOriginSearchWithinRange()
        {
            using (var stage = new Devices.IndigoXY(Wait.Link()))
            {
                // Step size 2 doubles the positions sent: Move {100, 200} arrives as
                // "#Pos=200=400".
                var xy = Connect(XYStage.XYType.IndigoXY, stage.Link, stepSize: 2);
                xy.Move(new decimal[] { 100, 200 });
                xy.SetOriginParams(30, 0);
                xy.SetMoveParameters(20, 30, 0);

                xy.OriginSearch();
                Assert.True(Wait.For(() => originFound == 1));
                Assert.True(stage.OriginFound);
                // X = 20000 is beyond the range. It sends no #Pos command and raises no
                // in-position report.
                xy.Move(new decimal[] { 20000, 0 });
                Moves(() => xy.Move(new decimal[] { 100, 200 }));
                Assert.Equal(new[] { "#Pos=200=400" }, stage.Commands.Where(c => c.StartsWith("#Pos")));
                Assert.Equal(new double[] { 200, 400 }, new[] { stage.X.Position, stage.Y.Position });
                // SetOriginParams(30, 0) gives Speed.Origin 30 and Accel.Origin 20;
                // SetMoveParameters(20, 30, 0) gives Speed.Normal 20 and Accel.Normal 30.
                Assert.Equal(new[] { 30, 20, 20, 30 }, new[] { "Speed.Origin", "Accel.Origin", "Speed.Normal", "Accel.Normal" }.Select(k => stage.Settings[k]));
                string error = "";
                xy.Disconnect(ref error);
                Assert.False(xy.xyStagePort.IsOpen);
            }
        }

        [Fact]
        public void IndigoXYLocksSetsTheJoystickKeepsEepromAndResets()
        {
            using (var stage = new Devices.IndigoXY(Wait.Link()))
            {
                var xy = Connect(XYStage.XYType.IndigoXY, stage.Link);
                var buttons = new List<string>();
                var eeprom = new List<string>();
                xy.ButtonChange += (s, change) => buttons.Add(change);
                xy.EEPROMUPDATED += (s, update) => eeprom.Add(update.EEPROMTYPE + "=" + update.STATUS);

                // Each Lock call raises one ButtonChange and sets the controller's Locked flag,
                // which the test waits for.
                xy.Lock(true);
                Assert.True(Wait.For(() => buttons.Count == 1 && stage.Locked));
                xy.Lock(false);
                Assert.True(Wait.For(() => buttons.Count == 2 && !stage.Locked));
                xy.SetJoystickSpeed(5);
                xy.WriteEEPROM(XYStage.EEPROMTYPE.ZMODE, 1);
                xy.WriteEEPROM(XYStage.EEPROMTYPE.ALARM, 1);
                xy.WriteEEPROM(XYStage.EEPROMTYPE.RESTRICTED, 1);
                // The writes and this read together yield exactly four updates as TYPE=STATUS.
                // AXIS was never written and reads 0.
                xy.GetEEPROM();
                Assert.True(Wait.For(() => eeprom.Count == 4));
                Assert.Equal(new[] { "ALARM=1", "AXIS=0", "RESTRICTED=1", "ZMODE=1" }, eeprom);
                Assert.Equal(5, stage.JoystickSpeed);

                xy.OriginSearch();
                Assert.True(Wait.For(() => stage.OriginFound));
                // ResetController clears the origin the controller had found.
                xy.ResetController();
                Assert.True(Wait.For(() => !stage.OriginFound));
                string error = "";
                xy.Disconnect(ref error);
            }
        }

        [Fact]
        public void SimulationMovesThroughMontageStillAndMultiPositions()
        {
            var xy = Connect(XYStage.XYType.Simulation, "");
            Moves(() => xy.OriginSearch());
            Assert.True(xy.isOriginComplete);

            // A 2 × 3 grid from {100, 200} with steps {10, 5} gives 6 positions. The asserted
            // values fit X = 100 + 10 × (i / 3) and Y = 200 + 5 × (i % 3); for example, i = 4
            // gives {110, 205}.
            xy.CalculateMontagePositions(new decimal[] { 100, 200 }, 2, 3, new decimal[] { 10, 5 });
            Assert.Equal(ExperimentProperties.Experiment.XYMode.Montage, xy.XyMode);
            Assert.Equal(6, xy.MontageSequenceProperties.maxPosition);
            Moves(() => xy.SetMontagePosition(4));
            Assert.Equal(new decimal[] { 110, 205 }, xy.Properties.Position);
            Moves(() => xy.MoveNextMontagePosition());
            Assert.Equal(new decimal[] { 110, 210 }, xy.Properties.Position);
            // Moving next from the last position, i = 5 at {110, 210}, wraps to the first, {100,
            // 200}.
            Moves(() => xy.MoveNextMontagePosition());
            Assert.Equal(new decimal[] { 100, 200 }, xy.Properties.Position);
            // Moving back from the first position does not wrap; the stage stays at {100, 200}.
            Moves(() => xy.MovePreviousMontagePosition());
            Assert.Equal(new decimal[] { 100, 200 }, xy.Properties.Position);
            // With a 1 × 1 grid, moving next stays on the only position.
            xy.CalculateMontagePositions(new decimal[] { 100, 200 }, 1, 1, new decimal[] { 10, 5 });
            Moves(() => xy.MoveNextMontagePosition());
            Assert.Equal(new decimal[] { 100, 200 }, xy.Properties.Position);

            // Switches XyMode to Still but does not move the stage; the Move below does.
            xy.SetStillPositon(new decimal[] { 5, 6 });
            Assert.Equal(ExperimentProperties.Experiment.XYMode.Still, xy.XyMode);
            Moves(() => xy.Move(xy.StillPositon));
            Assert.Equal(new decimal[] { 5, 6 }, xy.Properties.Position);
            xy.SetMultiPositions(new List<decimal[]> { new decimal[] { 1, 2 }, new decimal[] { 3, 4 }, new decimal[] { 5, 6 } });
            Assert.Equal(ExperimentProperties.Experiment.XYMode.MultiPosition, xy.XyMode);
            // SetMontagePosition also indexes the multi-position list: 2 gives {5, 6}, and next
            // wraps to {1, 2}.
            Moves(() => xy.SetMontagePosition(2));
            Assert.Equal(new decimal[] { 5, 6 }, xy.Properties.Position);
            Moves(() => xy.MoveNextMontagePosition());
            Assert.Equal(new decimal[] { 1, 2 }, xy.Properties.Position);

            // STOP disconnects the simulation as well.
            xy.STOP();
            Assert.False(xy.CheckIfConnected());
        }
    }
}
