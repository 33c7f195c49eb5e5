/*
 * Tests the older experiment runner through its plain Action events on the same simulated Rig.
 * That runner numbers its files from Run_000001, where ExperimentLogic starts at Run_000000.
 * Completion is read from the camera's saved list, because the last file can be saved after the
 * runner has finished.
 */
using System;
using System.Threading;
using Xunit;
using OlderExperiment = MiteRex.HighLevelDeviceControl.Experiment;

namespace MiteRex.Tests
{
    public class OlderRunnerTests
    {
        [Fact]
        public void EachSectionIsFocusedAutomaticallyThenShot()
        {
            // Autofocus scans the lens from 0 to 60 in steps of 15, which is five positions: 0,
            // 15, 30, 45 and 60. The frames are sharp only at 45.
            var rig = new Rig(sections: 2);
            var profile = rig.File.ImageProps[0];
            profile.AutoFocus = true;
            profile.AutoFocusRange = new[] { 0, 60 };
            profile.Step = 15;
            rig.InFocusAt(() => 45);
            var run = new OlderExperiment(10000);
            var finished = new ManualResetEventSlim();
            int cuts = 0, focusing = 0;
            run.ExperimentFinnished += finished.Set;
            run.SectionCut += () => cuts++;
            run.ExperimentUpdateInvoked += () => { if (run.CurrentStatus.StartsWith("Auto Focusing")) focusing++; };
            var shotAt = new System.Collections.Generic.List<int>();
            rig.Camera.Events.ImageSavedEvent += (s, e) => shotAt.Add(rig.Lens.Properties.CurrentPosition);

            run.RunExperiment(rig.File, rig.Devices, false, 0);

            Assert.True(finished.Wait(20000));
            Assert.True(Rig.WaitFor(() => rig.Saved.Count == 2)); // the camera saves the last shot after the runner has seen it
            Assert.Equal(new[] { rig.Expect("Run", "Run_000001"), rig.Expect("Run", "Run_000002") }, rig.Saved);
            Assert.Equal(2, cuts);
            // At least five "Auto Focusing" updates for each of the two sections.
            Assert.True(focusing >= 2 * 5);
            // Both shots are taken with the lens at 45, the sharpest position in the scan.
            Assert.Equal(new[] { 45, 45 }, shotAt);
        }

        [Fact]
        public void AutoExposureEachSectionShootsEachSectionOnceWithinTheExposureLimit()
        {
            var rig = new Rig(sections: 3);
            rig.File.ApplicationSetup.Experiment.UseAE = true;
            // The existing comment gives 0.5 s. The exposures below are asserted up to 500000,
            // which is 0.5 s written in microseconds.
            rig.File.ApplicationSetup.Experiment.MaxAEExposure = 0.5; // s
            var run = new OlderExperiment(10000);
            var finished = new ManualResetEventSlim();
            run.ExperimentFinnished += finished.Set;
            var exposures = new System.Collections.Generic.List<double>();
            rig.Camera.Events.ImageSavedEvent += (s, e) => exposures.Add(rig.Camera.GenericCameraProperties.ActualVals.ExposureTime);

            run.RunExperiment(rig.File, rig.Devices, false, 0);

            Assert.True(finished.Wait(30000));
            Assert.True(Rig.WaitFor(() => rig.Saved.Count == 3));
            // No fourth file turns up within 500 ms, so each section is shot once.
            Assert.False(Rig.WaitFor(() => rig.Saved.Count > 3, 500));
            Assert.Equal(new[] { rig.Expect("Run", "Run_000001"), rig.Expect("Run", "Run_000002"), rig.Expect("Run", "Run_000003") }, rig.Saved);
            Assert.All(exposures, us => Assert.InRange(us, 5000, 500000));
        }

        [Fact]
        public void WithoutTheFocusLensAutoFocusIsSkippedAndEachSectionShot()
        {
            var rig = new Rig(sections: 2);
            rig.File.ImageProps[0].AutoFocus = true;
            string id = "";
            // With the lens disconnected, autofocus is skipped and both sections are still shot.
            rig.Lens.Disconnect(ref id);
            var run = new OlderExperiment(10000);
            var finished = new ManualResetEventSlim();
            run.ExperimentFinnished += finished.Set;

            run.RunExperiment(rig.File, rig.Devices, false, 0);

            Assert.True(finished.Wait(20000));
            Assert.True(Rig.WaitFor(() => rig.Saved.Count == 2));
        }

        [Fact]
        public void AZStageThatDoesNotMoveStopsTheRunWhenTheStepIsChecked()
        {
            // The readout always reports 0 mm, so the encoder never sees Z move. The using block
            // disposes of it after the test.
            using (var readout = new Devices.ND280(Wait.Link()) { ScaleMM = () => 0 })
            {
                var rig = new Rig(sections: 2);
                rig.File.ApplicationSetup.Experiment.UseMaxVariance = true;
                // A 0 µm move against a 5 µm step is off by more than the allowed 2 µm. The run
                // errors before its first cut.
                rig.File.ApplicationSetup.Experiment.MaxZVariance = 2; // um, of a 5 um step
                string id = "";
                Assert.Equal(0, rig.Devices.ZEncoder.Init(ref id, readout.Link));
                var run = new OlderExperiment(10000);
                var error = new ManualResetEventSlim();
                int cuts = 0;
                run.ExperimentError += error.Set;
                run.SectionCut += () => cuts++;

                run.RunExperiment(rig.File, rig.Devices, false, 0);

                Assert.True(error.Wait(20000));
                Assert.Equal(0, cuts);
                // The encoder is disconnected before the readout it uses is disposed of.
                rig.Devices.ZEncoder.Disconnect(ref id);
            }
        }

        [Fact]
        public void PauseWaitsForResumeAndAbortStopsTheRun()
        {
            var rig = new Rig(sections: 3);
            var run = new OlderExperiment(10000);
            var paused = new ManualResetEventSlim();
            var finished = new ManualResetEventSlim();
            var aborted = new ManualResetEventSlim();
            run.ExperimentPaused += paused.Set;
            run.ExperimentFinnished += finished.Set;
            run.ExperimentAborted += aborted.Set;
            // Pauses only at the first section cut. The IsSet check keeps later cuts from pausing
            // again.
            run.SectionCut += () => { if (!paused.IsSet) run.PauseExperiment(); };

            run.RunExperiment(rig.File, rig.Devices, false, 0);
            Assert.True(paused.Wait(10000));
            // While paused, the runner reports that it is not running.
            Assert.False(run.isRunning);
            run.ResumeExperiment(rig.File, rig.Devices);
            Assert.True(Rig.WaitFor(() => rig.Saved.Count == 2));
            run.AbortExperiment();

            Assert.True(aborted.Wait(10000));
            // The abort raises the aborted event and not the finished one.
            Assert.False(finished.IsSet);
            Assert.False(run.isRunning);
        }
    }
}
