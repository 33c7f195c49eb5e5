/*
 * Stitches captured folders in the background, one at a time. Init supplies the stitcher and save
 * folder, and AddFolder then queues folders. A one-second timer polls the queue; when the
 * BackgroundWorker is idle, it takes the oldest entry and starts the worker. The worker applies
 * the stitcher's existing transforms to that folder and writes a jpg under
 * SaveFolder/Montage/<profile name>. FoldersToStitch is used from the caller's thread and the
 * timer thread, hence the locks around it.
 */
using IndigoStitcher;
using Newtonsoft.Json;
using SeldeTia.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Timers;

namespace MiteRex.Stitcher
{
    public class RealTimeStitcher
    {
        private string SaveFolder = "";
      
        private List<StitcherSaveProperties> FoldersToStitch = new List<StitcherSaveProperties>();
        public BackgroundWorker stitchBW = new BackgroundWorker();
        StitcherIndigo indigoStitcher;
        private Timer stitchChecker = new Timer();
        private Emgu.CV.Image<Emgu.CV.Structure.Bgr, byte> Stitch = new Emgu.CV.Image<Emgu.CV.Structure.Bgr, byte>(0, 0);

        StitcherSaveProperties CurrentStitchFolder;
        /// <summary>
        /// Must run before AddFolder, which ignores folders while no stitcher is set. Each call
        /// starts a fresh empty queue and a new timer.
        /// </summary>
        public void Init(string SaveFolder, StitcherIndigo stitcherIndigo)
        {
            Console.WriteLine("[STITCHER]Initilsing Stitcher...");
            this.indigoStitcher = stitcherIndigo;
            this.SaveFolder = SaveFolder;

            FoldersToStitch = new List<StitcherSaveProperties>();
            stitchChecker = new Timer();
            stitchChecker.Interval = 1000; // In milliseconds
            stitchChecker.Enabled = true;
            stitchChecker.Elapsed += StitchChecker_Elapsed;
            stitchChecker.Start();
            Console.WriteLine("[STITCHER]Stitcher OK");

        }

        private void StitchChecker_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (FoldersToStitch) // AddFolder changes it on its caller's thread
            if (!stitchBW.IsBusy)
            {
                // The oldest entry becomes CurrentStitchFolder and leaves the queue before the
                // worker starts. The IsBusy check keeps CurrentStitchFolder from changing while
                // the worker runs.
                if (FoldersToStitch.Count != 0)
                {
                    CurrentStitchFolder = FoldersToStitch[0];
                    RemoveFolder(FoldersToStitch[0]);
                    RunStitchFolder();

                }

            }
        }

        private void RemoveFolder(StitcherSaveProperties Folder)
        {
            Console.WriteLine("[STITCHER]Removed Folder :" + Folder?.ToString());
            FoldersToStitch.Remove(Folder);
        }
        public void AddFolder(StitcherSaveProperties Selection)
        {

            if (indigoStitcher != null)
            {
                // Folders whose fetch path fails the check are logged and skipped.
                if (DirectoryTools.CheckIfFolderExists(Selection.FetchPath, true))
                {
                    lock (FoldersToStitch) FoldersToStitch.Add(Selection);
                    Console.WriteLine("[STITCHER]Added Folder :" + Selection.FetchPath);
                }
                else
                {
                    Console.WriteLine("Fetch path does not exist :" + Selection.FetchPath);
                }

            }
        }

        public void RunStitchFolder()
        {
            if (!stitchBW.IsBusy)
            {
                // A new worker is created for each run, so handlers from earlier runs are not
                // attached a second time.
                stitchBW = new BackgroundWorker();
                stitchBW.DoWork += StitchBW_DoWork;
                stitchBW.RunWorkerCompleted += StitchBW_RunWorkerCompleted;
                stitchBW.RunWorkerAsync();
            }


        }

        private void StitchBW_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }
        private void StitchBW_DoWork(object sender, DoWorkEventArgs e)
        {

            if (indigoStitcher != null)
            {
                Console.WriteLine("[STITCHER] Running External Thread");

                // Stitching runs only if the Montage/<ProfileName> output folder passes the check.
                // The output file is <ProfileName>_<BatchNumber padded to six digits>.jpg; batch
                // 42 of profile A gives A_000042.jpg.
                if (DirectoryTools.CheckIfFolderExists(System.IO.Path.Combine(SaveFolder, "Montage", CurrentStitchFolder.ProfileName), true))
                {
                    // Subscribed for each run and removed again in IndigoStitcher_MethodComplete,
                    // so each completion is handled once.
                    indigoStitcher.MethodComplete += IndigoStitcher_MethodComplete;
                    indigoStitcher.ApplyStichAsIs(CurrentStitchFolder.FetchPath, System.IO.Path.Combine(SaveFolder, "Montage", CurrentStitchFolder.ProfileName, CurrentStitchFolder.ProfileName + "_" + CurrentStitchFolder.BatchNumber.ToString().PadLeft(6, '0') + ".jpg"));
                }
            }
          
        }
        /// <summary>
        /// On completion, logs the result and unsubscribes itself.
        /// </summary>
        private void IndigoStitcher_MethodComplete(object sender, string e)
        {
            if (indigoStitcher != null)
            {
                Console.WriteLine("[STITCHER] Stitch Complete");
                indigoStitcher.MethodComplete -= IndigoStitcher_MethodComplete;
                try
                {

                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
        }
    }
}
