/*
 * Writes a rig's experiment to JSON, reads it back into a new file, and checks that the experiment
 * and profile view models show the loaded values.
 */
using System.IO;
using MiteRex.Properties;
using Xunit;
using XYMode = MiteRex.Properties.ExperimentProperties.Experiment.XYMode;

namespace MiteRex.Tests
{
    public class ViewModelTests
    {
        [Fact]
        public void TheViewModelsShowALoadedExperiment()
        {
            var rig = new Rig(XYMode.Montage, 2, 12);
            // The experiment is written to a temp file and read back, so the view models see
            // loaded data and not the rig's own objects.
            string path = Path.GetTempFileName();
            rig.File.CreateJSON(path);
            var file = new ImagePropertiesArray();
            // CollectJSON returns 0 when the file loads.
            Assert.Equal(0, file.CollectJSON(path));

            var vm = new ViewModelExperimentFile(new imgProps { AppSetup = file.ApplicationSetup, ImageProperties = file.ImageProps });
            var profile = new ImagePropertiesViewModel(file.ImageProps[1]);

            Assert.Equal("Run", vm.Experiment.ExperimentName);
            Assert.Equal(XYMode.Montage, vm.Experiment.XYMode);
            Assert.Equal(12, vm.Experiment.ExperimentSections);
            Assert.Equal(12, vm.Prepare.PrepareSections);
            Assert.Equal(20, vm.Prepare.PrepareStepSize);
            Assert.Equal("P1", profile.ImgName);
            // Profile 1 carries the rig's 10·1 focus and a start X of 30·1, which is 30.
            Assert.Equal(10, profile.FocusValue);
            Assert.Equal(0.002, profile.CamProperties.CameraExposureTime);
            Assert.True(profile.LightProperties.Light1);
            Assert.Equal(new decimal[] { 30, 40 }, profile.XYStageImageProperties.StartPosition);
        }
    }
}
