/*
 * Drives a capture-then-stitch montage. It moves an XY stage through its montage positions, saves
 * one camera image at each, then hands the folder to a StitcherIndigo. Control passes through
 * events. Reaching a position triggers an optional settle timer, and then a shot. The image-saved
 * event either advances the stage or, after the last position, starts stitching. The stitcher's
 * completion ends the run. Each handler first calls DetachEvents and then re-subscribes only what
 * the next step needs, so each step listens for the event that should follow it. Progress, images,
 * completion and errors are re-raised through this class's own events.
 */
using AForge;
using CameraLib;
using static CameraLib.Enums;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using IndigoStitcher;
using IndigoStitcher.Enums;
using MiteRex.HighLevelDeviceControl;
using MiteRex.Properties;
using SeldeTia.Util;
using System;
using System.Drawing;
using System.IO;
using System.Timers;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Timer = System.Timers.Timer;

namespace MiteRex.Stitcher
{
    public class QuickStitch
    {
        public bool isRunning = false;
        public event EventHandler<string> Update;
        /// <summary>
        /// Each Invoke method raises its event only when it has subscribers. Because they are
        /// virtual, a derived class can override each notification.
        /// </summary>
        public virtual void InvokeUpdate(string UpdateText)
        {
            Update?.Invoke(this, UpdateText);
        }
        public event EventHandler<string> Complete;
        public virtual void InvokeCompleteUpdate(string UpdateText)
        {
            Complete?.Invoke(this, UpdateText);
        }

        public event EventHandler<string> Error;
        public virtual void InvokeErrorUpdate(string UpdateText)
        {
            Error?.Invoke(this, UpdateText);
        }
        public event EventHandler<Image<Bgr, byte>> ImageUpdate;
        public virtual void InvokeImageUpdate(Image<Bgr, byte> UpdateImg)
        {
            ImageUpdate?.Invoke(this, UpdateImg);
        }
        /// <summary>
        /// Folder the shots are written to and later stitched from.
        /// </summary>
        string SavePath = "";
        int ImagesPerRow = 0;
        bool ReversedVertical = false;
        bool ReversedHorizontal = false;
        double ResizeVal = 100;
        /// <summary>
        /// Delay after the stage reports it is in position, before each shot; 0 shoots immediately.
        /// </summary>
        int XYSettleTimems = 1000;
        XYStage xYStage;
        ImagePropertiesArray ImagePropertiesArray;
        CameraLib.Camera Camera;
        /// <summary>
        /// Replaced by Init, LoadFromCustom and LoadStitchFromFile. DetachEvents dereferences it,
        /// so it must exist before any run's events fire.
        /// </summary>
        public StitcherIndigo indigoStitcher;

        /// <summary>
        /// Filled by GetROWCOLSArrayDimensions as {columns, rows}, the order in which ApplyStitch
        /// compares them.
        /// </summary>
        public int[] RowsCols = new int[2];
        /// <summary>
        /// True computes transforms from the captured images. False reuses the loaded stitcher's
        /// transforms through ApplyStichAsIs.
        /// </summary>
        bool CalculateTransfoms = true;
        int VerticalBlending = 5;
        int HorizontalBlending = 5;

        /// <summary>
        /// Stitches images already on disk and does not touch the stage, the camera or isRunning.
        /// It creates a new stitcher, subscribes to its completion, preview and notification
        /// events, loads the folder and starts feature matching. Mode is passed as a BlendingType,
        /// and blending values go in as {horizontal, vertical}.
        /// </summary>
        public void Init(string SelectPath, int ImagesPerRow, bool ReversedVertical, bool ReversedHorizontal, double ResizeVal, int VerticalBlending, int HorizontalBlending, int Mode)
        {
            this.HorizontalBlending = HorizontalBlending;
            this.VerticalBlending = VerticalBlending;

            this.ImagesPerRow = ImagesPerRow;
            this.ReversedHorizontal = ReversedHorizontal;
            this.ReversedVertical = ReversedVertical;
            this.ResizeVal = ResizeVal;
            this.Mode = Mode;
            indigoStitcher = new StitcherIndigo();
            indigoStitcher.MethodComplete += IndigoStitcher_MethodComplete;
            indigoStitcher.UIUpdate += IndigoStitcher_UIUpdate;
            indigoStitcher.NotificationUpdate += IndigoStitcher_NotificationUpdate;

            indigoStitcher.LoadImages(SelectPath, ImagesPerRow, ResizeVal, ReversedVertical, ReversedHorizontal, false, true, true, true, new int[2] { HorizontalBlending, VerticalBlending }, FeatureFinders.Both, GrayColours.On, (BlendingType)Mode);

            indigoStitcher.RunFeatureMatcherOnLoadedImages();
        }

