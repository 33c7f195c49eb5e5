using System;
using System.IO;
using System.Linq;
using BitMiracle.LibTiff.Classic;
using CameraLib;
using Emgu.CV;
using Emgu.CV.Structure;
using Xunit;

namespace MiteRex.Tests.CameraLibTests
{
    public class BaslerCameraTests : IDisposable
    {
        readonly BaslerCamera camera = new BaslerCamera();
        readonly Recorder rec;

        /// <summary>
        /// The Recorder is built before any camera call, so no event the test causes is missed.
        /// </summary>
        public BaslerCameraTests() { rec = new Recorder(camera); }

        /// <summary>
        /// This runs after every test, including those that never opened the camera or already
        /// disconnected it.
        /// </summary>
        public void Dispose() { camera.Disconnect(); }

        [Fact]
        public void OpenReadsLimitsResolutionsAndModesThenDisconnects()
        {
            // The status starts at Still, so the last assertion shows that Disconnect itself
            // raised Disconnected.
            Enums.CameraStatus status = Enums.CameraStatus.Still;
            camera.Events.CameraStatusChangeEvent += (s, e) => status = e;

            Assert.Equal(0, camera.Open());
            var p = camera.GenericCameraProperties;
            Assert.True(p.Connected);
            Assert.Equal("acA800-standin", p.ID);
            Assert.Equal(new double[] { 20, 1000000 }, p.Limits.ExposureTime);
            Assert.Equal(24, p.Limits.GainMax);
            // There are seven live resolutions. Index 6, the last, is the 160-wide one that
            // LiveFeedDeliversFrames selects.
            Assert.Equal(7, camera.GetLiveResolutions().Length);
            Assert.Equal("800 x 600, Full Resolution", camera.GetShotResolutions()[0]);
            Assert.Equal("400 x 300, ROI Center", camera.GetShotResolutions()[4]);
            Assert.Equal(new[] { "Monochrome" }, camera.GetModes());

            camera.Disconnect();
            // p is the properties object fetched before Disconnect, and its Connected flag must
            // now read false.
            Assert.False(p.Connected);
            Assert.Equal(Enums.CameraStatus.Disconnected, status);
        }

        [Fact]
        public void LiveFeedDeliversFramesAtTheChosenLiveResolution()
        {
            camera.Open();
            // With no count, the feed runs until it is aborted. Its first frame has the default
            // full width of 800.
            camera.StartLiveFeed();
            Assert.Equal(800, rec.NextImage(camera).Width);
            rec.NextImage(camera);
            camera.AbortLiveFeed();
            Assert.False(camera.GenericCameraProperties.isLive);
            // This drains frames still queued when the feed stopped, so the counted run below
            // starts from an empty queue.
            while (rec.Images.TryTake(out _, 300)) { }

            camera.SelectLiveResolution("267 x 200");
            // The live resolution is chosen by name here. Its frames are expected to be 266 wide,
            // not the 267 the name gives. StartLiveFeed(2) must deliver exactly two frames, and
            // the 500 ms TryTake checks that no third one arrives.
            camera.StartLiveFeed(2);
            for (int i = 0; i < 2; i++)
            {
                var img = rec.NextImage(camera);
                Assert.Equal(266, img.Width);
                Assert.Equal(200, img.Height);
            }
            Assert.False(rec.Images.TryTake(out _, 500));

            // This chooses by index. The loop waits until the two-frame run has ended, and then
            // one GrabLiveFrame must give a single frame at index 6, 160 wide.
            camera.SelectLiveResolution(6);
            while (camera.GenericCameraProperties.isLive) System.Threading.Thread.Sleep(10);
            camera.GrabLiveFrame();
            Assert.Equal(160, rec.NextImage(camera).Width);
        }

