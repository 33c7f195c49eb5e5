/*
 * Opens a BaslerCamera, takes one shot as tif and then as png under the name shot in the folder
 * given as the first argument (or the temp folder), and prints one save report per shot. Returns 1
 * when Open gives anything but 0.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using CameraLib;

// Opens the Basler camera, takes a shot and saves it as tif and as png; prints the saved paths.
class Program
{
    static int Main(string[] args)
    {
        string folder = args.Length > 0 ? args[0] : Path.GetTempPath();
        var camera = new BaslerCamera();
        if (camera.Open() != 0)
        {
            Console.WriteLine("No camera.");
            return 1;
        }
        var reports = new BlockingCollection<string>();
        camera.Events.ImageSavedEvent += (s, path) => reports.Add("Saved " + path);
        camera.Events.ImageSavedResultEvent += (s, result) => { if (result != Enums.ImageCaptureResult.OK) reports.Add("Not saved: " + result); };
        foreach (Enums.SaveType format in new[] { Enums.SaveType.tif, Enums.SaveType.png })
        {
            camera.ShotSaveWrap(new ImageSaveCredentials { SavePath = Path.Combine(folder, "shot"), FileFormat = format, Exposure = 10000, PixelsPerMicron = 1 });
            // Reads one report per shot and waits at most 10 s, so a report that comes late is
            // read by the next shot's wait.
            Console.WriteLine(reports.TryTake(out string report, TimeSpan.FromSeconds(10)) ? report : "Timed out.");
        }
        camera.Disconnect();
        return 0;
    }
}