        private void IndigoStitcher_MethodComplete1(object sender, string e)
        {

        }

        int Mode = 0;
        /// <summary>
        /// Starts a capture run after clearing the save folder; if clearing fails, nothing is
        /// subscribed and only an Update message is raised. With Calculate false, the existing
        /// indigoStitcher is kept, for example one from LoadStitchFromFile, so its transforms can
        /// be reused.
        /// </summary>
        public void Init(Camera Camera, XYStage XYStage, ImagePropertiesArray imagePropertiesArray, string SavePath, int ImagesPerRow, bool ReversedVertical, bool ReversedHorizontal, double ResizeVal, int VerticalBlending, int HorizontalBlending, int Mode, int XYSettleTimems = 1000, bool Calculate = true)
        {
            if (DirectoryTools.ClearDirectory(SavePath))
            {
                this.VerticalBlending = VerticalBlending;
                this.HorizontalBlending = HorizontalBlending;

                this.CalculateTransfoms = Calculate;
                this.Mode = Mode;

                isRunning = true;
                if (CalculateTransfoms)
                {
                    indigoStitcher = new StitcherIndigo();
                }


                this.HorizontalBlending = HorizontalBlending;
                this.VerticalBlending = VerticalBlending;


                this.xYStage = XYStage;
                this.ImagePropertiesArray = imagePropertiesArray;
                this.Camera = Camera;
                // Any stage or camera error during the run calls CancelProcess.
                xYStage.motorError += XYStage_motorError;
                Camera.Events.Error += Camera_CameraErrorEvent;

                this.SavePath = SavePath;
                this.ImagesPerRow = ImagesPerRow;
                this.ReversedHorizontal = ReversedHorizontal;
                this.ReversedVertical = ReversedVertical;
                this.ResizeVal = ResizeVal;
                this.XYSettleTimems = XYSettleTimems;

                // Requesting montage index 0 starts the chain; the run continues in
                // XYStage_XYinPosition once XYinPosition fires.
                xYStage.XYinPosition += XYStage_XYinPosition;
                XYStage.SetMontagePosition(0);

            }
            else
            {
                InvokeUpdate("Error clearing directory: " + SavePath);
            }

        }


        /// <summary>
        /// Removes all handlers, reports the cancellation through Complete (not Error) and clears
        /// isRunning. A pending settle timer then finds isRunning false and does nothing.
        /// </summary>
        public void CancelProcess()
        {
            DetachEvents();

            InvokeCompleteUpdate("Process Cancelled");

            isRunning = false;
        }



        /// <summary>
        /// Removing a handler that was not attached has no effect, so every step can call this
        /// first to start from a known state.
        /// </summary>
        private void DetachEvents()
        {
            if (xYStage != null)
            {
                xYStage.XYinPosition -= XYStage_XYinPosition;
                xYStage.motorError -= XYStage_motorError;
            }
            if (Camera != null)
            {
                Camera.Events.ImageSavedEvent -= Camera_CameraImageCapturedEvent;
                Camera.Events.Error -= Camera_CameraErrorEvent;
            }
            indigoStitcher.MethodComplete -= IndigoStitcher_MethodComplete;
            indigoStitcher.UIUpdate -= IndigoStitcher_UIUpdate;
            indigoStitcher.NotificationUpdate -= IndigoStitcher_NotificationUpdate;

        }
        private void Camera_CameraErrorEvent(object sender, string e)
        {
            Console.WriteLine("ERROR ");
            CancelProcess();
        }

