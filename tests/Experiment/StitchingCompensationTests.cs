using System;
using System.Linq;
using System.Threading;
using CameraLib;
using Emgu.CV;
using MiteRex.HighLevelDeviceControl;
using Xunit;

namespace MiteRex.Tests
{
    public class StitchingCompensationTests
    {
        [Fact]
        public void EachMontagePositionGetsItsFocusOffsetFromTheFirst()
        {
            string id = "";
            var xy = new XYStage();
            xy.Init(ref id, "", 1, XYStage.XYType.Simulation);
            var origin = new ManualResetEventSlim();
            xy.XYinPosition += origin.Set;
            xy.OriginSearch();
            Assert.True(origin.Wait(5000));
            xy.XYinPosition -= origin.Set;
            xy.CalculateMontagePositions(new decimal[] { 10, 10 }, 2, 1, new decimal[] { 100, 100 });
            var lens = new OptoFocus();
            lens.Init(ref id, "", OptoFocus.FocusType.Simulation);
            var camera = new BaslerCamera();
            Assert.Equal(0, camera.Open());
            // The block face is in focus at lens 20 seen from the first montage position and at 30 from the second.
            int[] sharpAt = { 20, 30 };
            camera.Events.CameraImageEvent += (s, img) =>
            {
                int off = Math.Abs(lens.Properties.CurrentPosition - sharpAt[xy.MontageSequenceProperties.position]);
                if (off > 0)
                    CvInvoke.GaussianBlur(img, (IOutputArray)img, new System.Drawing.Size(0, 0), off / 5.0);
            };
            var variables = new StitchingCompensatorVariables();
            variables.SetVariables(5, 0.01, 0, false, new[] { 0, 50 }, 10, true);
            var compensation = new StitchingCompensation();
            string result = null;
            var done = new ManualResetEventSlim();
            compensation.StitchingCompensationComplete += (s, e) => { result = e; done.Set(); };

            compensation.SetInputs(camera, lens, xy, variables);
            compensation.BeginCompensation();

            Assert.True(done.Wait(20000));
            Assert.True(result == "Complete", result);
            Assert.Equal(new[] { 0, 10 }, compensation.stitchingParameters.Select(p => p.FocusCompensation));
            Assert.Equal(30, lens.Properties.CurrentPosition);
        }
    }
}
