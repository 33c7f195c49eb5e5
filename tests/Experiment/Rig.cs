/*
 * Builds a simulated instrument and a small experiment file for the run tests. The constructor
 * initialises each stage, light, lens and camera, homes the X and XY stages, and bundles them into
 * ExperimentDeviceProperties. It then writes the experiment and prepare settings and one image
 * profile for each requested index. The camera's saved-image events are gathered in Saved.
 * Completion and WaitFor give the tests timed waits on the run's events and on polled conditions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CameraLib;
using MiteRex.HighLevelDeviceControl;
using MiteRex.Properties;
using Xunit;
using XYMode = MiteRex.Properties.ExperimentProperties.Experiment.XYMode;

namespace MiteRex.Tests
{
    /// <summary>The instrument on its Simulation types and the Basler stand-in, and a small experiment writing into a fresh folder.</summary>
    public class Rig
    {
        /// <summary>
        /// Each rig writes into its own random temp folder, so tests do not share output files.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "rig-" + Path.GetRandomFileName());
        public readonly ZStage Z = new ZStage();
        public readonly XStage X = new XStage();
        public readonly XYStage XY = new XYStage();
        public readonly GPIOControl Lights = new GPIOControl();
        public readonly OptoFocus Lens = new OptoFocus();
        public readonly BaslerCamera Camera = new BaslerCamera();
        public readonly ExperimentDeviceProperties Devices;
        public readonly ImagePropertiesArray File = new ImagePropertiesArray();
        public readonly List<string> Saved = new List<string>();

        public Rig(XYMode mode = XYMode.Still, int profiles = 1, int sections = 2)
        {
            string id = "";
            Z.Init(0.001m, 50, ref id, "", ZStage.ZType.Simulation);
            X.Init(MotorTypes.SaturnMotors, ref id, "", 1);
            // The origin search leaves X homed. CheckDevicesTests shows that skipping it gives
            // OriginSearchRequired.
            X.OriginSearch(0, 0, 0, 0);
            X.SetupSequence(new decimal[] { 0, 100 }, new decimal[] { 10, 10 }, 10);
            XY.Init(ref id, "", 1, XYStage.XYType.Simulation);
            // Blocks until the XY origin search reports in position, then unsubscribes so later
            // moves do not touch the event.
            var origin = new ManualResetEventSlim();
            XY.XYinPosition += origin.Set;
            XY.OriginSearch();
            Assert.True(origin.Wait(5000));
            XY.XYinPosition -= origin.Set;
            Lights.Init(ref id, "", GPIOControl.GPIOType.Simulation);
            Lens.Init(ref id, "", OptoFocus.FocusType.Simulation);
            Assert.Equal(0, Camera.Open());
            // Saves may be reported off the test thread, so the list is filled under a lock.
            Camera.Events.ImageSavedEvent += (s, path) => { lock (Saved) Saved.Add(path); };
            // The Z encoder, filter and turret changer are passed in uninitialised.
            // CheckDevicesTests initialises them itself where it needs them.
            Devices = new ExperimentDeviceProperties(Z, X, Lights, new ZEncoder(), XY, new DualFilter(), new TurretChanger(), null, Camera, Lens,
                new OpticalProperties(OpticTypes.Zoom, 0, new decimal[2]), new Misc(0, 0, false, false, false, false, 0), new TimeoutSettings(TimeoutType.None, 5000, 0));
            // The experiment and the prepare run share the section count, with step sizes of 5 and
            // 20.
            File.UpdateApplicationSettings(new Properties.Experiment { Path = Dir, ExperimentName = "Run", XYMode = mode, ExperimentSections = sections, ExperimentStepSize = 5 },
                new Prepare { PrepareSections = sections, PrepareStepSize = 20 });
            // Profile i is named Pi, focuses at 10·i, and is placed at X 10 + i. Its montage
            // starts at X 30·i and covers 2 × 1 images.
            for (int i = 0; i < profiles; i++)
                File.AddImageSetup(new ImageProperties
                {
                    imgName = "P" + i,
                    FocusValue = 10 * i,
                    camProperties = new CameraImageProperties { CameraExposureTime = 0.002, ResolutionIndexShot = 2 },
                    lightProperties = new LightImageProperties { Light1 = true, Light1Int = 50 },
                    XYStageImageProperties = new XYStageImageProperties { Positions = new decimal[] { 10 + i, 20 }, StartPostion = new decimal[] { 30 * i, 40 }, XImages = 2, YImages = 1 },
                });
        }

        /// <summary>Blurs each frame the more, the farther the lens is from where the block face is in focus.</summary>
        public void InFocusAt(Func<int> lens)
        {
            Camera.Events.CameraImageEvent += (s, img) =>
            {
                // The blur sigma is the lens offset divided by 5. For a lens at 30 and a face in
                // focus at 45, the offset is 15 and sigma is 3. A zero-size kernel lets OpenCV
                // derive the kernel size from sigma.
                int off = Math.Abs(Lens.Properties.CurrentPosition - lens());
                if (off > 0)
                    Emgu.CV.CvInvoke.GaussianBlur(img, (Emgu.CV.IOutputArray)img, new System.Drawing.Size(0, 0), off / 5.0);
            };
        }

        /// <summary>
        /// For example, Expect("Run", "P0", "P0_000000") gives Dir/Run/P0/P0_000000.jpg.
        /// </summary>
        public string Expect(params string[] parts) => Path.Combine(Dir, Path.Combine(parts) + ".jpg");

        /// <summary>Listens for the run's completion from now on; the waiter gives its flag (true: an error), or null if it never came in time.</summary>
        public static Func<int, bool?> Completion(Experiment.ExperimentEvents events)
        {
            bool? result = null;
            var done = new ManualResetEventSlim();
            // The flag is stored before the event is set, so a waiter that sees the set also sees
            // the flag.
            events.ExperimentComplete += (s, e) => { result = e; done.Set(); };
            return ms => done.Wait(ms) ? result : null;
        }

        /// <summary>
        /// Polls every 10 ms until the condition holds or ms elapse.
        /// </summary>
        public static bool WaitFor(Func<bool> done, int ms = 10000)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < ms)
                Thread.Sleep(10);
            // Checks once more, so a condition that turns true right at the deadline still counts.
            return done();
        }
    }
}
