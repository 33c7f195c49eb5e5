/*
 * Stitches folders of images into single panoramas with an Emgu CV stitcher in scans mode. It can
 * stitch one chosen folder, or keep watching a dataset folder and stitch each new subfolder in
 * turn. In watching mode a timer picks the first subfolder, in sorted order, that is not yet
 * completed. Once that folder holds the required image count, or a skip is requested, its path and
 * a numbered save path go to a BackgroundWorker, which loads, stitches and writes the result. The
 * completion handler marks the folder done and advances the number; pause and stop act at once
 * only when the worker is idle, otherwise later ticks finish them.
 */
using BitMiracle.LibTiff.Classic;
using System;
using System.Collections.Generic;

using Emgu.CV;
using Emgu.CV.Cuda;
using System.ComponentModel;
using Emgu.CV.CvEnum;


using Emgu.CV.Util;
using System.Timers;
using SeldeTia.Util;
using Emgu.CV.Structure;
using Emgu.Util;
using Emgu.CV.Features2D;
using Emgu.CV.Stitching;
using System.IO;


namespace SeldeTia.Imaging.StitchingOpenCV
{
    public class Stitching
    {



        /// <summary>
        /// Raised after every worker run, with the result text (stitcher status name or error
        /// message) passed as the sender instead of this object.
        /// </summary>
        public delegate void StitchComplete(object sender, EventArgs e);
        public event StitchComplete BackgroundStitchComplete;

        /// <summary>
        /// A System.Timers.Timer with no synchronizing object raises Elapsed on thread pool
        /// threads, not on the UI thread.
        /// </summary>
        System.Timers.Timer StitchTimer = new System.Timers.Timer();
        BackgroundWorker StitcherBW = new BackgroundWorker();
        /// <summary>
        /// Written on the worker thread by StichImages and read by the completion handler; holds
        /// the stitcher status name or an "Stitch Error:" message.
        /// </summary>
        private string LastStitchResult = "";
        /// <summary>
        /// Set only when a stop or pause is requested while the worker is busy; later ticks see the
        /// flag and retry the stop or pause.
        /// </summary>
        private bool aborted = false;
        private bool paused = false;
        /// <summary>
        /// Set by Skip and cleared by the next tick that starts a stitch.
        /// </summary>
        private bool skipStitch = false;


        /// <summary>
        /// One stitcher instance is reused for every run; runs cannot overlap because
        /// RunWorkerAsync refuses to start while the worker is busy.
        /// </summary>
        Emgu.CV.Stitching.Stitcher stitcher = new Emgu.CV.Stitching.Stitcher(Emgu.CV.Stitching.Stitcher.Mode.Scans);
        Emgu.CV.Features2D.AKAZE detector = new AKAZE(AKAZE.DescriptorType.Mldb, 0, 3, 0.001f, 4, 4, KAZE.Diffusivity.PmG2);

        public StitchingProperties properties = new StitchingProperties();

        public Stitching()
        {
            StitcherBW.DoWork += StitcherBW_DoWork;
            StitcherBW.RunWorkerCompleted += StitcherBW_RunWorkerCompleted;
            StitchTimer.Elapsed += StitchTimer_Elapsed;
        }


        /// <summary>
        /// Public progress and settings of the recurring run, read by callers for status display
        /// and replaced by a fresh instance on every start.
        /// </summary>
        public class StitchingProperties
        {
            public bool isReccuringStitcherRunning = false;
            public string DatasetPath;
            public int NumberOfImages;
            public string CurrentWorkingDirectory;
            public MiteRex.Properties.ImageSavingInformation SavingInformation = new MiteRex.Properties.ImageSavingInformation();
            /// <summary>
            /// Full paths of folders already handled; a folder is picked only while it is absent
            /// from this list.
            /// </summary>
            public List<string> CompletedStitches = new List<string>();
            /// <summary>
            /// Number used in the next output file name; it rises by one per completed folder, so
            /// the third folder gets 000002.
            /// </summary>
            public int CurrentStitch = 0;

            public string LastStitchStatus = "-";
            public string CurrentStatus = "-";

