/*
 * Reads an experiment file, then brings up the Z, X and XY stages, the lights, the focus lens and
 * the camera one after another. It checks these devices and runs the experiment, printing its
 * events. A device with no port argument gets its simulated or default type. X and XY are homed
 * before the next device starts, and all the devices go into one ExperimentDeviceProperties that
 * both the check and the run use. Returns 1 when the file is rejected, the check fails or an error
 * event arrives during the run, and 0 otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CameraLib;
using MiteRex.HighLevelDeviceControl;
using MiteRex.Properties;
using Check = MiteRex.Experiment.Experiment;

// Runs an experiment file on the instrument: the devices' Simulation types, or the INDIGO devices (or their stand-ins) on the
// ports given as z=, x=, xy=, lights=, lens= (the lens an Optotune); the Basler camera. Prints the run's events until it ends.
class Program
{
    static int Main(string[] args)
    {
        // Every argument containing '=' becomes a key (the text before its first '=') and a value
        // (the rest), so "xy=COM4" maps xy to COM4. A repeated key makes ToDictionary throw.
        var options = args.Where(a => a.Contains("=")).ToDictionary(a => a.Substring(0, a.IndexOf('=')), a => a.Substring(a.IndexOf('=') + 1));
        string Port(string name) => options.TryGetValue(name, out string value) ? value : null;
        // The first argument without '=' is the experiment file. With none, sample-experiment.xml
        // beside the executable is used.
        string file = args.FirstOrDefault(a => !a.Contains("=")) ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-experiment.xml");

        var experiment = new ImagePropertiesArray();
        // Any non-zero result from CollectJSON ends the program before any device is opened.
        if (experiment.CollectJSON(file) != 0)
        {
            Console.WriteLine("Not an experiment file: " + file);
            return 1;
        }
        experiment.ApplicationSetup.Experiment.Path = Port("out") ?? Path.GetTempPath();
        Console.WriteLine($"Experiment {experiment.ApplicationSetup.Experiment.ExperimentName}: {experiment.ApplicationSetup.Experiment.ExperimentSections} sections, " +
            $"{experiment.ImageProps.Count} profiles, {experiment.ApplicationSetup.Experiment.XYMode}, into {experiment.ApplicationSetup.Experiment.Path}");

        // The same id string goes by ref into every Init and is printed straight after each one,
        // before the next Init gets it.
        string id = "";
        var z = new ZStage();
        z.Init(0.001m, 50, ref id, Port("z"), Port("z") == null ? ZStage.ZType.Simulation : ZStage.ZType.Indigo);
        Console.WriteLine("Z: " + id);
        var x = new XStage();
        var xHome = new ManualResetEventSlim();
        // The handler is attached before OriginSearch starts, so a homing that finishes at once
        // still sets the event.
        x.OriginSearchFinnishedEvent += xHome.Set;
        x.Init(Port("x") == null ? MotorTypes.SaturnMotors : MotorTypes.IndigoXYControllerTwoAxis, ref id, Port("x"), 1);
        Console.WriteLine("X: " + id);
        x.OriginSearch(0, 10, 30, 20);
        // Waits at most 10 s and ignores the result, so the set-up goes on and SetupSequence is
        // sent even if homing has not finished.
        xHome.Wait(10000);
        x.SetupSequence(new decimal[] { 0, 100 }, new decimal[] { 10, 10 }, 30);
        var xy = new XYStage();
        var xyHome = new ManualResetEventSlim();
        xy.XYinPosition += xyHome.Set;
        xy.Init(ref id, Port("xy"), 1, Port("xy") == null ? XYStage.XYType.Simulation : XYStage.XYType.IndigoXY);
        Console.WriteLine("XY: " + id);
        xy.OriginSearch();
        xyHome.Wait(10000);
        xy.XYinPosition -= xyHome.Set;
        var lights = new GPIOControl();
        lights.Init(ref id, Port("lights"), Port("lights") == null ? GPIOControl.GPIOType.Simulation : GPIOControl.GPIOType.IndigoGPIO);
        Console.WriteLine("Lights: " + id);
        var lens = new OptoFocus();
        lens.Init(ref id, Port("lens"), Port("lens") == null ? OptoFocus.FocusType.Simulation : OptoFocus.FocusType.Optotune);
        Console.WriteLine("Lens: " + id);
        var camera = new BaslerCamera();
        camera.Open();
        Console.WriteLine("Camera: " + camera.GenericCameraProperties.ID);

        var devices = new ExperimentDeviceProperties(z, x, lights, new ZEncoder(), xy, new DualFilter(), new TurretChanger(), null, camera, lens,
            new OpticalProperties(OpticTypes.Zoom, 0, new decimal[2]), new Misc(0, 0, false, false, false, false, 0), new TimeoutSettings(TimeoutType.Abort, 10000, 0));
        bool ok = false;
        // Only XYStage and Focus are flagged for use. CheckDevices sets ok by ref, and its entries
        // are printed before ok is tested.
        var check = Check.CheckDevices(devices, new Check.DeviceUseCollection { XYStage = true, Focus = true }, ref ok);
        foreach (var device in check)
            Console.WriteLine($"Check {device.Key}: {device.Value}");
        if (!ok)
            return 1;

        // The set-up's part for a Montage file: the XY montage grid from the profile, and the stitching parameters measured when the file has none.
        var setup = experiment.ApplicationSetup.Experiment;
        if (setup.XYMode == ExperimentProperties.Experiment.XYMode.Montage)
        {
            var grid = experiment.ImageProps[0].XYStageImageProperties;
            // The grid comes from the first profile only: its start position, its image counts
            // cast to int, and its X and Y step sizes.
            xy.CalculateMontagePositions(grid.StartPostion, (int)grid.XImages, (int)grid.YImages, new[] { grid.StepSizeX, grid.StepSizeY });
            if (setup.StitchingParameters.Count == 0)
            {
                var compensation = new MiteRex.StitchingCompensation();
                var measured = new ManualResetEventSlim();
                compensation.StitchingCompensationComplete += (s, e) => { Console.WriteLine("Stitching compensation: " + e); measured.Set(); };
                var variables = new MiteRex.StitchingCompensatorVariables();
                variables.SetVariables(setup.FramesPerAE, setup.MaxAEExposure, setup.MaxAEGainExposure, setup.UseAE, new[] { lens.Properties.MinPosition, lens.Properties.MaxPosition }, 100, true);
                compensation.SetInputs(camera, lens, xy, variables);
                compensation.BeginCompensation();
                // Blocks with no timeout until StitchingCompensationComplete fires, so the
                // measured parameters are read only after that.
                measured.Wait();
                setup.StitchingParameters = compensation.stitchingParameters;
            }
        }

        var run = new MiteRex.Experiment.ExperimentLogic();
        var ended = new ManualResetEventSlim();
        bool failed = false;
        // SectionNumber is printed plus one, so section 0 shows as 1 of SectionMax.
        run.ExperimentEvents.ExperimentStatusUpdate += (s, e) => Console.WriteLine($"[section {run.SectionInformation.SectionNumber + 1}/{run.SectionInformation.SectionMax}] {e}");
        run.ExperimentEvents.ExperimentInfoUpdate += (s, e) => Console.WriteLine("Info: " + e);
        run.ExperimentEvents.MinorUpdate += (s, e) => Console.WriteLine("Note: " + e);
        run.ExperimentEvents.ExperimentError += (s, e) => { failed = true; Console.WriteLine("Error: " + e); ended.Set(); };
        // Only a false argument ends the wait. A completion with true leaves the program waiting
        // for a later event.
        run.ExperimentEvents.ExperimentComplete += (s, e) => { if (!e) ended.Set(); };
        camera.Events.ImageSavedEvent += (s, path) => Console.WriteLine("Saved " + path);
        run.StartExperiment(experiment, devices, false, 0);
        ended.Wait();
        Thread.Sleep(200); // a timeout reports its error just after the completion
        Console.WriteLine(failed ? "Experiment failed." : $"Experiment complete in {(DateTime.Now - run.SectionInformation.ExperimentStartTime).TotalSeconds:0.0} s.");
        return failed ? 1 : 0;
    }
}