        private void XYStage_motorError()
        {
            CancelProcess();
        }
        private void Camera_CameraImageCapturedEvent(object sender, string e)
        {
            DetachEvents();


            Camera.Events.ImageSavedEvent -= Camera_CameraImageCapturedEvent;


            try
            {
                // position is the index just shot. While it is below maxPosition - 1 the stage
                // moves on; with 6 positions, indices 0 to 4 move again and index 5 starts
                // stitching.
                if (xYStage.MontageSequenceProperties.position < xYStage.MontageSequenceProperties.maxPosition - 1)
                {
                    // Restores the in-position and error handlers removed by DetachEvents before
                    // requesting the next move.
                    xYStage.XYinPosition += XYStage_XYinPosition;
                    xYStage.motorError += XYStage_motorError;
                    Camera.Events.Error += Camera_CameraErrorEvent;
                    xYStage.MoveNextMontagePosition();
                }
                else
                {
                    xYStage.XYinPosition -= XYStage_XYinPosition;
                    Camera.Events.ImageSavedEvent -= Camera_CameraImageCapturedEvent;
                    // Stitcher events are attached only at this point, so its completion, previews
                    // and notifications reach this class's events.
                    indigoStitcher.MethodComplete += IndigoStitcher_MethodComplete;
                    indigoStitcher.UIUpdate += IndigoStitcher_UIUpdate;
                    indigoStitcher.NotificationUpdate += IndigoStitcher_NotificationUpdate;

                    if (Directory.Exists(SavePath))
                    {
                        // When transforms are to be calculated, the saved images are loaded and
                        // matched; otherwise the loaded stitcher's transforms are applied to the
                        // folder unchanged.
                        if (CalculateTransfoms)
                        {

                            indigoStitcher.LoadImages(SavePath, ImagesPerRow, ResizeVal, ReversedVertical, ReversedHorizontal, false, true, true, true, new int[2] { HorizontalBlending, VerticalBlending }, FeatureFinders.Both, GrayColours.On, (BlendingType)Mode);
                            indigoStitcher.RunFeatureMatcherOnLoadedImages();
                        }
                        else
                        {
                            indigoStitcher.ApplyStichAsIs(SavePath);
                        }

                    }
                    else
                    {
                        InvokeUpdate("Path " + SavePath + " not found.");
                        CancelProcess();
                    }


                }
            }
            catch (Exception fuck)
            {
                System.Windows.MessageBox.Show(fuck.ToString());
            }



        }
        /// <summary>
        /// Forwards stitcher preview images to ImageUpdate.
        /// </summary>
        private void IndigoStitcher_UIUpdate(object sender, Image<Bgr, byte> e)
        {
            InvokeImageUpdate(e);
        }
        /// <summary>
        /// Ends a run: clears the handlers and isRunning, raises Complete with the stitcher's
        /// message, and also shows it in a modal message box.
        /// </summary>
        private void IndigoStitcher_MethodComplete(object sender, string e)
        {

            DetachEvents();
            isRunning = false;

            InvokeCompleteUpdate(e);
            System.Windows.MessageBox.Show(e);

        }


        public void GetFirstRowColTranslations()
        {
        }



        private void IndigoStitcher_NotificationUpdate(object sender, string e)
        {
            InvokeUpdate(e);
        }

        /// <summary>
        /// The stage has reached the current montage position. Handlers are cleared and only the
        /// error handlers are restored, so later in-position events are ignored until the next move
        /// is requested.
        /// </summary>
        private void XYStage_XYinPosition()
        {

            Console.WriteLine("[STITCHER]IN POS");
            DetachEvents();
            xYStage.XYinPosition -= XYStage_XYinPosition;
            xYStage.motorError += XYStage_motorError;
            Camera.Events.Error += Camera_CameraErrorEvent;
            // With a settle time, a one-shot timer delays the shot, and Timer_Elapsed then runs on
            // a thread-pool thread.
            if (XYSettleTimems != 0)
            {
                Timer aTimer = new Timer();
                aTimer.AutoReset = false;
                aTimer.Interval = XYSettleTimems;
                aTimer.Elapsed += Timer_Elapsed;
                aTimer.Start();
                aTimer.Enabled = true;
            }
            else
            {
                // The handler is subscribed before shooting, so it is in place when the save event
                // arrives. Files are named STITCH_TEST_ plus the index padded to four digits and
                // saved as bmp; index 7 gives STITCH_TEST_0007.
                Camera.Events.ImageSavedEvent += Camera_CameraImageCapturedEvent;
                Camera.ShotSaveWrap(Path.Combine(SavePath, "STITCH_TEST_" + xYStage.MontageSequenceProperties.position.ToString().PadLeft(4, '0')), SaveType.bmp);

            }

        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!isRunning) // cancelled while the stage settled
                return;
            // Takes the same shot as the zero-settle branch of XYStage_XYinPosition, once the
            // delay has passed.
            DetachEvents();
            xYStage.motorError += XYStage_motorError;
            Camera.Events.Error += Camera_CameraErrorEvent;
            Camera.Events.ImageSavedEvent += Camera_CameraImageCapturedEvent;
            Camera.ShotSaveWrap(Path.Combine(SavePath, "STITCH_TEST_" + xYStage.MontageSequenceProperties.position.ToString().PadLeft(4, '0')), SaveType.bmp);
        }

