/*
 * Tests XStage against each supported motor type, plus a simulator reached with an empty port.
 * Connect hooks three counters to the stage's events before Init, and MovesTo and RunsSequence
 * wait on those counters. Events arrive asynchronously, so each wait polls through Wait.For. Each
 * device is created on a fresh link from Wait.Link and disposed at the end of its using block.
 * xUnit builds a new class instance for every test, so the counters start at zero in each test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiteRex.HighLevelDeviceControl;
using MiteRex.Properties;
using Xunit;

namespace MiteRex.Tests
{
    public class XStageTests
    {
        /// <summary>
        /// Incremented only by the handlers attached in Connect. Waits compare them with a count
        /// taken before the action, because earlier events may already have raised them.
        /// </summary>
        private int inPosition, originFound, sequencesDone;

        /// <summary>
        /// Init must return 0 here. id goes by ref and receives Init's text; the not-found tests
        /// show it holds the error message when Init returns 1.
        /// </summary>
        private XStage Connect(MotorTypes type, string port, decimal stepSize = 1)
        {
            var x = new XStage();
            x.XinPosition += () => inPosition++;
            x.OriginSearchFinnishedEvent += () => originFound++;
            x.XSequenceDone += () => sequencesDone++;
            string id = "";
            Assert.Equal(0, x.Init(type, ref id, port, stepSize));
            Assert.True(x.CheckIfConnected());
            return x;
        }

        /// <summary>
        /// Passes as soon as one more XinPosition arrives. Callers check the resulting positions
        /// themselves afterwards.
        /// </summary>
        private void MovesTo(XStage x, decimal position)
        {
            int before = inPosition;
            // The same position is given to both axes; every test passes 10, 30, 20 unchanged.
            x.Move(new[] { position, position }, 10, 30, 20);
            Assert.True(Wait.For(() => inPosition > before), "no XinPosition");
        }

        private void RunsSequence(XStage x)
        {
            // Two positions, 100 and 300, with 10 for each in the second array.
            x.SetupSequence(new decimal[] { 100, 300 }, new decimal[] { 10, 10 }, 30);
            // The tests that check afterwards find the stage back at the first position, 100: 50
            // on a CoolMuscle motor at step 0.5, and 100 on the Faulhaber drive.
            x.RunSequence(Repeat: false, intervalMs: 200, ReturntoZero: true);
            // Exactly 1 because this helper runs before any other sequence in a test; the later
            // aborted run in the Saturn test raises the count to 2.
            Assert.True(Wait.For(() => sequencesDone == 1, 10000), "no XSequenceDone");
            // SequenceRunning must already be false once XSequenceDone has fired.
            Assert.False(x.Properties.SequenceRunning);
        }

        [Fact]
        public void CoolMuscleSearchesOriginRunsTheSequenceAndStops()
        {
            using (var motors = new Devices.CoolMuscle(Wait.Link()))
            {
                // Step size 0.5 halves the positions the motors receive: 301 × 0.5 = 150.5 arrives
                // as 150, and 100 arrives as 50.
                var x = Connect(MotorTypes.CoolMuscleMotorTwoAxis, motors.Link, 0.5m);
                bool error = false;
                x.motorError += () => error = true;
                // Register writes reach the motors asynchronously. The test waits for K43.2 to
                // read "30" and then reads K42.1 directly, expecting "50".
                x.SetOriginParams(50, 0, 30);
                Assert.True(Wait.For(() => motors.Registers.TryGetValue("K43.2", out string t) && t == "30"));
                Assert.Equal("50", motors.Registers["K42.1"]);

                // The origin search finishes asynchronously, so the test waits for one
                // OriginSearchFinnishedEvent before checking isOriginComplete.
                x.OriginSearch(0, 10, 30, 20);
                Assert.True(Wait.For(() => originFound == 1));
                Assert.True(x.isOriginComplete);
                MovesTo(x, 301);
                Assert.Equal(new double[] { 150, 150 }, motors.Motors.Select(m => m.Position));
                RunsSequence(x);
                Assert.Equal(50, motors.Motors[0].Position);
                // Index 1 is the second sequence entry, 300, which reads back as 150 on each motor
                // at step 0.5.
                x.MoveXSequencePosition(1);
                Assert.True(Wait.For(() => x.RealMotorPositions.All(p => p == 150)));

                // STOP raises motorError, sets ErrorString and disconnects; the motors then report
                // none engaged.
                x.STOP();
                Assert.True(error);
                Assert.Equal("Fast Stop Called", x.ErrorString);
                Assert.False(x.CheckIfConnected());
                Assert.True(Wait.For(() => !motors.Engaged.Any(e => e)));
            }
        }

        [Fact]
        public void CoolMuscleNotFoundOnAPortWhereAnotherDeviceAnswers()
        {
            using (var device = new Devices.IndigoX(Wait.Link()))
            {
                var x = new XStage();
                string id = "";
                // IndigoX answers on the port but is not a CoolMuscle, so Init returns 1 and
                // leaves the connection closed.
                Assert.Equal(1, x.Init(MotorTypes.CoolMuscleMotorTwoAxis, ref id, device.Link, 1));
                Assert.Contains("Cool muscle motors not found", id);
                Assert.False(x.CheckIfConnected());
            }
        }

        [Fact]
        public void FaulhaberMovesOnItsPositionNotifyAndRunsTheSequence()
        {
            using (var drive = new Devices.Faulhaber(Wait.Link()))
            {
                var x = Connect(MotorTypes.FaulHaberMotorTwoAxis, drive.Link);
                // The drive becomes enabled after Init returns, so the test waits for it.
                Assert.True(Wait.For(() => drive.Enabled));
                // No wait is needed here: with this drive, isOriginComplete is already true when
                // OriginSearch returns.
                x.OriginSearch(0, 10, 30, 20);
                Assert.True(x.isOriginComplete);

                MovesTo(x, 200);
                // Only the size of the drive's position is checked, not its sign.
                Assert.Equal(200, Math.Abs(drive.X.Position));
                RunsSequence(x);
                Assert.Equal(100, Math.Abs(drive.X.Position));
                string error = "";
                // Disconnect closes xStagePort, and the drive then reports itself disabled.
                x.Disconnect(ref error);
                Assert.False(x.xStagePort.IsOpen);
                Assert.True(Wait.For(() => !drive.Enabled));
            }
        }

        [Fact]
        public void IndigoXMovesOnlyAfterItsOriginSearch()
        {
            using (var stage = new Devices.IndigoX(Wait.Link()))
            {
                var x = Connect(MotorTypes.IndigoXYControllerTwoAxis, stage.Link);
                x.SetOriginParams(40, 0, 25);
                // A move before any origin search is ignored: Moving stays false, and no #PSA
                // command reaches the controller.
                x.Move(new decimal[] { 300, 300 }, 10, 30, 20);
                Assert.False(x.Properties.Moving);

                x.OriginSearch(0, 10, 30, 20);
                Assert.True(Wait.For(() => originFound > 0));
                Assert.True(stage.OriginFound);
                // SetOriginParams(40, 0, 25) arrives as Speed.Origin 40 and Accel.Origin 25.
                Assert.Equal(new[] { 40, 25 }, new[] { stage.Settings["Speed.Origin"], stage.Settings["Accel.Origin"] });
                Assert.DoesNotContain(stage.Commands, c => c.StartsWith("#PSA"));
                MovesTo(x, 300);
                // Moving does not raise the origin event again.
                Assert.Equal(1, originFound);
                Assert.Equal(300, x.RealMotorPositions[0]);
                RunsSequence(x);

                // Reset clears the controller's origin, which the test sees asynchronously.
                x.Reset();
                Assert.True(Wait.For(() => !stage.OriginFound));
                string error = "";
                x.Disconnect(ref error);
                Assert.False(x.xStagePort.IsOpen);
            }
        }

        [Fact]
        public void SaturnSimulatorMovesRunsTheSequenceAndRefusesPositionsBeyondRange()
        {
            // An empty port with SaturnMotors connects the simulator.
            var x = Connect(MotorTypes.SaturnMotors, "");
            x.OriginSearch(0, 10, 30, 20);
            // Checked without waiting: the simulator raises the origin event before OriginSearch
            // returns.
            Assert.Equal(1, originFound);

            MovesTo(x, 500);
            Assert.Equal(new decimal[] { 500, 500 }, x.Properties.Position);
            RunsSequence(x);
            var visited = new List<decimal>();
            // This handler is attached after RunsSequence, so it records only the next run. It
            // reads Position[0] at the moment each event fires.
            x.XinPosition += () => visited.Add(x.Properties.Position[0]);
            x.SetupSequence(new decimal[] { 10, 20, 30, 40 }, new decimal[] { 10, 10, 10, 10 }, 30);
            x.RunSequence(Repeat: false);
            // An abort right after RunSequence still ends with XSequenceDone (count 1 → 2). It
            // stops before 40 is visited and leaves the stage at 10, the first entry.
            x.AbortSequence();
            Assert.True(Wait.For(() => sequencesDone == 2));
            Assert.DoesNotContain(40m, visited);
            Assert.Equal(10, x.Properties.Position[0]);
            // 20000 is beyond the range. Assert.Throws demands exactly System.Exception, not a
            // subclass.
            Assert.Throws<Exception>(() => x.SetupSequence(new decimal[] { 20000 }, new decimal[] { 10 }, 30));
        }

        [Fact]
        public void SaturnSimulatorVisitsEachSequencePositionOncePerRound()
        {
            var x = Connect(MotorTypes.SaturnMotors, "");
            x.OriginSearch(0, 10, 30, 20);
            var visited = new List<decimal>();
            // Only the first four positions are kept, so the list stops changing while the
            // repeating run continues.
            x.XinPosition += () => { if (visited.Count < 4) visited.Add(x.Properties.Position[0]); };
            x.SetupSequence(new decimal[] { 10, 20 }, new decimal[] { 10, 10 }, 30);
            // With Repeat set, the rounds run back to back; the expected visits are 10, 20, 10,
            // 20, with no doubled position where one round meets the next.
            x.RunSequence(Repeat: true);
            Assert.True(Wait.For(() => visited.Count >= 4));
            x.AbortSequence();
            Assert.True(Wait.For(() => sequencesDone == 1));
            Assert.Equal(new decimal[] { 10, 20, 10, 20 }, visited);
        }
    }
}
