/*
 * Tests the VTK Renderer. NewRender reads a folder of JPEG slices, writes processed Temp*.jpg
 * copies to a temporary folder, and sets Status to "Images processed". The tests then check a
 * colour preset, the volume dimensions reported after adding the measuring tool, and the clipping
 * plane's interaction handler. Processing runs in the background, so Status is polled. The last
 * test reads private fields by reflection to see whether the plane widget still holds an
 * end-of-interaction handler.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using Kitware.VTK;
using SeldeTia.Imaging.VolumeRendering;
using SeldeTia.Properties;
using Xunit;

namespace MiteRex.Tests.Imaging
{
    public class VolumeRenderingTests
    {
        [Fact]
        public void SlicesArePreprocessedIntoTempSlicesAndRenderedAsOneVolume()
        {
            using (var dir = new TempFolder())
            {
                Directory.CreateDirectory(dir["slices"]);
                Directory.CreateDirectory(dir["temp"]);
                for (int i = 0; i < 4; i++)
                    using (var slice = new Bitmap(40, 30, PixelFormat.Format24bppRgb))
                    {
                        using (var g = Graphics.FromImage(slice))
                        {
                            g.Clear(Color.Black);
                            // The mark spans x = 1 + 10i to 9 + 10i and y = 8 to 18, so slice 0
                            // covers x 1 to 9 and slice 3 covers x 31 to 39.
                            g.FillRectangle(Brushes.White, 1 + 10 * i, 8, 8, 10); // each slice marked in its own place
                        }
                        slice.Save(Path.Combine(dir["slices"], "slice_" + i + ".jpg"), ImageFormat.Jpeg);
                    }
                var window = vtkRenderWindow.New();
                var renderer = new Renderer(window);
                renderer.init();

                // The last argument is the spacing between slices: four slices at 0.5 give the
                // depth of 2 asserted at the end.
                renderer.NewRender(new VolumeRendering.RenderingInformation { FilePath = dir["slices"], TempSaveFolder = dir["temp"], ImageSkip = 1, AutoProcessImages = true }, 0.5m);
                Pictures.WaitFor(() => renderer.Status == "Images processed");

                // Grey, brightened, inverted (black becomes white), at half size.
                string[] temp = Directory.GetFiles(dir["temp"], "Temp*.jpg");
                // With ImageSkip 1, each of the four slices gets a processed copy.
                Assert.Equal(4, temp.Length);
                using (var first = Pictures.Load(temp[0]))
                {
                    // Half size turns 40 x 30 into 20 x 15. The corner pixel, black in the slice,
                    // must be at least 180 after inversion.
                    Assert.Equal(new Size(20, 15), first.Size);
                    Assert.InRange(first.GetPixel(0, 0).R, 180, 255);
                }
                // Stacked in the slices' order, whatever order the folder lists them in.
                System.Array.Sort(temp, System.StringComparer.Ordinal);
                // At half size, slice i's mark spans x 0.5 + 5i to 4.5 + 5i and y 4 to 9. The
                // point (2 + 5i, 6) lies inside it, where the inverted white must be dark, at most
                // 100.
                for (int i = 0; i < 4; i++)
                    using (var slice = Pictures.Load(temp[i]))
                        Assert.InRange(slice.GetPixel(2 + 5 * i, 6).R, 0, 100);

                renderer.SetColour(VolumeColourPresets.Viridis);
                // The Viridis preset sets eight amplitude points.
                Assert.Equal(8, renderer.ColourProfile.Amplitude.Count);
                renderer.AddMeasuringTool(new[] { true, true, true }, 100, 80);
                // The 100 and 80 given to the measuring tool come back as the first two
                // dimensions. The third is 4 slices x 0.5 = 2.
                Assert.Equal(new double[] { 100, 80, 2 }, renderer.GetVolumeDimensions());
            }
        }

        [Fact]
        public void ASingleSliceWithALargerSkipIsStillStackedAtItsOwnSpacing()
        {
            using (var dir = new TempFolder())
            {
                Directory.CreateDirectory(dir["slices"]);
                Directory.CreateDirectory(dir["temp"]);
                using (var slice = new Bitmap(40, 30, PixelFormat.Format24bppRgb))
                    slice.Save(Path.Combine(dir["slices"], "slice_0.jpg"), ImageFormat.Jpeg);
                var renderer = new Renderer(vtkRenderWindow.New());
                renderer.init();

                // With one slice and ImageSkip 5 there is still a single slice, and the depth is 1
                // x 0.5, not scaled by the skip.
                renderer.NewRender(new VolumeRendering.RenderingInformation { FilePath = dir["slices"], TempSaveFolder = dir["temp"], ImageSkip = 5 }, 0.5m);
                Pictures.WaitFor(() => renderer.Status == "Images processed");
                renderer.AddMeasuringTool(new[] { true, true, true }, 100, 80);
                Assert.Equal(0.5, renderer.GetVolumeDimensions()[2]);
            }
        }

        [Fact]
        public void ASliceThatCannotBeReadIsAnErrorNotAProcessedStack()
        {
            using (var dir = new TempFolder())
            {
                Directory.CreateDirectory(dir["slices"]);
                Directory.CreateDirectory(dir["temp"]);
                // A text file with a .jpg name, so reading it as an image fails.
                File.WriteAllText(Path.Combine(dir["slices"], "slice_0.jpg"), "not an image");
                var renderer = new Renderer(vtkRenderWindow.New());
                renderer.init();

                renderer.NewRender(new VolumeRendering.RenderingInformation { FilePath = dir["slices"], TempSaveFolder = dir["temp"], ImageSkip = 1 }, 0.5m);
                // Waiting for either status means an unexpected success fails the assertion below
                // instead of timing out.
                Pictures.WaitFor(() => renderer.Status.StartsWith("Error") || renderer.Status == "Images processed");
                Assert.StartsWith("Error processing images", renderer.Status);
            }
        }

        [Fact]
        public void TheClipperTurnedOffNoLongerClipsOnInteractionUntilCroppingIsTurnedOnAgain()
        {
            var renderer = new Renderer(vtkRenderWindow.New());
            renderer.init();
            // The plane widget and its event's backing field are private, so they are read by
            // reflection.
            var widget = (vtkImplicitPlaneWidget)typeof(Renderer).GetField("planeWidget", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(renderer);
            FieldInfo endInteraction = typeof(vtkImplicitPlaneWidget).GetField("EndInteractionEvt", BindingFlags.NonPublic | BindingFlags.Instance);

            // Turned off, the widget holds no end-of-interaction handler. Turned back on with
            // cropping, it holds exactly one.
            renderer.ClipperToggle(false, false);
            Assert.Null(endInteraction.GetValue(widget));
            renderer.ClipperToggle(true, true);
            Assert.Single(((System.Delegate)endInteraction.GetValue(widget)).GetInvocationList());
        }
    }
}
