/*
 * Runs OptoFocus on an Optotune lens, an Opto Engineering lens and the simulation, all through one
 * sequence. Init checks the id, the lens moves to a positive and a negative position, and
 * Disconnect must close the port and leave the focus disconnected. A last test puts the other make
 * of lens on the port and expects Init to fail.
 */
using System;
using Devices;
using MiteRex.HighLevelDeviceControl;
using Xunit;

namespace MiteRex.Tests
{
    public class OptoFocusTests
    {
        // Init, Move(value) until the lens stands there (at), Disconnect (port closed).
        private static void RunJobs(string link, OptoFocus.FocusType type, string name, Func<OptoFocus, int> at)
        {
            var focus = new OptoFocus();
            string id = "";
            Assert.Equal(0, focus.Init(ref id, link, type));
            Assert.Contains(name, id);
            focus.Move(300);
            // at() reads the position from the device itself, so this waits for the lens to
            // arrive, not just for the command to go out.
            Assert.True(Wait.For(() => at(focus) == 300));
            focus.Move(-120);
            // A negative target must reach the device unchanged.
            Assert.True(Wait.For(() => at(focus) == -120));
            // CurrentPosition must agree with the device once the move has ended.
            Assert.Equal(-120, focus.Properties.CurrentPosition);
            Assert.Equal(0, focus.Disconnect(ref id));
            Assert.False(focus.OptoPort.IsOpen || focus.CheckIfConnected());
        }

        [Fact]
        public void Optotune()
        {
            using (var lens = new OptotuneLens(Wait.Link()))
                RunJobs(lens.Link, OptoFocus.FocusType.Optotune, "EL 16 40 TC", f => lens.Current);
        }

        [Fact]
        public void OptoEngineering()
        {
            using (var lens = new OptoEngineeringLens(Wait.Link()))
                RunJobs(lens.Link, OptoFocus.FocusType.OptoEngineering, "AOL", f => lens.Position);
        }

        [Fact]
        public void Simulation()
        {
            // The simulation has no device, so at() reads CurrentPosition, and the wait only
            // checks the model.
            RunJobs("", OptoFocus.FocusType.Simulation, "Focus Simulator", f => f.Properties.CurrentPosition);
        }

        [Fact]
        public void AnotherLensOnThePortFailsInit()
        {
            using (var other = new OptoEngineeringLens(Wait.Link()))
            {
                var focus = new OptoFocus();
                string id = "";
                // An Opto Engineering lens does not answer as an Optotune lens, so Init returns 1.
                // The port must be closed again.
                Assert.Equal(1, focus.Init(ref id, other.Link, OptoFocus.FocusType.Optotune));
                Assert.False(focus.CheckIfConnected() || focus.OptoPort.IsOpen);
            }
        }
    }
}
