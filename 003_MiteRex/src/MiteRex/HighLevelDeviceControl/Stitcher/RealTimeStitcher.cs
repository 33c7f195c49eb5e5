/*
 * Queues stitching jobs and runs them one at a time in the background. AddFolder appends a job
 * whose fetch folder exists. A one-second timer started by Init takes the oldest job whenever the
 * BackgroundWorker is idle, removes it from the queue and starts a new worker, which hands the
 * folder to the indigo stitcher. When the stitcher raises MethodComplete, its current image is
 * saved as a JPEG under the save folder. The queue is locked because callers, the timer and the
 * worker touch it on different threads. Init must run first, since AddFolder ignores jobs while no
 * stitcher is set.
 */
using Emgu.CV.Structure;
using Emgu.CV;
using IndigoStitcher;
using MiteRex.Stitcher;
using SeldeTia.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Timers;

namespace MiteRex.HighLevelDeviceControl.Stitcher
{
    /// <summary>
    /// A type declared in this namespace takes precedence over the same-named one imported from
    /// MiteRex.Stitcher, so RealTimeStitcher uses this one.
    /// </summary>
    public class StitcherSaveProperties
    {
        public string FetchPath { get; internal set; }
        public string ProfileName { get; internal set; }
        public int BatchNumber { get; internal set; }

        public StitcherSaveProperties(string FetchPath, string ProfileName, int BatchNumber)
        {
            this.FetchPath = FetchPath;
            this.ProfileName = ProfileName;
            this.BatchNumber = BatchNumber;
        }
    }

    public class RealTimeStitcher
    {
        //indigo stitching variables
        StitcherIndigo indigoStitcher;

        string SaveFolder = "";
        private List<StitcherSaveProperties> FoldersToStitch = new List<StitcherSaveProperties>();
        public BackgroundWorker stitchBW = new BackgroundWorker();
        private System.Timers.Timer stitchChecker = new System.Timers.Timer();
        /// <summary>
        /// Job most recently taken off the queue. The worker reads its fetch path, and the
        /// completion handler builds the save path from it.
        /// </summary>
        private StitcherSaveProperties CurrentStitchFolder;
        private Image<Bgr, Byte> Stitch = new Image<Bgr, byte>(0, 0);



        public event EventHandler<string> ExperimentInfoUpdate;

        /// <summary>
        /// Writes to the console and then raises ExperimentInfoUpdate on whatever thread called it.
        /// That may be the caller's thread, the timer's or the worker's.
        /// </summary>
        public virtual void InvokeExperimentInfoUpdate(string Update)
        {
            Console.WriteLine(Update);
            if (ExperimentInfoUpdate != null)
            {
                ExperimentInfoUpdate(this, Update);
            }
        }


        /// <summary>
        /// Drops every queued job. A job already handed to the worker keeps running, and its
        /// completion handler still runs.
        /// </summary>
        public void ClearPath()
        {
            InvokeExperimentInfoUpdate("[STITCHER]Removing existing files, will finnish stitching final files...");
            lock (FoldersToStitch) FoldersToStitch.Clear();
        }

        /// <summary>
        /// Call before AddFolder. Starts a timer that fires every second on a thread-pool thread.
        /// The queue list is replaced, so jobs added earlier are discarded.
        /// </summary>
        public void Init(string SaveFolder, StitcherIndigo stitcherIndigo)
        {
            InvokeExperimentInfoUpdate("[STITCHER]Initilsing Stitcher...");
            this.indigoStitcher = stitcherIndigo;
            this.SaveFolder = SaveFolder;
            FoldersToStitch = new List<StitcherSaveProperties>();
            stitchChecker = new System.Timers.Timer();
            stitchChecker.Interval = 1000; //query every second
            stitchChecker.Enabled = true;
            stitchChecker.Elapsed += StitchChecker_Elapsed;
            stitchChecker.Start();
            InvokeExperimentInfoUpdate("[STITCHER]Stitcher OK");
        }

        /// <summary>
        /// Starts at most one job per tick, and only when the worker is idle and the queue is
        /// non-empty. The oldest job becomes current, is removed and is started, so jobs run in the
        /// order they were added.
        /// </summary>
        private void StitchChecker_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (FoldersToStitch) // AddFolder and ClearPath change it on their callers' threads
            if (!stitchBW.IsBusy)
            {
                if (FoldersToStitch.Count != 0)
                {
                    CurrentStitchFolder = FoldersToStitch[0];
                    RemoveFolder(FoldersToStitch[0]);
                    RunStitchFolder();

                }
            }
        }