        [Fact]
        public void ShotGivesOneFrameAtTheShotResolution()
        {
            camera.Open();
            // Shot resolution 4 is "400 x 300, ROI Center", as OpenReadsLimits checks.
            camera.SelectShotResolution(4);
            camera.GetShot();
            var img = rec.NextImage(camera);
            Assert.Equal(400, img.Width);
            Assert.Equal(300, img.Height);
            // CurrentResolution follows the shot resolution just used, and one GetShot gives
            // exactly one image.
            Assert.Equal("400 x 300, ROI Center", camera.CurrentResolution);
            Assert.False(rec.Images.TryTake(out _, 300));

            // Taken during the live feed (long frames: the live worker is waiting for one): the ended live worker leaves the shot's grab alone.
            camera.SetParamter(Enums.Parameters.EXPOSURE, 50000);
            camera.StartLiveFeed();
            Assert.Equal(800, rec.NextImage(camera).Width);
            System.Threading.Thread.Sleep(20);
            camera.GetShot();
            // Live frames 800 wide may still arrive before the shot. The loop skips them until the
            // 400 x 300 shot frame comes.
            while ((img = rec.NextImage(camera)).Width == 800) { }
            Assert.Equal((400, 300), (img.Width, img.Height));
        }

        [Fact]
        public void ShotSaveWritesEachFormatAndReportsIt()
        {
            camera.Open();
            string path = Pixels.TempPath("shot");
            // PixelsPerMicron 2 is 2 × 10000 = 20000 pixels per centimetre, which is the TIFF X
            // resolution with unit CENTIMETER. The Exposure of 8000 in the credentials is applied
            // to the camera, as the ActualVals check below shows.
            camera.ShotSaveWrap(new ImageSaveCredentials { SavePath = path, FileFormat = Enums.SaveType.tif, PixelsPerMicron = 2, Exposure = 8000 });
            Assert.Equal(path + ".tif", Recorder.Next(rec.Saved));
            Assert.Equal(Enums.ImageCaptureResult.OK, Recorder.Next(rec.Results));
            using (Tiff tif = Tiff.Open(path + ".tif", "r"))
            {
                Assert.Equal(800, tif.GetField(TiffTag.IMAGEWIDTH)[0].ToInt());
                Assert.Equal(8, tif.GetField(TiffTag.BITSPERSAMPLE)[0].ToInt());
                Assert.Equal(20000, tif.GetField(TiffTag.XRESOLUTION)[0].ToDouble(), 3);
                Assert.Equal(ResUnit.CENTIMETER, (ResUnit)tif.GetField(TiffTag.RESOLUTIONUNIT)[0].ToInt());
            }
            Assert.Equal(8000, camera.GenericCameraProperties.ActualVals.ExposureTime);

            foreach (var type in new[] { Enums.SaveType.png, Enums.SaveType.jpg, Enums.SaveType.bmp })
            {
                // This overload takes a path and a type. The extension is the enum name, and the
                // file's first two bytes must match that format's entry in Magic.
                camera.ShotSaveWrap(path, type);
                string saved = Recorder.Next(rec.Saved);
                Assert.Equal(path + "." + type, saved);
                Assert.Equal(Magic[type], File.ReadAllBytes(saved).Take(2).ToArray());
            }
        }

        /// <summary>
        /// These are the first two bytes of the PNG, JPEG and BMP file signatures.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<Enums.SaveType, byte[]> Magic = new System.Collections.Generic.Dictionary<Enums.SaveType, byte[]>
        {
            { Enums.SaveType.png, new byte[] { 0x89, (byte)'P' } }, { Enums.SaveType.jpg, new byte[] { 0xFF, 0xD8 } }, { Enums.SaveType.bmp, new byte[] { (byte)'B', (byte)'M' } }
        };

        [Fact]
        public void SaveFailureIsReported()
        {
            camera.Open();
            // TempPath names a directory but never creates it. Saving inside it therefore fails
            // with ERROR_SAVING_IMAGE and raises no ImageSavedEvent.
            camera.ShotSaveWrap(Path.Combine(Pixels.TempPath("missing"), "shot"), Enums.SaveType.png);
            Assert.Equal(Enums.ImageCaptureResult.ERROR_SAVING_IMAGE, Recorder.Next(rec.Results));
            Assert.Empty(rec.Saved);
        }

        [Fact]
        public void WithoutACameraNothingIsTaken()
        {
            // Each call here runs with no camera open, either before Open or after Disconnect. The
            // test expects them to do nothing and not throw.
            camera.ShotSaveWrap(Pixels.TempPath("none"), Enums.SaveType.png);
            camera.StartLiveFeed();
            camera.AutoExposeWrap(2);
            camera.Open();
            camera.Disconnect();
            camera.GrabLiveFrame();
            // Half a second without an image, a result or an auto-exposure event is taken to mean
            // nothing started.
            Assert.False(rec.Images.TryTake(out _, 500));
            Assert.Empty(rec.Results);
            Assert.Empty(rec.AEComplete);
        }