            public bool isPaused = false;
            public bool isAborted = false;
            public bool isRunning = false;

            /// <summary>
            /// True while the tick is waiting for a folder to fill, telling callers that Skip has
            /// something to act on.
            /// </summary>
            public bool isSkipAllowed = false;

        }




        private StitchInputs stitchInputs = new StitchInputs();


        /// <summary>
        /// Folder to read and file to write, passed to the worker as its argument.
        /// </summary>
        public class StitchInputs
        {
            public void SetValues(string FilePath, string SavePath)
            {
                SavePathOutput = SavePath;
                StitchFilePath = FilePath;
            }

            public string SavePathOutput = "";
            public string StitchFilePath = "";
        }


        /// <summary>
        /// Throws when a recurring run is already active.
        /// </summary>
        public void StartReccuringStitcher(string FilePath, MiteRex.Properties.ImageSavingInformation savingInformation, int NumberofImages, bool UseOpenCL)
        {
            

            if (properties.isReccuringStitcherRunning == false)
            {

                aborted = false;
                paused = false;
                properties.isRunning = true;
                properties.isAborted = false;
                properties.isPaused = false;


                // The fresh object starts with an empty completed list and CurrentStitch 0, and
                // the flag assignments above land on the replaced object, so isRunning must be set
                // again below.
                properties = new StitchingProperties();
             
                // CvInvoke.UseOpenCL is a process-wide Emgu setting, so it also affects any other
                // CV code running in the process.
                CvInvoke.UseOpenCL = UseOpenCL;

                stitchInputs = new StitchInputs();


                properties.SavingInformation = savingInformation;
                properties.isReccuringStitcherRunning = true;
                properties.NumberOfImages = NumberofImages;
                properties.DatasetPath = FilePath;


                StitchTimer.Interval = 300;

                StitchTimer.Enabled = true;
                StitchTimer.Start();
                properties.isRunning = true;
            }
            else
            {
                throw new Exception("Recurring stitcher already running");
            }
        }


        /// <summary>
        /// Each tick either starts a stitch, reports that it is waiting for images, or, while the
        /// worker is busy or a pause or stop is pending, carries that request on.
        /// </summary>
        private void StitchTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            

            lock (StitchTimer) // ticks overlap on pool threads, and the worker completes on another
            if ((StitcherBW.IsBusy == false) && (properties.isRunning == true) && (paused == false) && (aborted == false))
            {
                properties.isRunning = true;
                properties.isAborted = false;
                properties.isPaused = false;
                try
                {



                    // The dataset folder is created if missing, and the list comes back sorted,
                    // which fixes the order in which folders are stitched.
                    List<string> UpdatedList = DirectoryTools.GetFolders(properties.DatasetPath);

                    // When every folder is done, indexing the empty list throws; the catch below
                    // logs it and the timer keeps polling until a new folder appears.
                    properties.CurrentWorkingDirectory = DirectoryTools.CompareLists(UpdatedList, properties.CompletedStitches)[0];
                    // The count is recursive and filtered by image extension: with NumberOfImages
                    // 20, a folder holding 19 images waits and one holding 20 is stitched.
                    if (DirectoryTools.ConditionalImageCount(properties.CurrentWorkingDirectory,properties.NumberOfImages) || skipStitch)
                    {
                        properties.isSkipAllowed = false;
                        skipStitch = false;
                        stitchInputs = new StitchInputs();

                        // Built from the container folder, prefix and current number, for example
                        // prefix "scan", number 3 and type tif give scan000003.tif; the folder is
                        // created if missing.
                        stitchInputs.SavePathOutput = DirectoryTools.ImageSavePathCreator(properties.SavingInformation.ContatinerFolderName, properties.SavingInformation.ImagePrefix, properties.CurrentStitch, properties.SavingInformation.ImgType, true);


                        stitchInputs.StitchFilePath = properties.CurrentWorkingDirectory;
                        // CurrentStitch is advanced only in the completion handler, so this status
                        // shows the number of the folder being stitched.
                        Stitch(stitchInputs);
                        Console.WriteLine("Stitcher: Stitching started");
                        properties.CurrentStatus = "Stitching -> " + properties.SavingInformation.ImagePrefix + properties.CurrentStitch.ToString().PadLeft(6, '0');

                    }
                    else
                    {

               
                       if (properties.isRunning == true)
                        {
                            properties.CurrentStatus = "Waiting ->" + DirectoryTools.GetNumberofFiles(properties.CurrentWorkingDirectory).ToString() + "/" + properties.NumberOfImages.ToString() + " images found (" + properties.SavingInformation.ImagePrefix + properties.CurrentStitch.ToString().PadLeft(6, '0') + ")";
                            properties.isSkipAllowed = true;
                        }
                        

                    }

                }
                catch( Exception ex) { Console.WriteLine("Stitcher: "+ex.ToString()); }



            }
            else
            {
             
                // Reached while the worker is busy or a pause or stop is pending; pause and stop
                // complete only on a tick that finds the worker idle.
                if (aborted == true) { StopRecurringStitcher(); } else   
                if(paused == true) { PauseStitcher(); } else   
                {
                    properties.CurrentStatus = "Stitching -> " + properties.SavingInformation.ImagePrefix + properties.CurrentStitch.ToString().PadLeft(6, '0');
                }

            }



        }
        /// <summary>
        /// RunWorkerAsync throws InvalidOperationException if the worker is already busy.
        /// </summary>
        private void Stitch(StitchInputs inputs)
        {            
            StitcherBW.RunWorkerAsync(inputs);
        }