        /// <summary>
        /// Called with the queue lock already held by StitchChecker_Elapsed. List.Remove drops the
        /// first occurrence, which is the head entry passed in.
        /// </summary>
        private void RemoveFolder(StitcherSaveProperties Folder)
        {
            InvokeExperimentInfoUpdate("[STITCHER]Removed Folder :" + Folder.FetchPath);
            FoldersToStitch.Remove(Folder);
        }


        /// <summary>
        /// Jobs are accepted only after Init has set the stitcher and only if the fetch folder
        /// passes the existence check. A missing folder is reported and the job is dropped.
        /// </summary>
        public void AddFolder(StitcherSaveProperties Selection)
        {
            if (indigoStitcher != null)
            {
                if (DirectoryTools.CheckIfFolderExists(Selection.FetchPath, false))
                {
                    lock (FoldersToStitch) FoldersToStitch.Add(Selection);
                    InvokeExperimentInfoUpdate("[STITCHER]Added Folder :" + Selection.FetchPath);
                }
                else
                {
                    InvokeExperimentInfoUpdate("Fetch path does not exist :" + Selection.FetchPath);
                }
            }
        }

        /// <summary>
        /// A fresh worker is created for each job, with both handlers attached before it starts.
        /// </summary>
        public void RunStitchFolder()
        {
            if (!stitchBW.IsBusy)
            {
                stitchBW = new BackgroundWorker();
                stitchBW.DoWork += StitchBW_DoWork;
                stitchBW.RunWorkerCompleted += StitchBW_RunWorkerCompleted;
                stitchBW.RunWorkerAsync();
            }
        }

        private void StitchBW_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        /// <summary>
        /// Subscribes to MethodComplete before starting the stitch so the completion handler can
        /// save the result. That handler unsubscribes itself, so subscriptions do not pile up
        /// across jobs that complete.
        /// </summary>
        private void StitchBW_DoWork(object sender, DoWorkEventArgs e)
        {
            if (indigoStitcher != null)
            {
                InvokeExperimentInfoUpdate("[STITCHER] Running External Thread For Image :" + CurrentStitchFolder.FetchPath);

                indigoStitcher.MethodComplete += IndigoStitcher_MethodComplete;

                indigoStitcher.ApplyStichAsIs(CurrentStitchFolder.FetchPath);
            }
        }


        /// <summary>
        /// Builds the path SaveFolder\Montage\ProfileName\ProfileName_NNNNNN.jpg, zero-padding the
        /// batch number to six digits; for example, profile "A" with batch 42 gives
        /// Montage\A\A_000042.jpg. The folder check with true must succeed before the save happens.
        /// Any exception while saving is reported together with the stitcher's message e.
        /// </summary>
        private void IndigoStitcher_MethodComplete(object sender, string e)
        {
            if (indigoStitcher != null)
            {
                indigoStitcher.MethodComplete -= IndigoStitcher_MethodComplete;
                InvokeExperimentInfoUpdate("[STITCHER] Stitch Complete");
                Console.WriteLine(System.IO.Path.Combine(SaveFolder, "Montage", CurrentStitchFolder.ProfileName, CurrentStitchFolder.ProfileName + "_" + CurrentStitchFolder.BatchNumber.ToString().PadLeft(6, '0') + ".jpg"));
                try
                {
                    if (DirectoryTools.CheckIfFolderExists(System.IO.Path.Combine(SaveFolder, "Montage", CurrentStitchFolder.ProfileName), true))
                    {
                        indigoStitcher.CurrentImage.Save(System.IO.Path.Combine(SaveFolder, "Montage", CurrentStitchFolder.ProfileName, CurrentStitchFolder.ProfileName + "_" + CurrentStitchFolder.BatchNumber.ToString().PadLeft(6, '0') + ".jpg"));
                    }
                }
                catch (Exception ex)
                {
                    InvokeExperimentInfoUpdate(e);
                    InvokeExperimentInfoUpdate("[STITCHER] Montage not saved :" + ex.Message);
                }

            }
        }


    }
}
