/*
 * Drives full experiment runs of ExperimentLogic on a simulated Rig and watches its events. The
 * runs cover still, montage, multi-position and prepare runs, plus auto exposure, auto pause,
 * pause and resume, the abort variants and device timeouts. Each test subscribes Rig.Completion
 * before StartExperiment. The waiter then returns false for a clean finish, true for an error, or
 * null if nothing came in time. Paths are checked through rig.Expect against the files the camera
 * reports as saved.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IndigoStitcher;
using MiteRex.Experiment;
using MiteRex.HighLevelDeviceControl.Stitcher;
using MiteRex.Properties;
using Xunit;
using XYMode = MiteRex.Properties.ExperimentProperties.Experiment.XYMode;

namespace MiteRex.Tests
{
    public class ExperimentLogicTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own runner
        /// and status lists.
        /// </summary>
        private readonly ExperimentLogic run = new ExperimentLogic();
        private readonly List<string> statuses = new List<string>(), info = new List<string>();

        public ExperimentLogicTests()
        {
            // The lists are filled under a lock because the events come from the running
            // experiment while the test thread waits.
            run.ExperimentEvents.ExperimentStatusUpdate += (s, e) => { lock (statuses) statuses.Add(e); };
            run.ExperimentEvents.ExperimentInfoUpdate += (s, e) => { lock (info) info.Add(e); };
        }

        /// <summary>
        /// Gives the rig a real-time stitcher over a 2×2 custom grid in the rig's folder. It also
        /// sets AttemptStitch, so montage shots are handed on for stitching.
        /// </summary>
        private void FeedStitcher(Rig rig)
        {
            var stitcher = new RealTimeStitcher();
            var grid = new StitcherIndigo(); // two tiles a row, edge to edge
            grid.CreateFromCustom(0, 0, 2, 2, 100, false, false, false, false, false, new[] { 0, 0 }, IndigoStitcher.Enums.GrayColours.Off, new System.Drawing.Point[0], new System.Drawing.Point[0], 0);
            stitcher.Init(rig.Dir, grid);
            rig.Devices.Stitcher = stitcher;
            rig.Devices.Misc.AttemptStitch = true;
        }

        [Fact]
        public void StillRunSavesOneImagePerSectionReportingEachSection()
        {
            // Still mode, one profile and two sections.
            var rig = new Rig(XYMode.Still, 1, 2);
            var sections = new List<int>();
            int sectionUpdates = 0;
            // Records the runner's section number at the moment each image is saved.
            rig.Camera.Events.ImageSavedEvent += (s, e) => sections.Add(run.SectionInformation.SectionNumber);
            run.ExperimentEvents.ExperimentSectionUpdate += (s, e) => sectionUpdates++;

            var complete = Rig.Completion(run.ExperimentEvents);

            run.StartExperiment(rig.File, rig.Devices, false, 0);

            // False means the run finished without an error within 20 s.
            Assert.False(complete(20000));
            // With a single profile in still mode, files go straight under the experiment folder
            // as Run_000000, Run_000001, and so on.
            Assert.Equal(new[] { rig.Expect("Run", "Run_000000"), rig.Expect("Run", "Run_000001") }, rig.Saved);
            Assert.Equal(new[] { 0, 1 }, sections);
            // Two sections raise a single section update.
            Assert.Equal(1, sectionUpdates);
            Assert.Equal(2, run.SectionInformation.SectionMax);
            Assert.Equal(rig.Saved, run.CurrentImageInformation.ImageFiles[0]);
        }

        [Fact]
        public void MontageRunShootsEveryProfileAtEveryGridPositionAndFeedsTheStitcher()
        {
            // Montage mode, two profiles and three sections.
            var rig = new Rig(XYMode.Montage, 2, 3);
            // A 2×1 montage. The saves below show X at 100 and then 150 for the two grid
            // positions.
            rig.XY.CalculateMontagePositions(new decimal[] { 100, 100 }, 2, 1, new decimal[] { 50, 50 });
            // The second grid position carries a focus compensation of 7.
            rig.File.ApplicationSetup.Experiment.StitchingParameters = new List<StitchingParameters> { new StitchingParameters(), new StitchingParameters { FocusCompensation = 7 } };
            FeedStitcher(rig);
            var at = new List<string>();
            // Records X position and lens position as "x/lens" for each saved image.
            rig.Camera.Events.ImageSavedEvent += (s, e) => at.Add(rig.XY.Properties.Position[0] + "/" + rig.Lens.Properties.CurrentPosition);

            var complete = Rig.Completion(run.ExperimentEvents);

            run.StartExperiment(rig.File, rig.Devices, false, 0);

            Assert.False(complete(20000));
            var expected = new List<string>();
            // The order is section, then grid position, then profile. Each file sits at
            // Run/P/P_00000s/P_00000s_00000p.
            for (int section = 0; section < 3; section++)
                for (int position = 0; position < 2; position++)
                    foreach (string p in new[] { "P0", "P1" })
                        expected.Add(rig.Expect("Run", p, p + "_00000" + section, p + "_00000" + section + "_00000" + position));
            Assert.Equal(expected, rig.Saved);
            // The lens value is the profile's FocusValue plus the position's compensation. At X
            // 100, P0 gives 0 and P1 gives 10. At X 150 they give 0+7=7 and 10+7=17. This repeats
            // for each of the three sections.
            Assert.Equal(Enumerable.Repeat(new[] { "100/0", "100/10", "150/7", "150/17" }, 3).SelectMany(a => a), at);
            foreach (string p in new[] { "P0", "P1" })
                for (int section = 0; section < 3; section++)
                    Assert.True(Rig.WaitFor(() => System.IO.File.Exists(rig.Expect("Montage", p, p + "_00000" + section)), 30000), p + " section " + section + " not stitched");
        }

        [Fact]
        public void ARunThatReachesItsLastSectionEndsWithTheStatusComplete()
        {
            var rig = new Rig(XYMode.Still, 1, 2);

            var complete = Rig.Completion(run.ExperimentEvents);

            run.StartExperiment(rig.File, rig.Devices, false, 0);

            Assert.False(complete(20000));
            // The last status raised is "Complete", and SectionInformation reports the same.
            Assert.Equal("Complete", statuses.Last());
            Assert.Equal("Complete", run.SectionInformation.CurrentStatus);
        }

        [Fact]
        public void ACameraShotThatFailsEndsTheRunWithAnError()
        {
            var rig = new Rig(XYMode.Still, 1, 2);
            rig.Devices.Camera = new CameraLib.ICCamera(); // never opened: its shot throws
            string error = null;
            run.ExperimentEvents.ExperimentError += (s, e) => error = e;

            var complete = Rig.Completion(run.ExperimentEvents);

            run.StartExperiment(rig.File, rig.Devices, false, 0);

            // True means the run completed with its error flag set.
            Assert.True(complete(10000));
            // The error text is polled rather than read at once.
            Assert.True(Rig.WaitFor(() => error != null));
            Assert.StartsWith("Error while completing Taking Image P0", error);
        }

        [Fact]
        public void MultiPositionRunShootsEachProfileAtItsOwnPosition()
        {
            // Multi-position mode, two profiles and one section.
            var rig = new Rig(XYMode.MultiPosition, 2, 1);
            var at = new List<decimal>();
            rig.Camera.Events.ImageSavedEvent += (s, e) => at.Add(rig.XY.Properties.Position[0]);

            var complete = Rig.Completion(run.ExperimentEvents);

            run.StartExperiment(rig.File, rig.Devices, false, 0);

            Assert.False(complete(20000));
            // Each profile's shot is saved in that profile's own subfolder.
            Assert.Equal(new[] { rig.Expect("Run", "P0", "P0_000000"), rig.Expect("Run", "P1", "P1_000000") }, rig.Saved);
            // Each profile is shot at the X value of its own Positions, 10 + i, so 10 and 11.
            Assert.Equal(new decimal[] { 10, 11 }, at);
        }

        [Fact]
        public void MultiPositionMontageRunShootsAGridPerProfileAndFeedsTheStitcher()
        {
            var rig = new Rig(XYMode.MultiPositionMontage, 2, 2);
            // Saving as png changes only the extension of the expected paths.
            rig.File.ApplicationSetup.Experiment.FileFormat = FileFormat.png;
            FeedStitcher(rig);
            var at = new List<decimal>();
            rig.Camera.Events.ImageSavedEvent += (s, e) => at.Add(rig.XY.Properties.Position[0]);

            var complete = Rig.Completion(run.ExperimentEvents);

            run.StartExperiment(rig.File, rig.Devices, false, 0);

            Assert.False(complete(20000));
            var expected = new List<string>();
            // Unlike montage mode, the order here is section, then profile, then grid position.
            for (int section = 0; section < 2; section++)
                foreach (string p in new[] { "P0", "P1" })
                    for (int position = 0; position < 2; position++)
                        expected.Add(System.IO.Path.ChangeExtension(rig.Expect("Run", p, p + "_00000" + section, p + "_00000" + section + "_00000" + position), "png"));
            Assert.Equal(expected, rig.Saved);
            // Each profile's grid begins at its own StartPostion X, which is 0 or 30, followed by
            // a second tile one unit further. The same four positions repeat for the second
            // section.
            Assert.Equal(new decimal[] { 0, 1, 30, 31, 0, 1, 30, 31 }, at);
            Assert.True(Rig.WaitFor(() => System.IO.File.Exists(rig.Expect("Montage", "P1", "P1_000000")), 30000));
        }

        [Fact]
        public void PrepareRunCutsTheSectionsAndSavesNoImage()
        {
            var rig = new Rig(XYMode.Still, 1, 3);
            // The Z step position is noted before the prepare run.
            int start = rig.Z.Properties.StepPosition;

            var complete = Rig.Completion(run.ExperimentEvents);

            run.StartExperiment(rig.File, rig.Devices, true, 0);

            Assert.False(complete(20000));
            Assert.Empty(rig.Saved);
            // Three prepare sections of PrepareStepSize 20 move Z by 3 × 20 = 60 steps, with one
            // "Moving Blade" status for each cut.
            Assert.Equal(start + 3 * 20, rig.Z.Properties.StepPosition);
            Assert.Equal(3, statuses.Count(s => s == "Moving Blade"));
        }

        [Fact]
        public void AutoExposureRunsEverySectionsPerAESections()
        {
            var rig = new Rig(XYMode.Still, 1, 3);
            rig.File.ApplicationSetup.Experiment.UseAE = true;
            // Auto exposure is requested every section.
            rig.File.ApplicationSetup.Experiment.SectionsPerAE = 1;

            var complete = Rig.Completion(run.ExperimentEvents);

            run.StartExperiment(rig.File, rig.Devices, false, 0);

            Assert.False(complete(20000));
            Assert.Equal(3, rig.Saved.Count);
            // Over three sections, "Auto Exposing" is reported twice.
            Assert.Equal(2, statuses.Count(s => s == "Auto Exposing"));
            // The profile's exposure in the file, set by the rig to 0.002, is rewritten into the
            // range 0.01 to 1.
            Assert.InRange(rig.File.ImageProps[0].camProperties.CameraExposureTime, 0.01, 1);
        }
    
        /// <summary>
        /// Runs the action on the first status equal to the one given. The flag keeps later repeats
        /// of the same status from running it again.
        /// </summary>
        private void WhenStatus(string status, System.Action action)
        {
            bool once = false;
            run.ExperimentEvents.ExperimentStatusUpdate += (s, e) => { if (e == status && !once) { once = true; action(); } };
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)] // compound optics: the turret goes to its clearance position between sections
        public void AutoPauseEveryTwoSectionsPausesAfterTheSecondAndTheFourthCompletes(bool compound)
        {
            // Four sections with an auto pause every two.
            var rig = new Rig(XYMode.Still, 1, 4);
            if (compound)
            {
                string id = "";
                rig.Devices.TurretChanger.Init(ref id, "", HighLevelDeviceControl.TurretChanger.ChangerType.SIMULATION);
                rig.Devices.OpticalProperties = new OpticalProperties(OpticTypes.Compound, 0, new decimal[2]);
            }
            rig.File.ApplicationSetup.Experiment.UseAutoPause = true;
            rig.File.ApplicationSetup.Experiment.AutoPauseValue = 2;
            var paused = new ManualResetEventSlim();
            run.ExperimentEvents.ExperimentPaused += (s, e) => paused.Set();

            var complete = Rig.Completion(run.ExperimentEvents);

            run.StartExperiment(rig.File, rig.Devices, false, 0);
            // The first pause comes with two images saved.
            Assert.True(paused.Wait(10000));
            Assert.Equal(2, rig.Saved.Count);
            // The event is reset before resuming, so a later pause would show in IsSet.
            paused.Reset();
            run.Resume(rig.File, rig.Devices);

            Assert.False(complete(20000));
            // After resuming, the run finishes all four sections with no further pause event.
            Assert.False(paused.IsSet);
            Assert.Equal(Enumerable.Range(0, 4).Select(i => rig.Expect("Run", "Run_00000" + i)), rig.Saved);
        }

        [Fact]
        public void APauseOnceAtTheLastSectionLetsTheRunComplete()
        {
            var rig = new Rig(XYMode.Still, 1, 2);
            // A one-time pause set for section 2 of a two-section run. The run completes and no
            // pause event is raised.
            rig.File.ApplicationSetup.Experiment.UseAutoPause_Once = 1;
            rig.File.ApplicationSetup.Experiment.AutoPauseValue_Once = 2;
            var paused = new ManualResetEventSlim();
            run.ExperimentEvents.ExperimentPaused += (s, e) => paused.Set();

            var complete = Rig.Completion(run.ExperimentEvents);

            run.StartExperiment(rig.File, rig.Devices, false, 0);
            Assert.False(complete(20000));
            Assert.False(paused.IsSet);
        }

        [Fact]
        public void PauseStopsAtTheSectionEndAndResumeGoesOnWithTheNextSection()
        {
            var rig = new Rig(XYMode.Still, 1, 3);
            var paused = new ManualResetEventSlim();
            run.ExperimentEvents.ExperimentPaused += (s, e) => paused.Set();
            // A pause is asked for at the first blade move. One image is already saved when the
            // pause takes effect.
            WhenStatus("Moving Blade", run.Pause);

            var complete = Rig.Completion(run.ExperimentEvents);

            run.StartExperiment(rig.File, rig.Devices, false, 0);
            Assert.True(paused.Wait(10000));
            Assert.Single(rig.Saved);
            run.Resume(rig.File, rig.Devices);

            Assert.False(complete(20000));
            // Resuming carries on with sections 1 and 2, so there are no gaps or repeats in the
            // file names.
            Assert.Equal(new[] { rig.Expect("Run", "Run_000000"), rig.Expect("Run", "Run_000001"), rig.Expect("Run", "Run_000002") }, rig.Saved);
        }

        [Fact]
        public void AbortRequestAndAbortAtSectionEndFinishTheSectionFirst()
        {
            // A single RequestAbort and AbortSectionEnd are each tried in turn, at the first blade
            // move.
            foreach (bool request in new[] { true, false })
            {
                var rig = new Rig(XYMode.Still, 1, 3);
                // A fresh runner for each pass, separate from the class's shared one.
                var logic = new ExperimentLogic();
                logic.ExperimentEvents.ExperimentStatusUpdate += (s, e) => { if (e == "Moving Blade") { if (request) logic.RequestAbort(); else logic.AbortSectionEnd(); } };

                var complete = Rig.Completion(logic.ExperimentEvents);

                logic.StartExperiment(rig.File, rig.Devices, false, 0);

                Assert.False(complete(20000));
                // Only section 0's image exists, and the completion flag is false, meaning no
                // error.
                Assert.Equal(new[] { rig.Expect("Run", "Run_000000") }, rig.Saved);
            }
        }

        [Fact]
        public void ASecondAbortRequestOrAForceAbortStopsAtOnce()
        {
            // The first pass sends RequestAbort twice. The second pass sends ForceAbort once.
            foreach (bool force in new[] { false, true })
            {
                var rig = new Rig(XYMode.Still, 1, 3);
                var logic = new ExperimentLogic();
                string error = null;
                logic.ExperimentEvents.ExperimentError += (s, e) => error = e;
                var cutting = new ManualResetEventSlim();
                logic.ExperimentEvents.ExperimentStatusUpdate += (s, e) => { if (e == "Moving Blade") cutting.Set(); };

                var complete = Rig.Completion(logic.ExperimentEvents);

                logic.StartExperiment(rig.File, rig.Devices, false, 0);
                // Waits until the run is cutting before it aborts.
                Assert.True(cutting.Wait(10000));
                if (force)
                    logic.ForceAbort();
                else
                {
                    logic.RequestAbort();
                    logic.RequestAbort();
                }

                // Either completion flag is accepted here. The error text below tells the two
                // passes apart.
                Assert.NotNull(complete(20000));
                Assert.True(Rig.WaitFor(() => !rig.X.Properties.SequenceRunning));
                // Leaves time for any late save to be reported before the list is checked as
                // empty.
                Thread.Sleep(300);
                Assert.Empty(rig.Saved);
                Assert.False(logic.SectionInformation.isRunning);
                // A force abort raises "Force aborted", while a double request raises no error.
                Assert.Equal(force ? "Force aborted" : null, error);
            }
        }

        [Fact]
        public void ADeviceThatNeverAnswersTimesOutAsTheTimeoutTypeSays()
        {
            // A camera that is never opened makes the first shot wait until the timeout setting
            // acts.
            foreach (var type in new[] { TimeoutType.Abort, TimeoutType.Retry, TimeoutType.None })
            {
                var rig = new Rig(XYMode.Still, 1, 2);
                rig.Devices.Camera = new CameraLib.BaslerCamera(); // never opened: no image ever comes
                rig.Devices.TimeoutSettings = new TimeoutSettings(type, 2000, 1);
                var logic = new ExperimentLogic();
                string error = null;
                int restarts = 0;
                logic.ExperimentEvents.ExperimentError += (s, e) => error = e;
                logic.ExperimentEvents.MinorUpdate += (s, e) => { if (e.StartsWith("Attempting to restart section")) restarts++; };

                var complete = Rig.Completion(logic.ExperimentEvents);

                logic.StartExperiment(rig.File, rig.Devices, false, 0);

                // With no timeout action, the run neither completes nor errors within 2.5 s.
                if (type == TimeoutType.None)
                    Assert.Null(complete(2500));
                else
                {
                    Assert.NotNull(complete(20000));
                    Assert.True(Rig.WaitFor(() => error != null));
                    Assert.Equal("Timeout while completing :Taking Image P0", error);
                }
                // Only Retry reports a section restart, and it does so exactly once.
                Assert.Equal(type == TimeoutType.Retry ? 1 : 0, restarts);
            }
        }
}
}
