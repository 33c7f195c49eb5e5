/*
 * Covers QuickStitch three ways. The first test stitches a folder of generated montage tiles into
 * a profile that is saved beside the tiles, then reloaded and applied by a separate
 * StitcherIndigo. The second cancels a capture when the camera reports an error each time the
 * stage reaches a position. The third builds a profile from explicit tile offsets and applies it
 * to the tiles.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Emgu.CV;
using Emgu.CV.Structure;
using IndigoStitcher;
using IndigoStitcher.Enums;
using MiteRex.Stitcher;
using Xunit;

namespace MiteRex.Tests.Imaging
{
    public class QuickStitchTests
    {
        [Fact]
        public void AFolderOfTilesIsStitchedIntoAProfileThatIsSavedAndLoadsAgain()
        {
            using (var dir = new TempFolder())
            using (var scene = Pictures.Montage(dir["tiles"], 1))
            {
                var quick = new QuickStitch();
                var previews = new List<Image<Bgr, byte>>();
                var updates = new List<string>();
                // Handlers are attached before Init because the load update and the preview are
                // raised during it.
                quick.ImageUpdate += (s, e) => previews.Add(e);
                quick.Update += (s, e) => updates.Add(e);
                // The stitch ends in a WPF message box (Windows only): under Mono its handler cannot load.
                Assert.Throws<FileNotFoundException>(() => quick.Init(dir["tiles"], 3, false, false, 100, 5, 5, 1));

                // The first update reports the tile count, 6 for the 3 x 2 montage.
                Assert.Equal("Loaded 6 images from " + dir["tiles"], updates[0]);
                // Exactly one preview is raised, and it is the same instance as the stitcher's
                // current image.
                Assert.Same(quick.indigoStitcher.CurrentImage, Assert.Single(previews));
                quick.indigoStitcher.CurrentImage.Save(dir["stitched.bmp"]);
                // Converting to Gray and back to Bgr gives a three-channel grey reference
                // comparable to the stitch. The allowed mean difference of 1 per channel absorbs
                // rounding.
                scene.ToImage<Bgr, byte>().Convert<Gray, byte>().Convert<Bgr, byte>().Save(dir["grey.bmp"]);  // QuickStitch stitches in grey
                using (var stitched = Pictures.Load(dir["stitched.bmp"]))
                using (var grey = Pictures.Load(dir["grey.bmp"]))
                    Assert.InRange(Pictures.Difference(stitched, grey), 0, 1);
                quick.GetROWCOLSArrayDimensions();
                // GetROWCOLSArrayDimensions fills RowsCols, expected here as 3 then 2.
                Assert.Equal(new[] { 3, 2 }, quick.RowsCols);

                var loaded = new StitcherIndigo();
                // Applying the saved profile as is to the same tiles must reproduce the first
                // stitch exactly, a difference of 0.
                loaded.LoadTransformFromFile(Path.Combine(dir["tiles"], StitcherIndigo.TransformFileName));
                loaded.ApplyStichAsIs(dir["tiles"], dir["again.bmp"]);
                using (var again = Pictures.Load(dir["again.bmp"]))
                using (var stitched = Pictures.Load(dir["stitched.bmp"]))
                    Assert.Equal(0, Pictures.Difference(again, stitched));
            }
        }

        [Fact]
        public void ACameraErrorWhileTheStageSettlesCancelsTheCapture()
        {
            using (var dir = new TempFolder())
            {
                var rig = new Rig();
                // Gives the rig's stage montage positions to move through once the capture starts.
                rig.XY.CalculateMontagePositions(new decimal[] { 100, 100 }, 2, 1, new decimal[] { 50, 50 });
                var quick = new QuickStitch();
                string complete = null;
                quick.Complete += (s, e) => complete = e;

                Directory.CreateDirectory(dir["shots"]);
                quick.Init(rig.Camera, rig.XY, rig.File, dir["shots"], 2, false, false, 100, 5, 5, 1, 300);
                // Attached after Init, the error fires every time the stage reports it is in
                // position, before a frame can be saved.
                rig.XY.XYinPosition += () => rig.Camera.Events.CameraErrorInvoke("Camera lost");

                Pictures.WaitFor(() => complete != null, 5000);
                // The cancelled capture reports "Process Cancelled" through Complete within the 5
                // s wait.
                Assert.Equal("Process Cancelled", complete);
                // The pause leaves time for any capture still under way to save a file, so an
                // empty Saved list shows nothing was written after the cancel. Saved is read under
                // its lock.
                System.Threading.Thread.Sleep(1000);
                lock (rig.Saved) Assert.Empty(rig.Saved);
            }
        }

        [Fact]
        public void AProfileFromCustomOffsetsPlacesTheTilesByThem()
        {
            using (var dir = new TempFolder())
            using (var scene = Pictures.Montage(dir["tiles"], 2))
            {
                var quick = new QuickStitch();
                // Two horizontal offsets of (80, 0) and one vertical offset of (0, 80) match the
                // 80 px spacing of the montage tiles. With colour kept, applying the profile must
                // give back the colour scene within a mean difference of 1.
                quick.LoadFromCustom(100, 100, 6, 3, 100, false, false, true, true, new[] { 5, 5 }, new[] { new Point(80, 0), new Point(80, 0) }, new[] { new Point(0, 80) }, 1, GrayColours.Off);
                quick.GetROWCOLSArrayDimensions();
                Assert.Equal(new[] { 3, 2 }, quick.RowsCols);
                quick.indigoStitcher.ApplyStichAsIs(dir["tiles"], dir["stitched.bmp"]);
                using (var stitched = Pictures.Load(dir["stitched.bmp"]))
                    Assert.InRange(Pictures.Difference(stitched, scene), 0, 1);
            }
        }
    }
}
