/*
 * Round-trips an experiment profile through a file. CreateJSON writes an ImagePropertiesArray
 * holding two image profiles and an application setup, and CollectJSON reads it into a fresh
 * array, returning 0 on success. The second test pins the return value 1 for two cases: a file
 * whose JSON is not an experiment, and a path that does not exist.
 */
using System.IO;
using System.Linq;
using MiteRex.Properties;
using Xunit;

namespace MiteRex.Tests
{
    public class ExperimentFileTests
    {
        [Fact]
        public void CreateThenCollectGivesBackBothImageProfilesAndTheSetup()
        {
            // Path.GetTempFileName already creates an empty file, so CreateJSON here writes over
            // an existing file rather than making a new one.
            string path = Path.GetTempFileName();
            var saved = new ImagePropertiesArray();
            saved.ImageProps.Add(new ImageProperties
            {
                imgName = "Brightfield",
                FocusValue = 120,
                camProperties = new CameraImageProperties { CameraExposureTime = 0.25, CalibratedResolutionIndex = { ["2448x2048"] = 3.45 } },
                lightProperties = new LightImageProperties { Light2 = true, Light2Int = 80 },
                XYStageImageProperties = new XYStageImageProperties { XImages = 3, Positions = new decimal[] { 1.5m, -2 } },
            });
            // The second profile sets fields the first leaves alone (filter index and auto focus),
            // so the checks cover values on each profile, not only the first.
            saved.ImageProps.Add(new ImageProperties { imgName = "Fluorescence", filterIndex = 2, AutoFocus = true });
            saved.ApplicationSetup = new Setup
            {
                Prepare = new Prepare { PrepareStepSize = 2.5 },
                Experiment = new Properties.Experiment { ExperimentName = "Mouse brain", ExperimentSections = 250, FileFormat = FileFormat.png },
            };

            saved.CreateJSON(path);
            var loaded = new ImagePropertiesArray();

            // Loading into a new, empty array means every value asserted below must have come from
            // the file, not from the object that wrote it.
            Assert.Equal(0, loaded.CollectJSON(path));
            Assert.Equal(new[] { "Brightfield", "Fluorescence" }, loaded.ImageProps.Select(p => p.imgName));
            var first = loaded.ImageProps[0];
            Assert.Equal(120, first.FocusValue);
            Assert.Equal(0.25, first.camProperties.CameraExposureTime);
            Assert.Equal(3.45, first.camProperties.CalibratedResolutionIndex["2448x2048"]);
            Assert.True(first.lightProperties.Light2);
            Assert.Equal(80, first.lightProperties.Light2Int);
            // The negative entry checks that a decimal's sign survives the round trip, next to the
            // fractional 1.5.
            Assert.Equal(new[] { 1.5m, -2 }, first.XYStageImageProperties.Positions);
            Assert.Equal(3, first.XYStageImageProperties.XImages);
            Assert.Equal(2, loaded.ImageProps[1].filterIndex);
            Assert.True(loaded.ImageProps[1].AutoFocus);
            Assert.Equal(2.5, loaded.ApplicationSetup.Prepare.PrepareStepSize);
            Assert.Equal("Mouse brain", loaded.ApplicationSetup.Experiment.ExperimentName);
            Assert.Equal(250, loaded.ApplicationSetup.Experiment.ExperimentSections);
            Assert.Equal(FileFormat.png, loaded.ApplicationSetup.Experiment.FileFormat);
        }

        [Fact]
        public void CollectOfAFileThatIsNoExperimentOrIsMissingReturnsOne()
        {
            string path = Path.GetTempFileName();
            // This is valid JSON without the experiment's structure, so it tests rejection of
            // content separately from the missing file checked next.
            File.WriteAllText(path, "{ \"not\": \"an experiment\" }");

            Assert.Equal(1, new ImagePropertiesArray().CollectJSON(path));
            Assert.Equal(1, new ImagePropertiesArray().CollectJSON(path + ".missing"));
        }
    }
}