        /// <summary>
        /// Saves into savingInformation.FolderPath with the caller's number and leaves the
        /// completed list alone. An existing output file or any other path failure surfaces as
        /// "Error creating save path". A busy worker surfaces as "Error stitching folder".
        /// </summary>
        public void StitchIndividualFolder(string FolderPath, MiteRex.Properties.ImageSavingInformation savingInformation, int numbering, bool UseOpenCL)
        {
            StitchInputs inputs = new StitchInputs();
            string SavePath = "";

            try
            {
                SavePath = DirectoryTools.ImageSavePathCreator(savingInformation.FolderPath, savingInformation.ImagePrefix, numbering, savingInformation.ImgType, true);
                if (File.Exists(SavePath))
                {
                    throw new Exception("File already exists");
                }
            }

             catch { throw new Exception("Error creating save path"); }
            try
            {
                inputs.SetValues(FolderPath, SavePath);

                Stitch(inputs);
            }
            catch { throw new Exception("Error stitching folder"); }

        }
        /// <summary>
        /// RunWorkerAsync is called from timer ticks, so this may run on a pool thread, hence the
        /// lock shared with the tick.
        /// </summary>
        private void StitcherBW_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
                LastStitchResult = "Stitch Error:" + e.Error.Message;
            // Raised before the bookkeeping below, so handlers still see the old CurrentStitch;
            // e.Error is set only when GetImages throws outside StichImages, for example on a
            // missing folder.
            BackgroundStitchComplete?.Invoke(LastStitchResult, EventArgs.Empty);