        /// <summary>
        /// Fetches the ROW COL count array. For determining of the array is the right size. If so we can just stitch with no calculation :D
        /// </summary>
        public void GetROWCOLSArrayDimensions()
        {
            // Throws NullReferenceException if no stitcher has been created or loaded.
            RowsCols = indigoStitcher.GetRowsAndColsCount();
        }
        /// <summary>
        /// Creates a Stitching Profile based on custom parameters and translation info
        /// </summary>
        /// <param name="ImageWidth"></param>
        /// <param name="ImageHeight"></param>
        /// <param name="ImageCount"></param>
        /// <param name="Resize"></param>
        /// <param name="VerticalReversed"></param>
        /// <param name="PathReversed"></param>
        /// <param name="ColBlending"></param>
        /// <param name="RowBlending"></param>
        /// <param name="Row"></param>
        /// <param name="Col"></param>
        public void LoadFromCustom(int ImageWidth, int ImageHeight, int ImageCount, int ImagesPerRow, double Resize, bool VerticalReversed, bool PathReversed, bool ColBlending, bool RowBlending, int[] RowColBlend, System.Drawing.Point[] Row, System.Drawing.Point[] Col, int BlendingType, GrayColours Colour)
        {
            // Replaces any existing stitcher with one built from the given sizes, translations and
            // blending settings. Exceptions are caught and discarded, so a failure raises no event
            // or message.
            try
            {
                indigoStitcher = new StitcherIndigo();
                indigoStitcher.CreateFromCustom(ImageWidth, ImageHeight, ImageCount, ImagesPerRow, Resize, VerticalReversed, PathReversed, false, ColBlending, RowBlending, RowColBlend, Colour, Row, Col, BlendingType);
            }
            catch (Exception fuck) { }
        }

        public void LoadStitchFromFile(string FilePath)
        {
            try
            {
                indigoStitcher = new StitcherIndigo();
                indigoStitcher.LoadTransformFromFile(FilePath);
                // ImagesPerRow takes element 0 of the stored counts, the column count, which
                // ApplyStitch later passes to Init as the row width.
                ImagesPerRow = indigoStitcher.GetRowsAndColsCount()[0];
            }
            catch (Exception fuck)
            {
                MessageBox.Show("Failed to load file " + FilePath + ":\r\n" + fuck.ToString());
            }
        }
        public void ApplyStitch(Camera Camera, XYStage XYStage, ImagePropertiesArray imagePropertiesArray, string SavePath, int Rows, int Cols, int settleTime, int VerticalBlending, int HorizontalBlending, int Mode)
        {
            this.XYSettleTimems = settleTime;
            this.HorizontalBlending = HorizontalBlending;
            this.VerticalBlending = VerticalBlending;

            // Does nothing when no stitcher has been loaded.
            if (indigoStitcher != null)
            {
                GetROWCOLSArrayDimensions();
                // Capture proceeds only if the grid matches the loaded file; a file of 3 columns
                // by 2 rows needs Rows=2 and Cols=3.
                if (Rows == RowsCols[1] && Cols == RowsCols[0])
                {
                    // Calculate false reuses the loaded transforms. Both reversed flags are passed
                    // as true, and the resize factor comes from the stitcher.
                    Init(Camera, XYStage, imagePropertiesArray, SavePath, ImagesPerRow, true, true, indigoStitcher.resize, VerticalBlending, HorizontalBlending, Mode, settleTime, false);
                }
                else
                {
                    // On a mismatch, the same text goes to a message box, Complete and Error, and
                    // no capture starts.
                    MessageBox.Show("Rows and Columns do not match the stitch file :\r\nRows=" + Rows.ToString() + "/" + RowsCols[1].ToString() + "\r\nCols=" + Cols.ToString() + "/" + RowsCols[0].ToString());
                    InvokeCompleteUpdate("Rows and Columns do not match the stitch file :\r\nRows=" + Rows.ToString() + "/" + RowsCols[1].ToString() + "\r\nCols=" + Cols.ToString() + "/" + RowsCols[0].ToString());
                    InvokeErrorUpdate("Rows and Columns do not match the stitch file :\r\nRows=" + Rows.ToString() + "/" + RowsCols[1].ToString() + "\r\nCols=" + Cols.ToString() + "/" + RowsCols[0].ToString());

                }
            }
        }
    }
}
