/*
 * Tests the stitching compensation step on the simulated rig. The lens is in focus at a different
 * position for each montage tile. The focus offset it records for each tile is checked relative to
 * the first tile, and so is where it leaves the lens.
 */
using System.Linq;
using System.Threading;
using Xunit;
using XYMode = MiteRex.Properties.ExperimentProperties.Experiment.XYMode;

namespace MiteRex.Tests
{
    public class StitchingCompensationTests
    {
        [Fact]
        public void EachMontagePositionGetsItsFocusOffsetFromTheFirst()
        {
            var rig = new Rig(XYMode.Montage);
            // A 2×1 montage, so there are two positions to focus.
            rig.XY.CalculateMontagePositions(new decimal[] { 10, 10 }, 2, 1, new decimal[] { 100, 100 });
            // The block face is in focus at lens 20 seen from the first montage position and at 30 from the second.
            rig.InFocusAt(() => new[] { 20, 30 }[rig.XY.MontageSequenceProperties.position]);
            var variables = new StitchingCompensatorVariables();
            variables.SetVariables(5, 0.01, 0, false, new[] { 0, 50 }, 10, true);
            var compensation = new StitchingCompensation();
            string result = null;
            var done = new ManualResetEventSlim();
            compensation.StitchingCompensationComplete += (s, e) => { result = e; done.Set(); };

            compensation.SetInputs(rig.Camera, rig.Lens, rig.XY, variables);
            compensation.BeginCompensation();

            Assert.True(done.Wait(20000));
            Assert.True(result == "Complete", result);
            // The offsets are taken relative to the first position: 20 − 20 = 0 and 30 − 20 = 10.
            Assert.Equal(new[] { 0, 10 }, compensation.stitchingParameters.Select(p => p.FocusCompensation));
            // The lens stays at 30, the focus found for the last position.
            Assert.Equal(30, rig.Lens.Properties.CurrentPosition);
        }
    }
}
