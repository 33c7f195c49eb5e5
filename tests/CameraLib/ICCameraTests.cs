using System;
using System.IO;
using System.Linq;
using CameraLib;
using Emgu.CV;
using Emgu.CV.Structure;
using TIS.Imaging;
using Xunit;

namespace MiteRex.Tests.CameraLibTests
{
    // Where ICCamera differs from BaslerCamera: frames from IC Imaging Control sinks, VCD properties.
    public class ICCameraTests : IDisposable
    {
        readonly ICCamera camera = new ICCamera();
        readonly Recorder rec;

        public ICCameraTests()
        {
            Assert.Equal(0, camera.Open());
            rec = new Recorder(camera);
        }

        public void Dispose() { camera.AbortLiveFeed(); }

        [Fact]
        public void OpensAndKeepsLiveAndShotResolutionsApart()
        {
            Assert.Equal("DFK standin", camera.GenericCameraProperties.ID);
            Assert.Equal(new[] { "RGB24 (800x600)", "RGB24 (400x300)" }, camera.GetShotResolutions());
            camera.SelectLiveResolution(0);
            camera.SelectShotResolution("RGB24 (400x300)");
            Assert.Equal(1, camera.GenericCameraProperties.SelectedShotMode);
            Assert.Equal(0, camera.GenericCameraProperties.SelectedLiveMode);
        }

        [Fact]
        public void LiveVideoAndShotsReachCameraImageEvent()
        {
            camera.StartLiveFeed();
            Assert.IsType<Image<Rgb, byte>>(Recorder.Next(rec.Images));
            camera.AbortLiveFeed();
            while (rec.Images.TryTake(out _, 200)) { }

            camera.StartLiveFeed(3);
            Assert.Equal(800, rec.NextImage(camera).Width);
            camera.GetShot();
            Assert.Equal(600, rec.NextImage(camera).Height);
        }

        [Fact]
        public void ShotSaveWritesTheFileAndReportsIt()
        {
            string path = Pixels.TempPath("ic-shot");
            camera.ShotSaveWrap(new ImageSaveCredentials { SavePath = path, FileFormat = Enums.SaveType.png, Exposure = 8000 });
            Assert.Equal(path + ".png", Recorder.Next(rec.Saved));
            Assert.Equal(Enums.ImageCaptureResult.OK, Recorder.Next(rec.Results));
            Assert.True(File.Exists(path + ".png"));
        }

        [Fact]
        public void AutoExposureReachesTheReferenceAndSwitchesOff()
        {
            camera.AutoExposeWrap(4, 25, 1000000, 0);
            Assert.True(Recorder.Next(rec.AEComplete));
            Assert.InRange(camera.GenericCameraProperties.ActualVals.ExposureTime, 4500, 5500);
            Assert.False(camera.icImagingControl1.VCDPropertyItems.Find<VCDSwitchProperty>(VCDGUIDs.VCDID_Exposure, VCDGUIDs.VCDElement_Auto).Switch);
        }

        [Fact]
        public void ParametersAndBalancesReachTheDevice()
        {
            camera.SetParamter(Enums.Parameters.EXPOSURE, 12000);
            camera.SetParamter(Enums.Parameters.GAIN, 6);
            camera.SetParamter(Enums.Parameters.CONTRAST, 40);
            camera.UpdateActualValues();
            var a = camera.GenericCameraProperties.ActualVals;
            Assert.Equal(new double[] { 12000, 6, 40, 800, 600 }, new double[] { a.ExposureTime, a.Gain, a.Contrast, a.ImageWidth, a.ImageHeight });

            camera.BlackShade(12);
            camera.UpdateBlackBalance();
            Assert.Equal(12, camera.GenericCameraProperties.BlackBalance);

            camera.SetParamter(Enums.Parameters.EXPOSURE, 3000);
            camera.WhiteBalance(100, 64, 30);
            camera.GetShot();
            var tinted = rec.NextImage(camera);
            Assert.True(Pixels.Mean(tinted, 2) > Pixels.Mean(tinted, 1) * 1.4);
            camera.WhiteBalanceAuto();
            camera.StopAutoWhiteBalance();
            camera.GetShot();
            var balanced = rec.NextImage(camera);
            Assert.InRange(Pixels.Mean(balanced, 2) / Pixels.Mean(balanced, 1), 0.97, 1.03);
            Assert.InRange(Pixels.Mean(balanced, 0) / Pixels.Mean(balanced, 1), 0.97, 1.03);
        }
    }
}
