/*
 * Runs the structured illuminator on an opened Basler camera. Init ties the illuminator to the
 * camera, and every camera image is also collected into a blocking queue handed to Recorder.Next.
 * The test checks that the generated patterns have the camera's 800 × 600 size and differ from one
 * pattern to the next. It then checks that FAPS fills a wrapped phase map of the same size, and
 * that the phase changes when the exposure of the shots changes.
 */
using System.Collections.Concurrent;
using System.Reflection;
using CameraLib;
using Emgu.CV;
using Xunit;

namespace MiteRex.Tests.CameraLibTests
{
    public class StructuredIlluminatorTests
    {
        [Fact]
        public void PatternsFitTheCameraAndCameraShotsGiveAPhaseMap()
        {
            var camera = new BaslerCamera();
            camera.Open();
            try
            {
                var illuminator = new Structured_Illuminator();
                var shots = new BlockingCollection<IInputArray>();
                illuminator.Init(camera, null);
                camera.Events.CameraImageEvent += (s, e) => shots.Add(e);
                Recorder.Next(shots);

                illuminator.GeneratePatterns();
                var first = illuminator.GetPattern(0);
                var second = illuminator.GetPattern(1);
                Assert.Equal(800, first.Width);
                Assert.Equal(600, first.Height);
                // Rows 0 and 599 match at column 10, so the first pattern does not vary down that
                // column.
                Assert.Equal(first.Data[0, 10, 0], first.Data[599, 10, 0]);
                // Patterns 0 and 1 must differ at the same pixel, or there would be nothing to
                // shift between shots.
                Assert.NotEqual(first.Data[0, 10, 0], second.Data[0, 10, 0]);

                illuminator.FAPS();
                // The phase map is a private field, so it is read by reflection.
                var wrapped = (Mat)typeof(Structured_Illuminator).GetField("wrappedPhaseMap", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(illuminator);
                Assert.Equal(800, wrapped.Width);
                Assert.Equal(600, wrapped.Height);

                // Row 300, column 400 is the centre of the 800 × 600 map.
                float phase = wrapped.ToImage<Emgu.CV.Structure.Gray, float>().Data[300, 400, 0];
                int shot = 0;
                // This handler is added beside the first one, so shots are still queued. Each
                // image sets the next exposure: 5000, 7000, 9000 and so on.
                camera.Events.CameraImageEvent += (s, e) => camera.SetParamter(Enums.Parameters.EXPOSURE, 3000 + 2000 * ++shot);
                illuminator.FAPS();
                // wrapped still holds the Mat read before, so this check sees a new phase only if
                // FAPS writes into that same Mat.
                Assert.NotEqual(phase, wrapped.ToImage<Emgu.CV.Structure.Gray, float>().Data[300, 400, 0]);
            }
            finally
            {
                // Disconnecting in finally releases the camera even when an assertion fails.
                camera.Disconnect();
            }
        }
    }
}