            lock (StitchTimer)
            if (stitchInputs.StitchFilePath == properties.CurrentWorkingDirectory && !properties.CompletedStitches.Contains(properties.CurrentWorkingDirectory)) // a one-off (StitchIndividualFolder) is no folder of the recurring run
            {
                // The folder is marked done whatever the stitcher status was, so a folder that
                // failed to stitch is not tried again.
                properties.CompletedStitches.Add(properties.CurrentWorkingDirectory);
                properties.CurrentStitch++;
            }
            properties.LastStitchStatus = LastStitchResult;
            properties.CurrentStatus = "Complete -> " + LastStitchResult + "  (" + properties.SavingInformation.ImagePrefix + properties.CurrentStitch.ToString().PadLeft(6, '0') + ")";


        }


        /// <summary>
        /// Acts only during a recurring run.
        /// </summary>
        public void PauseStitcher()
        {

            if (properties.isReccuringStitcherRunning == true) 
            { 
                if(StitcherBW.IsBusy == false)
                {
                    properties.CurrentStatus = "Paused";
                    StitchTimer.Enabled = false;
                    StitchTimer.Stop();
                    properties.isRunning = false;
                    properties.isAborted = false;
                    properties.isPaused = true;
                    // Clearing this flag is what lets ResumeStitcher restart the timer.
                    properties.isReccuringStitcherRunning = false;


                }
                else
                {
                    properties.CurrentStatus = "Waiting to pause";
                    paused = true; 
                }
            }
        }

        /// <summary>
        /// Keeps the current properties, so the completed list and numbering carry on. Stop clears
        /// the same flag, so this also restarts a stopped run.
        /// </summary>
        public void ResumeStitcher()
        {
            if(properties.isReccuringStitcherRunning == false)
            {
                properties.isAborted = false;
                properties.isPaused = false;
                properties.isRunning = true;


                aborted = false;
                paused = false;
                properties.isReccuringStitcherRunning = true;
                properties.CurrentStatus = "Resuming";
                StitchTimer.Enabled = true;
                StitchTimer.Start();
            }

         
        }
        /// <summary>
        /// Runs on a pool thread.
        /// </summary>
        private void StitcherBW_DoWork(object sender, DoWorkEventArgs e)
        {
            StitchInputs inputs = e.Argument as StitchInputs;

            GetImages(inputs.StitchFilePath, inputs.SavePathOutput);


        }

        /// <summary>
        /// A stop requested while busy is completed by a later tick once the worker is free.
        /// </summary>
        public void StopRecurringStitcher()
        {
            if (properties.isReccuringStitcherRunning == true) {

                if(StitcherBW.IsBusy == true)
                {
                    aborted = true;
                    properties.CurrentStatus = "Waiting for stitcher to be free";
                }
                else
                {
                    StitchTimer.Enabled = false;
                    StitchTimer.Stop();
                    properties.CurrentStatus = "Aborted";
                    properties.isRunning = false;
                    properties.isAborted = true;
                    properties.isPaused = false;
                    properties.isReccuringStitcherRunning = false;
                }

            }

           
        }

        /// <summary>
        /// The next tick stitches the current folder whatever its image count; the flag waits while
        /// the worker is busy or while no unfinished folder exists.
        /// </summary>
        public void Skip()
        {
            skipStitch = true;
        }





        /// <summary>
        /// Reads every top-level file with no extension filter, unlike the recursive, filtered
        /// count that decided the folder was ready. The loaded Mats are disposed only after
        /// stitching has finished with them.
        /// </summary>
        private void GetImages(string path, string SavePath)
        {
            string[] files = System.IO.Directory.GetFiles(path);
            List<Mat> matLocal = new List<Mat>();

            foreach (string s in files)
            {
                Mat temp = CvInvoke.Imread(s, ImreadModes.AnyColor);



                Console.WriteLine(s);
                matLocal.Add(temp);

            }

            StichImages(matLocal, SavePath);
            foreach (Mat m in matLocal)
            {
                m.Dispose();
            }
        }





        /// <summary>
        /// Exceptions are caught here and turned into result text, so stitch failures reach the
        /// completion handler through LastStitchResult, not through e.Error.
        /// </summary>
        private void StichImages(List<Mat> images, string SavePath)
        {
            using (Mat stitched = new Mat())
            {
                using (VectorOfMat vm = new VectorOfMat())
                {
                    foreach (Mat m in images)
                    {
                        Console.WriteLine("Stitcher: Loading Images...");
                        vm.Push(m);
                    }
                    try
                    {

                        Stitcher.Status status = stitcher.Stitch(vm, stitched);

                        LastStitchResult = status.ToString();
                        if (status == Stitcher.Status.Ok)
                        {

                            // Imwrite picks the file format from the extension of SavePath.
                            CvInvoke.Imwrite(SavePath, stitched);
                        }

                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Stitch Error:" + ex.ToString());
                        LastStitchResult = "Stitch Error:" + ex.Message;
                    }
                }
            }
        }


    }
}
