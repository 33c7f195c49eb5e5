using System;
using System.IO;
using System.Linq;
using BitMiracle.LibTiff.Classic;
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
            // The shot resolutions are the device's video format names.
            Assert.Equal(new[] { "RGB24 (800x600)", "RGB24 (400x300)" }, camera.GetShotResolutions());
            camera.SelectLiveResolution(0);
            // Choosing the 400 x 300 shot format by name sets only SelectedShotMode to 1, and the
            // live mode stays at 0.
            camera.SelectShotResolution("RGB24 (400x300)");
            Assert.Equal(1, camera.GenericCameraProperties.SelectedShotMode);
            Assert.Equal(0, camera.GenericCameraProperties.SelectedLiveMode);
            var p = camera.GenericCameraProperties;
            // The image size in ActualVals stays at 800 x 600 even after the 400 x 300 shot format
            // is chosen.
            Assert.Equal(new double[] { 100, 1000000, 24, 800, 600 }, new[] { p.Limits.ExposureTime[0], p.Limits.ExposureTime[1], p.Limits.GainMax, p.ActualVals.ImageWidth, p.ActualVals.ImageHeight });

            // The shot uses its own 400-wide format, and the live feed afterwards uses its
            // 800-wide one.
            camera.GetShot();
            Assert.Equal(400, rec.NextImage(camera).Width);
            camera.StartLiveFeed(1);
            Assert.Equal(800, rec.NextImage(camera).Width);
        }

        [Fact]
        public void LiveVideoAndShotsReachCameraImageEvent()
        {
            camera.StartLiveFeed();
            // This camera delivers Image<Rgb, byte>. NextImage converts it through
            // GetBGRByteFromIInput.
            Assert.IsType<Image<Rgb, byte>>(Recorder.Next(rec.Images));
            camera.AbortLiveFeed();
            while (rec.Images.TryTake(out _, 200)) { }

            // Live frames and the shot are both 800 x 600 here. The height check below therefore
            // holds for whichever of them comes next.
            camera.StartLiveFeed(3);
            Assert.Equal(800, rec.NextImage(camera).Width);
            camera.GetShot();
            Assert.Equal(600, rec.NextImage(camera).Height);
        }

        [Fact]
        public void ShotSaveWritesTheFileAndReportsIt()
        {
            string path = Pixels.TempPath("ic-shot");
            camera.ShotSaveWrap(new ImageSaveCredentials { SavePath = path, FileFormat = Enums.SaveType.tif, Exposure = 3000, Resolution = 1, WBRed = 100, WBGreen = 64, WBBlue = 30, PixelsPerMicron = 2 });
            Assert.Equal(path + ".tif", Recorder.Next(rec.Saved));
            Assert.Equal(Enums.ImageCaptureResult.OK, Recorder.Next(rec.Results));
            using (Tiff tif = Tiff.Open(path + ".tif", "r"))
            {
                Assert.Equal(400, tif.GetField(TiffTag.IMAGEWIDTH)[0].ToInt());
                Assert.Equal(20000, tif.GetField(TiffTag.XRESOLUTION)[0].ToDouble(), 3);
                int[] rgba = new int[400 * 300];
                Assert.True(tif.ReadRGBAImage(400, 300, rgba));
                // ReadRGBAImage returns packed pixels, and Tiff.GetR and Tiff.GetG extract the red
                // and green bytes for the averages.
                Assert.True(rgba.Average(Tiff.GetR) > rgba.Average(Tiff.GetG) * 1.4);
            }
        }

        [Fact]
        public void AutoExposureReachesTheReferenceAndSwitchesOff()
        {
            // Target 25 with a maximum exposure of 1000000 is expected to settle near 5000. The
            // device's own Exposure Auto switch must be left off afterwards.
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
            camera.UpdateCameraActualValues();
            var a = camera.GenericCameraProperties.ActualVals;
            Assert.Equal(new double[] { 12000, 6, 40, 800, 600 }, new double[] { a.ExposureTime, a.Gain, a.Contrast, a.ImageWidth, a.ImageHeight });

            // BlackShade sets the black level, and UpdateBlackBalance reads it back into
            // BlackBalance.
            camera.BlackShade(12);
            camera.UpdateBlackBalance();
            Assert.Equal(12, camera.GenericCameraProperties.BlackBalance);

            camera.SetParamter(Enums.Parameters.EXPOSURE, 3000);
            // In the Bgr image, channel 2 is red and channel 1 is green. With red scaled by
            // 100/64, red must average more than 1.4 times green.
            camera.WhiteBalance(100, 64, 30);
            camera.GetShot();
            var tinted = rec.NextImage(camera);
            Assert.True(Pixels.Mean(tinted, 2) > Pixels.Mean(tinted, 1) * 1.4);
            // Automatic white balance is switched on and then off. The shot taken afterwards must
            // have blue and red within 3% of green, so the test expects the balance that was found
            // to remain after switching off.
            camera.WhiteBalanceAuto();
            camera.StopAutoWhiteBalance();
            camera.GetShot();
            var balanced = rec.NextImage(camera);
            Assert.InRange(Pixels.Mean(balanced, 2) / Pixels.Mean(balanced, 1), 0.97, 1.03);
            Assert.InRange(Pixels.Mean(balanced, 0) / Pixels.Mean(balanced, 1), 0.97, 1.03);
        }
    }
}
