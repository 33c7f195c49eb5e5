using System.Linq;
using MiteRex.Properties;
using Xunit;

namespace MiteRex.Tests
{
    public class ExperimentFileEditTests
    {
        [Fact]
        public void ProfilesAreAddedAlteredAndRemovedButTheLastOneStays()
        {
            var file = new ImagePropertiesArray();
            file.AddImageSetup(new ImageProperties { imgName = "A" });
            file.AddImageSetup(new ImageProperties { imgName = "B" });
            // Altering index 1 replaces B with C. Index 2 lies past the end, so D is dropped and
            // the list stays A, C.
            file.AlterImageSetup(1, new ImageProperties { imgName = "C" });
            file.AlterImageSetup(2, new ImageProperties { imgName = "D" });
            Assert.Equal(new[] { "A", "C" }, file.ImageProps.Select(p => p.imgName));

            // Removing index 0 twice leaves C. The second removal is not carried out, because the
            // list keeps at least one profile.
            file.RemoveImageSetup(0);
            file.RemoveImageSetup(0);
            Assert.Equal("C", file.GetIndex(0).imgName);
        }

        [Fact]
        public void APixelCalibrationHoldsForEveryResolutionOfTheCamera()
        {
            var camera = new CameraLib.BaslerCamera();
            // Open returns 0 when the camera opens.
            Assert.Equal(0, camera.Open());
            var file = new ImagePropertiesArray();
            file.AddImageSetup(new ImageProperties { camProperties = new CameraImageProperties() });
            string[] shot = camera.GetShotResolutions();

            // Calibrates profile 0 through one shot resolution. The asserts below show that the
            // value reaches every shot and live resolution of the camera.
            file.AddChangeImageDistancePerPixel(0, shot[0], 2.5, camera);

            bool exists = false;
            foreach (string resolution in shot.Concat(camera.GetLiveResolutions()))
            {
                Assert.Equal(2.5, file.GetImageDistancePerPixel(0, resolution, ref exists));
                Assert.True(exists);
            }
            // A resolution the camera lacks reads back as 0.0002 with the exists flag cleared.
            Assert.Equal(0.0002, file.GetImageDistancePerPixel(0, "1x1", ref exists));
            Assert.False(exists);
            // Scaling 2.5 from 800×600 to 400×300 gives 2.5 × 400 / 800 = 1.25.
            Assert.Equal(1.25, file.RemapPixelValue(new[] { 800, 600 }, new[] { 400, 300 }, 2.5));

            // A resolution in spaces is calibrated under its own name: no key of its own.
            file.AddChangeImageDistancePerPixel(0, " " + shot[0] + " ", 2.5, camera);
            // Nulls are dropped and duplicates merged before the comparison, since the keys are
            // unique names.
            Assert.Equal(shot.Concat(camera.GetLiveResolutions()).Where(r => r != null).Distinct().OrderBy(r => r), file.GetIndex(0).camProperties.CalibratedResolutionIndex.Keys.OrderBy(r => r));
        }

        [Fact]
        public void ACopysProfileListIsItsOwn()
        {
            var file = new ImagePropertiesArray();
            file.AddImageSetup(new ImageProperties { imgName = "A" });
            file.AddImageSetup(new ImageProperties { imgName = "B" });

            // The copy is reversed and extended. The original must still read A, B.
            var copy = file.CreateCopy();
            copy.ImageProps.Reverse();
            copy.AddImageSetup(new ImageProperties { imgName = "C" });

            Assert.Equal(new[] { "A", "B" }, file.ImageProps.Select(p => p.imgName));
        }
    }
}