        [Fact]
        public void AGrabThatFailsGivesNoImageAndEndsTheRun()
        {
            var errors = new System.Collections.Concurrent.BlockingCollection<string>();
            camera.Events.Error += (s, e) => errors.Add(e);
            camera.Open();
            // This reads BaslerCamera's private field Camera by reflection and closes the device
            // under it, so the grabs that follow fail.
            var device = (Basler.Pylon.Camera)typeof(BaslerCamera).GetField("Camera", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(camera);
            device.Close();
            camera.GetShot();
            // The failing shot and the failing auto exposure must each raise an Error event.
            Recorder.Next(errors);
            camera.AutoExposeWrap(4);
            Recorder.Next(errors);
            Assert.False(rec.Images.TryTake(out _, 300));
            // The failed runs must leave isLive off within a second.
            Assert.True(Wait.For(() => !camera.GenericCameraProperties.isLive, 1000));

            // Once the device is reopened, a counted live feed works again. The failed auto
            // exposure still reports no AECompleteEvent.
            device.Open();
            camera.StartLiveFeed(1);
            Assert.Equal(800, rec.NextImage(camera).Width);
            Assert.False(rec.AEComplete.TryTake(out _, 300));
        }

        [Fact]
        public void AutoExposureReachesTheTargetBrightness()
        {
            camera.Open();
            // 5000 is the exposure right after Open.
            Assert.Equal(5000, camera.GenericCameraProperties.ActualVals.ExposureTime);
            // With default targets, auto exposure should settle near 10000 and report true. The
            // last frame it delivered must average 120 to 135 in channel 0.
            camera.AutoExposeWrap(4);
            Assert.True(Recorder.Next(rec.AEComplete));
            Assert.InRange(camera.GenericCameraProperties.ActualVals.ExposureTime, 9500, 10500);
            var last = rec.Images.ToArray().Select(i => camera.GetBGRByteFromIInput(i)).Last();
            Assert.InRange(Pixels.Mean(last), 120, 135);

            // The second argument acts as a brightness target. Targets 25 and 75 are expected near
            // 5000 and 15000, the same 1:3 ratio as the targets, with the default run's 10000
            // between them.
            camera.AutoExposeWrap(4, 25, 100000, 0);
            Assert.True(Recorder.Next(rec.AEComplete));
            Assert.InRange(camera.GenericCameraProperties.ActualVals.ExposureTime, 4500, 5500);
            camera.AutoExposeWrap(4, 75, 100000, 0);
            Assert.True(Recorder.Next(rec.AEComplete));
            Assert.InRange(camera.GenericCameraProperties.ActualVals.ExposureTime, 14000, 16000);
        }

        [Fact]
        public void ParametersAreReflectedByActualValuesAndInvertFlipsFrames()
        {
            camera.Open();
            camera.SetParamter(Enums.Parameters.EXPOSURE, 12000);
            camera.SetParamter(Enums.Parameters.GAIN, 6);
            camera.SetParamter(Enums.Parameters.CONTRAST, 0.5);
            camera.SetParamter(Enums.Parameters.SHARPNESS, 2);
            camera.SetParamter(Enums.Parameters.NOISE_REDUCTION, 1);
            // UpdateCameraActualValues reads the device back into ActualVals, which must then hold
            // each value just set.
            camera.UpdateCameraActualValues();
            var a = camera.GenericCameraProperties.ActualVals;
            Assert.Equal(new double[] { 12000, 6, 0.5, 2, 1 }, new[] { a.ExposureTime, a.Gain, a.Contrast, a.Sharpness, a.NoiseReduction });

            camera.SetParamter(Enums.Parameters.EXPOSURE, 2000);
            camera.GetShot();
            double plain = Pixels.Mean(rec.NextImage(camera));
            camera.SetParamter(Enums.Parameters.INVERTED, true);
            camera.GetShot();
            // Inverting maps each pixel p to 255 − p. So the mean of the inverted shot must equal
            // 255 minus the plain mean, to one decimal place.
            Assert.Equal(255 - plain, Pixels.Mean(rec.NextImage(camera)), 1);
        }
    }
}
