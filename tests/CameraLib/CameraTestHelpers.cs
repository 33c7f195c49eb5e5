/*
 * Recorder turns a camera's four events into blocking queues that a test can wait on, and Pixels
 * measures images and names scratch files. The handlers only add to the queues, so images and
 * results raised on camera worker threads wait there until the test takes them. Events raised
 * before a Recorder is built are not collected.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using CameraLib;
using Emgu.CV;
using Emgu.CV.Structure;
using Xunit;

namespace MiteRex.Tests.CameraLibTests
{
    // Collects what a camera reports through its Events, and waits for it with a timeout.
    class Recorder
    {
        public readonly BlockingCollection<IInputArray> Images = new BlockingCollection<IInputArray>();
        public readonly BlockingCollection<string> Saved = new BlockingCollection<string>();
        public readonly BlockingCollection<Enums.ImageCaptureResult> Results = new BlockingCollection<Enums.ImageCaptureResult>();
        public readonly BlockingCollection<bool> AEComplete = new BlockingCollection<bool>();

        public Recorder(Camera camera)
        {
            camera.Events.CameraImageEvent += (s, e) => Images.Add(e);
            camera.Events.ImageSavedEvent += (s, e) => Saved.Add(e);
            camera.Events.ImageSavedResultEvent += (s, e) => Results.Add(e);
            camera.Events.AECompleteEvent += (s, e) => AEComplete.Add(e);
        }

        /// <summary>
        /// Waits up to the given number of seconds, 10 by default. If nothing arrives, it fails the
        /// test with "nothing arrived in time" and does not block forever.
        /// </summary>
        public static T Next<T>(BlockingCollection<T> items, int seconds = 10)
        {
            Assert.True(items.TryTake(out T item, TimeSpan.FromSeconds(seconds)), "nothing arrived in time");
            return item;
        }

        /// <summary>
        /// The next image is converted with the camera's own GetBGRByteFromIInput, so tests always
        /// see 8-bit BGR.
        /// </summary>
        public Image<Bgr, byte> NextImage(Camera camera) => camera.GetBGRByteFromIInput(Next(Images));
    }

    static class Pixels
    {
        /// <summary>
        /// Averages one channel over every pixel. In a Bgr image, channel 0 is blue, 1 is green and
        /// 2 is red. An empty image gives 0/0, which is NaN.
        /// </summary>
        public static double Mean(Image<Bgr, byte> img, int channel = 0)
        {
            double sum = 0;
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                    sum += img.Data[y, x, channel];
            return sum / (img.Width * img.Height);
        }

        public static string TempPath(string name)
        {
            // Only the shared cameralib-tests folder is created. The returned name is made unique
            // by a GUID and exists neither as a file nor as a directory.
            string dir = Path.Combine(Path.GetTempPath(), "cameralib-tests");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name + "-" + Guid.NewGuid().ToString("N"));
        }
    }
}
