/*
 * Drives a Pylon camera through the shared Camera base: it opens and configures the device, grabs
 * single shots or live frames on a BackgroundWorker, and publishes each result through Events.
 * Every grab path wraps the grab buffer as an 8-bit grayscale Emgu image, reshapes it in
 * AdaptImage by the selected mode index (scale, centred ROI or corner mosaic), refreshes the
 * actual values and raises the image event. InternalLive and GenericCameraProperties.isLive decide
 * when the grab loops end, while inShot and ShotInProgress guard single shots. Open must succeed
 * first, because it creates the device object, fills the mode tables in CreateInitialVariables and
 * sets Connected, which most methods check before doing anything. Saving applies the stored
 * credentials, subscribes SaveShot to the image event and then starts a shot through GetShot.
 */
using System;
using System.Collections.Generic;

namespace CameraLib
{
    /// <summary>
    /// GenericCameraProperties, LiveResolutions, ShotResolutions, AvaliableModes,
    /// CurrentResolution, ImageSaveCredentials and Remap are not declared in this class; it reads
    /// and writes them as state it shares with the Camera base.
    /// </summary>
    public class BaslerCamera : Camera
    {
        #region Camera Private Members
        /// <summary>
        /// Stays null until Open creates it. Methods that read Camera.StreamGrabber or
        /// Camera.Parameters without a Connected check, such as GetShot and CheckStreamGrabber,
        /// therefore need Open to have run first. Disconnect is the one method here that tests it
        /// for null.
        /// </summary>
        private Basler.Pylon.Camera Camera = null;
        /// <summary>
        /// Used only in CreateInitialVariables, where SetColour is handed the open device before
        /// the mode tables are built.
        /// </summary>
        private BaslerClass BaslerClass = new BaslerClass();
        /// <summary>
        /// Passed as the third argument of every CameraImageEventInvoke call. The pixels are not
        /// inverted in this class. Both SetParamter overloads set it.
        /// </summary>
        private bool InvertImage = false;
        /// <summary>
        /// Each start method assigns a fresh worker and wires one DoWork handler to it. Assigning a
        /// new worker in the abort methods does not stop one that is already running; the running
        /// loops end only when InternalLive turns false.
        /// </summary>
        private System.ComponentModel.BackgroundWorker bwImageHandler = new System.ComponentModel.BackgroundWorker();
        /// <summary>
        /// Written by StartLiveFrames and read by BwImageHandlerFrames_DoWork, which takes the
        /// count from this field rather than from the worker argument.
        /// </summary>
        private int LiveFrameCount = 0;
        /// <summary>
        /// Loop condition for RunLive and RunFrame. StartShot, AbortAcquisition and AbortLiveFeed
        /// clear it, and each loop notices at its next iteration.
        /// </summary>
        private bool InternalLive = false;
        /// <summary>
        /// GetShot sets it before StartShot, and its idle branch refuses to start while it is true.
        /// GetImage clears it when it finishes, and the abort methods clear it too.
        /// </summary>
        private bool inShot = false;
        private double Sharpness = 0;
        #endregion

        #region Public Methods
        /// <summary>
        /// Only builds the property object and tags the camera type. No device is touched until
        /// Open.
        /// </summary>
        public BaslerCamera()
        {
            GenericCameraProperties = new GenericCameraProperties();
            GenericCameraProperties.CameraType = Enums.CameraType.BASLER;
        }

        #region Image Handling and Adaption
        /// <summary>
        /// Wraps PixelDataPointer as a single-channel 8-bit Mat whose row step is Width bytes. That
        /// layout assumes one byte per pixel and no padding at the end of each row. The managed
        /// image is produced from the Mat before the using block disposes it, and the caller still
        /// owns the grab result.
        /// </summary>
        public void HandleImage_8Bit(Basler.Pylon.IGrabResult grabResult, ref Emgu.CV.Image<Emgu.CV.Structure.Gray, byte> img)
        {
            using (Emgu.CV.Mat mat = new Emgu.CV.Mat(new System.Drawing.Size(grabResult.Width, grabResult.Height), Emgu.CV.CvEnum.DepthType.Cv8U, 1, grabResult.PixelDataPointer, grabResult.Width))
            {

                img = mat.ToImage<Emgu.CV.Structure.Gray, byte>();
            }

        }
        /// <summary>
        /// Reads the buffer with exactly the same one-byte-per-pixel layout as HandleImage_8Bit.
        /// </summary>
        public void HandleImage_10Bit(Basler.Pylon.IGrabResult grabResult, ref Emgu.CV.Image<Emgu.CV.Structure.Gray, byte> img)
        {
            using (Emgu.CV.Mat mat = new Emgu.CV.Mat(new System.Drawing.Size(grabResult.Width, grabResult.Height), Emgu.CV.CvEnum.DepthType.Cv8U, 1, grabResult.PixelDataPointer, grabResult.Width))
            {
                img = mat.ToImage<Emgu.CV.Structure.Gray, byte>();
            }
        }
        /// <summary>
        /// Index is the selected mode key shared with LiveResolutions and ShotResolutions. Cases 1
        /// and 2 replace img with a smaller copy. Cases 3 to 5 only set an ROI on the same image,
        /// so the Width and Height that callers read afterwards are the ROI size. Case 6 replaces
        /// img with a corner mosaic.
        /// </summary>
        public void AdaptImage(ref Emgu.CV.Image<Emgu.CV.Structure.Gray, byte> img, int Index)  // Interpolation call
        {
            //switch on index
            int StartX = 0;
            int StartY = 0;
            // Any index outside 0 to 6, including negatives, matches no case and leaves img as it
            // came in.
            switch (Index)
            {
                case 0:
                    break;

                case 1:
                    // Integer division truncates. For example, a 2448x2048 frame becomes
                    // 1224x1024, and an odd width of 1297 becomes 648.
                    img = img.Resize(img.Width / 2, img.Height / 2, Emgu.CV.CvEnum.Inter.Nearest);
                    break;
                case 2:
                    img = img.Resize(img.Width / 3, img.Height / 3, Emgu.CV.CvEnum.Inter.Nearest);
                    break;
                case 3:
                    // Centres a 75 percent window. For a width of 2448: StartX = 1224 - 918 = 306
                    // and the ROI width is 1836, so the window spans 306 to 2142.
                    StartX = (int)(img.Width * 0.5) - (int)(img.Width * 0.375);
                    StartY = (int)(img.Height * 0.5) - (int)(img.Height * 0.375);
                    img.ROI = new System.Drawing.Rectangle(StartX, StartY, (int)(img.Width * 0.75), (int)(img.Height * 0.75));

                    break;
                case 4:
                    // For a width of 2448: StartX = 1224 - 612 = 612 and the ROI width is 1224.
                    StartX = (int)(img.Width * 0.5) - (int)(img.Width * 0.25);
                    StartY = (int)(img.Height * 0.5) - (int)(img.Height * 0.25);
                    img.ROI = new System.Drawing.Rectangle(StartX, StartY, (int)(img.Width * 0.5), (int)(img.Height * 0.5));

                    break;
                case 5:

                    // For a width of 2448: StartX = 1224 - 306 = 918 and the ROI width is 612,
                    // which keeps the central quarter in each dimension.
                    StartX = (int)(img.Width * 0.5) - (int)(img.Width * 0.125);
                    StartY = (int)(img.Height * 0.5) - (int)(img.Height * 0.125);
                    img.ROI = new System.Drawing.Rectangle(StartX, StartY, (int)(img.Width * 0.25), (int)(img.Height * 0.25));
                    break;
                case 6:
                    // The four 10 percent corners are pasted into a 2x2 mosaic, so the result is
                    // 20 percent of each dimension. A 2448x2048 frame gives 244x204 corners and a
                    // 488x408 image.
                    System.Drawing.Rectangle[] _Corners = GetCornersAt10Percent(img.Width, img.Height);
                    System.Drawing.Rectangle[] _CornerPlacements = GetCornerPlacementsAt10Percent(img.Width, img.Height);
                    img = CombineCorners(img, _Corners, _CornerPlacements);
                    break;
            }
        }
        /// <summary>
        /// Returns source rectangles in the order top-left, top-right, bottom-left, bottom-right.
        /// The right and bottom ones start at width - cornerWidth, so they end exactly on the image
        /// edge even after truncation. With a width of 2448, cornerWidth is 244 and the top-right X
        /// is 2204.
        /// </summary>
        private static System.Drawing.Rectangle[] GetCornersAt10Percent(int width, int height) // Create rectangles around the image
        {

            int cornerWidth = (int)(width * 0.1);
            int cornerHeight = (int)(height * 0.1);


            return new System.Drawing.Rectangle[]
            {
                new System.Drawing.Rectangle(0, 0, cornerWidth, cornerHeight), // Top-left corner
                new System.Drawing.Rectangle(width - cornerWidth, 0, cornerWidth, cornerHeight), // Top-right corner
                new System.Drawing.Rectangle(0, height - cornerHeight, cornerWidth, cornerHeight), // Bottom-left corner
                new System.Drawing.Rectangle(width - cornerWidth, height - cornerHeight, cornerWidth, cornerHeight) // Bottom-right corner
            };
        }
        /// <summary>
        /// Returns destination cells in the mosaic, in the same order as GetCornersAt10Percent, so
        /// index i pairs a source corner with its quadrant. For 244x204 corners the cells start at
        /// (0,0), (244,0), (0,204) and (244,204).
        /// </summary>
        private static System.Drawing.Rectangle[] GetCornerPlacementsAt10Percent(int width, int height) // Create rectangles around the image
        {

            int cornerWidth = (int)(width * 0.1);
            int cornerHeight = (int)(height * 0.1);


            return new System.Drawing.Rectangle[]
            {
                 new System.Drawing.Rectangle(0, 0, cornerWidth, cornerHeight), // Top-left corner
                new System.Drawing.Rectangle(cornerWidth, 0, cornerWidth, cornerHeight), // Top-right corner
                new System.Drawing.Rectangle(0, cornerHeight, cornerWidth, cornerHeight), // Bottom-left corner
                new System.Drawing.Rectangle(cornerWidth, cornerHeight, cornerWidth, cornerHeight) // Bottom-right corner
            };
        }
        /// <summary>
        /// The two arrays must be index-aligned, and the placements array must be at least as long
        /// as the corners array, because the loop indexes it by the corners' length. The output
        /// size comes from element 0 alone, so every corner is expected to share that size. The
        /// input image is not modified, and a new image is returned.
        /// </summary>
        private static Emgu.CV.Image<Emgu.CV.Structure.Gray, byte> CombineCorners(Emgu.CV.Image<Emgu.CV.Structure.Gray, byte> originalImage, System.Drawing.Rectangle[] cornerRectangles, System.Drawing.Rectangle[] cornerRectanglePlacements) // Combine 4 corners rather than resize as might be unessesarily intensive in processing time
        {

            // Two corner widths side by side. A 244-pixel corner gives a 488-pixel mosaic width.
            int combinedWidth = cornerRectangles[0].Width * 2;
            int combinedHeight = cornerRectangles[0].Height * 2;

            Emgu.CV.Image<Emgu.CV.Structure.Gray, byte> combinedImage = new Emgu.CV.Image<Emgu.CV.Structure.Gray, byte>(combinedWidth, combinedHeight);

            // For each corner, copy the source region, point the mosaic's ROI at the matching
            // cell, paste, clear the ROI and dispose the temporary copy. Clearing the ROI before
            // the next pass lets the next cell be addressed in full-image coordinates.
            for (int i = 0; i < cornerRectangles.Length; i++)
            {
                System.Drawing.Rectangle cornerRectangle = cornerRectangles[i];
                System.Drawing.Rectangle cornerRectanglePlacement = cornerRectanglePlacements[i]; // Get the corresponding placement rectangle


                // Produces a standalone image of just this region. It is disposed at the end of
                // the iteration once it has been pasted.
                Emgu.CV.Image<Emgu.CV.Structure.Gray, byte> cornerImage = originalImage.Copy(cornerRectangle);


                // Set the ROI to the corresponding quadrant in the combined image
                combinedImage.ROI = new System.Drawing.Rectangle(cornerRectanglePlacement.X, cornerRectanglePlacement.Y, cornerRectanglePlacement.Width, cornerRectanglePlacement.Height);

                // Copy the corner image to the ROI in the combined image
                cornerImage.CopyTo(combinedImage);

                // Reset the ROI
                combinedImage.ROI = System.Drawing.Rectangle.Empty;


                // Dispose of the corner image
                cornerImage.Dispose();
            }

            // The ROI was reset on the last pass, so the caller gets the whole mosaic rather than
            // one quadrant.
            return combinedImage;


        }
        #endregion
        #region Image Generation and Live Feed
        /// <summary>
        /// Runs on the shot worker. It stops any grab, takes one frame with GrabOne, converts and
        /// adapts it with SelectedShotMode, and records its size and the device values. It then
        /// stops the grabber and calls AbortAcquisition, which clears the live and shot flags and
        /// reports Still. Any exception reports Still plus an error. The returned image is whatever
        /// img held at that point, or the 0x0 placeholder if nothing was converted.
        /// </summary>
        public Emgu.CV.Image<Emgu.CV.Structure.Gray, byte> GetImage()
        {
            Events.CameraStatusChangeInvoke(Enums.CameraStatus.TakingShot);
            // The 0x0 placeholder is the failure marker: BwImageHandlerShot_DoWork publishes only
            // images with a nonzero width.
            Emgu.CV.Image<Emgu.CV.Structure.Gray, byte> img = new Emgu.CV.Image<Emgu.CV.Structure.Gray, byte>(0, 0);
            try
            {
                // Makes sure the stream grabber is idle before GrabOne runs.
                CheckStreamGrabber();

                // With ThrowException, a failed wait becomes an exception handled by the catch
                // below instead of a null result.
                using (Basler.Pylon.IGrabResult grabResult = Camera.StreamGrabber.GrabOne(-1, Basler.Pylon.TimeoutHandling.ThrowException))
                {
                    if (grabResult != null)
                    {
                        if (grabResult.GrabSucceeded)
                        {


                            HandleImage_8Bit(grabResult, ref img);

                            // A ROI mode leaves img the same object with a narrower view, so the
                            // size recorded next is the cropped size.
                            AdaptImage(ref img, GenericCameraProperties.SelectedShotMode);
                            // UpdateActualValues reads this array back for ImageWidth and
                            // ImageHeight.
                            GenericCameraProperties.CurrentResolution = new int[] { img.Width, img.Height };
                            // SelectedShotMode must be a key of ShotResolutions, which holds 0 to
                            // 5 after CreateInitialVariables. Any other value makes this lookup
                            // throw into the catch, after img has already been converted.
                            CurrentResolution = ShotResolutions[(uint)GenericCameraProperties.SelectedShotMode];
                            GenericCameraProperties.ActualVals.ImageHeight = img.Height;
                            GenericCameraProperties.ActualVals.ImageWidth = img.Width;
                            // Reads the device values again and raises the actual-values event
                            // with the new image size.
                            UpdateActualValues();

                        }
                        else
                        {
                            Events.CameraErrorInvoke("Error taking image :" + grabResult.ErrorDescription);
                            System.Console.WriteLine("Error taking image :" + grabResult.ErrorDescription);
                        }
                    }
                }
                // Runs after the using block has disposed the grab result, and waits until the
                // grabber reports it is no longer grabbing.
                CheckStreamGrabber();


                // Takes effect only while Connected. It clears InternalLive, isLive,
                // ShotInProgress and inShot, and reports Still.
                AbortAcquisition();
            }
            catch (Exception ex)
            {
                Events.CameraStatusChangeInvoke(Enums.CameraStatus.Still);
                Events.CameraErrorInvoke("Error taking image: " + ex.ToString());
                System.Console.WriteLine("Error taking image :" + ex.ToString());

            }

            // Cleared on success and on failure alike, so GetShot's idle branch can start the next
            // shot.
            inShot = false;
            return img;

        }
        /// <summary>
        /// Clearing InternalLive makes any running live loop exit at its next check. The shot
        /// itself runs GetImage on a new worker. Callers such as GetShot set inShot and
        /// ShotInProgress before calling this.
        /// </summary>
        public void StartShot()
        {
            InternalLive = GenericCameraProperties.isLive = false;

            bwImageHandler = new System.ComponentModel.BackgroundWorker();
            bwImageHandler.DoWork += BwImageHandlerShot_DoWork;
            bwImageHandler.RunWorkerAsync();
        }

        /// <summary>
        /// The flags are set before the worker starts, so RunFrame sees InternalLive true on its
        /// first check. The count reaches RunFrame through LiveFrameCount, not through the
        /// RunWorkerAsync argument.
        /// </summary>
        private void StartLiveFrames(int Frames)
        {
            LiveFrameCount = Frames;
            GenericCameraProperties.isLive = true;
            InternalLive = true;
            Events.CameraStatusChangeInvoke(Enums.CameraStatus.Live);
            bwImageHandler = new System.ComponentModel.BackgroundWorker();
            bwImageHandler.DoWork += BwImageHandlerFrames_DoWork;
            bwImageHandler.RunWorkerAsync(Frames);


        }
        /// <summary>
        /// Same setup as StartLiveFrames, except the worker runs RunLive until InternalLive is
        /// cleared.
        /// </summary>
        private void StartLiveContinuous()
        {
            GenericCameraProperties.isLive = true;
            InternalLive = true;
            Events.CameraStatusChangeInvoke(Enums.CameraStatus.Live);
            bwImageHandler = new System.ComponentModel.BackgroundWorker();
            bwImageHandler.DoWork += BwImageHandlerLive_DoWork;
            bwImageHandler.RunWorkerAsync();
        }
        /// <summary>
        /// A value of -1 selects continuous live. Any other value, including 0 or a negative
        /// number, selects a frame run, and with 0 the RunFrame loop grabs nothing before its
        /// cleanup. The call is ignored while isLive is already true.
        /// </summary>
        public void StartLive(int Frames = -1)
        {
            if (GenericCameraProperties.isLive == false)
            {
                if (Frames != -1)
                {
                    StartLiveFrames(Frames);
                }
                else
                {
                    StartLiveContinuous();
                }

            }
        }




        /// <summary>
        /// Runs RunLive on the worker thread, so all of the live loop's image and status events
        /// start from that thread.
        /// </summary>
        private void BwImageHandlerLive_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {

            RunLive();
        }
        /// <summary>
        /// Blocks the caller until the grabber stops, polling every 100 ms after Stop. It returns
        /// at once when nothing is grabbing. It has no timeout, so it waits as long as IsGrabbing
        /// stays true.
        /// </summary>
        public void CheckStreamGrabber()
        {
            if (Camera.StreamGrabber.IsGrabbing)
            {

                Camera.StreamGrabber.Stop();
                while (Camera.StreamGrabber.IsGrabbing)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }

        }
        /// <summary>
        /// Repeats grab, convert, adapt and publish while InternalLive is true. A null result is
        /// skipped, and a failed grab raises an error event while the loop carries on. An exception
        /// ends the loop with a Still status and an error event. img is reused across iterations,
        /// so each subscriber receives its own copy.
        /// </summary>
        public void RunLive()
        {
            try
            {
                CheckStreamGrabber();
                Emgu.CV.Image<Emgu.CV.Structure.Gray, byte> img = new Emgu.CV.Image<Emgu.CV.Structure.Gray, byte>(0, 0);
                while (InternalLive)
                {

                    // With TimeoutHandling.Return, a timeout yields null instead of throwing. The
                    // null check below handles that, and the using block disposes every result
                    // that is not null.
                    Basler.Pylon.IGrabResult grabResult = Camera.StreamGrabber.GrabOne(-1, Basler.Pylon.TimeoutHandling.Return);
                    if (grabResult != null)
                    {
                        using (grabResult)
                        {
                            if (grabResult.GrabSucceeded)
                            {

                                HandleImage_8Bit(grabResult, ref img);
                                // SelectedLiveMode is read on every frame, so SelectLiveResolution
                                // takes effect on the next frame without a restart.
                                AdaptImage(ref img, GenericCameraProperties.SelectedLiveMode);
                                GenericCameraProperties.CurrentResolution = new int[] { img.Width, img.Height };
                                CurrentResolution = img.Width.ToString() + "x" + img.Height.ToString();

                                // LiveResolutions holds keys 0 to 6, so any live mode outside that
                                // range throws here and ends the loop through the catch.
                                CurrentResolution = LiveResolutions[(uint)GenericCameraProperties.SelectedLiveMode];
                                UpdateActualValues();

                                // The copy is handed to subscribers because img is replaced on the
                                // next iteration.
                                Events.CameraImageEventInvoke(img.Copy(), 0, InvertImage);
                            }
                            else
                            {
                                Events.CameraErrorInvoke("Error taking image :" + grabResult.ErrorDescription);
                                System.Console.WriteLine("Error taking image :" + grabResult.ErrorDescription);
                            }
                        }

                    }
                }

            }
            catch (Exception e)
            {
                Events.CameraStatusChangeInvoke(Enums.CameraStatus.Still);
                Events.CameraErrorInvoke("Error taking image: " + e.ToString());
                System.Console.WriteLine("Error taking image :" + e.ToString());

            }
            if (GenericCameraProperties.isLive) // not aborted already: an abort stopped it, and a shot may be grabbing now
                AbortLiveFeed();
        }
        /// <summary>
        /// Runs on the frame worker and takes the frame count from the LiveFrameCount field.
        /// </summary>
        private async void BwImageHandlerFrames_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {

            RunFrame(LiveFrameCount);



        }
        /// <summary>
        /// Grabs up to MaxFrames results, publishing each successful one. If the run is still
        /// marked live, it then stops the grabber and resets the flags. If AutoExpose started the
        /// run, it turns auto exposure and auto gain off and reports completion. For example,
        /// AutoExpose(10) lets the auto functions run across ten frames, then switches them off and
        /// raises AECompleteInvoke(true).
        /// </summary>
        public void RunFrame(int MaxFrames)
        {
            Emgu.CV.Image<Emgu.CV.Structure.Gray, byte> img = new Emgu.CV.Image<Emgu.CV.Structure.Gray, byte>(0, 0);
            try
            {
                int Out = 0;
                CheckStreamGrabber();
                // An abort that clears InternalLive ends the run early. The AEInvoked block below
                // still runs in that case.
                while (InternalLive && Out < MaxFrames)
                {

                    Basler.Pylon.IGrabResult grabResult = Camera.StreamGrabber.GrabOne(-1, Basler.Pylon.TimeoutHandling.Return);
                    if (grabResult != null)
                    {
                        using (grabResult)
                        {
                            if (grabResult.GrabSucceeded)
                            {



                                HandleImage_8Bit(grabResult, ref img);
                                AdaptImage(ref img, GenericCameraProperties.SelectedLiveMode);
                                GenericCameraProperties.CurrentResolution = new int[] { img.Width, img.Height };
                                CurrentResolution = img.Width.ToString() + "x" + img.Height.ToString();
                                CurrentResolution = LiveResolutions[(uint)GenericCameraProperties.SelectedLiveMode];
                                Events.CameraImageEventInvoke(img.Copy(), 0, InvertImage);
                                UpdateActualValues();



                            }
                            else
                            {
                                Events.CameraErrorInvoke("Error taking image :" + grabResult.ErrorDescription);
                                System.Console.WriteLine("Error taking image :" + grabResult.ErrorDescription);
                            }
                        }
                        // Counts every result that is not null, failed grabs included. MaxFrames =
                        // 5 with two failed grabs therefore publishes three images.
                        Out++;
                    }
                }
                if (GenericCameraProperties.isLive) // not aborted already: an abort stopped it, and a shot may be grabbing now
                {
                    // Stops the grabber explicitly, then waits for it to report idle before the
                    // flags are reset.
                    Camera.StreamGrabber.Stop();
                    CheckStreamGrabber();


                    AbortLiveFeed();
                }

                // AEInvoked is cleared before the auto functions are switched off, so a later
                // frame run, for example from GrabLiveFrame, does not finish the same
                // auto-exposure pass twice.
                if (AEInvoked)
                {
                    AEInvoked = false;
                    // Switching both auto functions off ends the adjustment that ran during the
                    // frames, and AECompleteInvoke(true) then tells listeners the pass is
                    // finished.
                    Camera.Parameters[Basler.Pylon.PLCamera.ExposureAuto].TrySetValue(Basler.Pylon.PLCamera.ExposureAuto.Off);
                    Camera.Parameters[Basler.Pylon.PLCamera.GainAuto].TrySetValue(Basler.Pylon.PLCamera.GainAuto.Off);
                    Events.AECompleteInvoke(true);
                }
            }
            catch (Exception e)
            {
                // On failure the pending auto-exposure pass is dropped without raising
                // AECompleteInvoke, and the auto functions keep the mode AutoExpose set.
                AEInvoked = false;
                Events.CameraStatusChangeInvoke(Enums.CameraStatus.Still);
                Events.CameraErrorInvoke("Error taking image: " + e.ToString());
                System.Console.WriteLine("Error taking image :" + e.ToString());

            }
            if (GenericCameraProperties.isLive) // not aborted already: an abort stopped it, and a shot may be grabbing now
                AbortLiveFeed();
        }
        /// <summary>
        /// Detaches itself before calling RunFrame, so each subscription triggers at most one frame
        /// run.
        /// </summary>
        private void StreamGrabber_GrabStopped4(object sender, Basler.Pylon.GrabStopEventArgs e) // Unused
        {

            Camera.StreamGrabber.GrabStopped -= StreamGrabber_GrabStopped4;
            RunFrame(LiveFrameCount);
        }


        /// <summary>
        /// GetImage returns the 0x0 placeholder when it could not convert a frame, so only real
        /// images are published, as a copy, with the current InvertImage flag.
        /// </summary>
        private void BwImageHandlerShot_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            Emgu.CV.Image<Emgu.CV.Structure.Gray, byte> img = GetImage();
            if (img.Width != 0)
            {
                Events.CameraImageEventInvoke(img.Copy(), 0, InvertImage);
            }
        }

        #endregion
        #region Image Saving
        /// <summary>
        /// Stores the credentials, writes their settings to the camera through the setter methods,
        /// then requests a shot with GetShot. Unlike ShotSave, it does not subscribe SaveShot, so
        /// the image reaches only the existing image-event subscribers. It returns true on every
        /// path, whether or not the camera is connected or a setter threw; an exception here is
        /// only printed.
        /// </summary>
        public bool ShotSaveNOPATH(ImageSaveCredentials ImageSaveCredentials)
        {
            if (GenericCameraProperties.Connected)
            {


                try
                {
                    this.ImageSaveCredentials = new ImageSaveCredentials();
                    this.ImageSaveCredentials = ImageSaveCredentials;

                    // SetChannel, BlackShade and WhiteBalance have empty bodies in this class. Of
                    // these calls, only contrast, exposure, shot resolution, gain, sharpness,
                    // inversion and noise reduction change anything.
                    SetChannel((int)ImageSaveCredentials.Channel);
                    BlackShade(ImageSaveCredentials.BlackPoint);
                    SetParamter(Enums.Parameters.CONTRAST, ImageSaveCredentials.Contrast);
                    // The exposure is cast to int before SetParamter, so a fractional value loses
                    // its fraction.
                    SetParamter(Enums.Parameters.EXPOSURE, (int)ImageSaveCredentials.Exposure);
                    SelectShotResolution(ImageSaveCredentials.Resolution);
                    SetParamter(Enums.Parameters.GAIN, ImageSaveCredentials.Gain);
                    SetParamter(Enums.Parameters.SHARPNESS, ImageSaveCredentials.Sharpness);
                    SetParamter(Enums.Parameters.INVERTED, ImageSaveCredentials.InvertImage);
                    SetParamter(Enums.Parameters.NOISE_REDUCTION, ImageSaveCredentials.NoiseReduction);
                    WhiteBalance(ImageSaveCredentials.WBRed, ImageSaveCredentials.WBGreen, ImageSaveCredentials.WBBlue);

                    GetShot();

                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("Error taking image :" + ex.ToString());

                }
            }
            return true;
        }
        /// <summary>
        /// Applies the same settings as ShotSaveNOPATH, then adds SaveShot to the image event
        /// before GetShot starts the background shot. SaveShot therefore receives the image that
        /// BwImageHandlerShot_DoWork publishes. Like the other save methods, it returns true on
        /// every path.
        /// </summary>
        public bool ShotSave(ImageSaveCredentials ImageSaveCredentials)
        {
            if (GenericCameraProperties.Connected)
            {
                try
                {
                    this.ImageSaveCredentials = new ImageSaveCredentials();
                    this.ImageSaveCredentials = ImageSaveCredentials;
                    SetChannel((int)ImageSaveCredentials.Channel);
                    BlackShade(ImageSaveCredentials.BlackPoint);
                    SetParamter(Enums.Parameters.CONTRAST, ImageSaveCredentials.Contrast);
                    SetParamter(Enums.Parameters.EXPOSURE, (int)ImageSaveCredentials.Exposure);
                    SelectShotResolution(ImageSaveCredentials.Resolution);
                    SetParamter(Enums.Parameters.GAIN, ImageSaveCredentials.Gain);
                    SetParamter(Enums.Parameters.SHARPNESS, ImageSaveCredentials.Sharpness);
                    SetParamter(Enums.Parameters.INVERTED, ImageSaveCredentials.InvertImage);
                    SetParamter(Enums.Parameters.NOISE_REDUCTION, ImageSaveCredentials.NoiseReduction);
                    WhiteBalance(ImageSaveCredentials.WBRed, ImageSaveCredentials.WBGreen, ImageSaveCredentials.WBBlue);
                    // The subscription must come before GetShot, because the shot runs on a worker
                    // and can publish as soon as it starts.
                    Events.CameraImageEvent += SaveShot;
                    GetShot();

                }

                catch (Exception ex)
                {
                    System.Console.WriteLine("Error taking image :" + ex.ToString());
                }

            }
            return true;
        }
        /// <summary>
        /// Builds fresh credentials holding only the path, the format and PathOnly = true. No
        /// camera settings are written, so the shot uses whatever is currently set on the device.
        /// </summary>
        public bool ShotSave(string Path, Enums.SaveType SaveType = Enums.SaveType.jpeg)
        {
            if (GenericCameraProperties.Connected)
            {
                try
                {
                    this.ImageSaveCredentials = new ImageSaveCredentials();
                    this.ImageSaveCredentials.SavePath = Path;
                    this.ImageSaveCredentials.FileFormat = SaveType;
                    this.ImageSaveCredentials.PathOnly = true;


                    Events.CameraImageEvent += SaveShot;
                    GetShot();
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("Error taking image :" + ex.ToString());
                }

            }
            return true;
        }

        #endregion
        #region Camera Control And Parameterization
        /// <summary>
        /// Does nothing unless Connected. It clears every live and shot flag before waiting for the
        /// grabber to stop, so a running loop cannot begin another iteration. It then reports
        /// Still.
        /// </summary>
        public override void AbortAcquisition()
        {
            if (GenericCameraProperties.Connected)
            {
                inShot = false;
                InternalLive = GenericCameraProperties.isLive = GenericCameraProperties.ShotInProgress = false;
                CheckStreamGrabber();
                bwImageHandler = new System.ComponentModel.BackgroundWorker();


                Events.CameraStatusChangeInvoke(Enums.CameraStatus.Still);
            }
        }

        /// <summary>
        /// Same reset as AbortAcquisition but without the Connected check. The grab loops call it
        /// from their own thread at the end of a run, and GetShot calls it to end live mode before
        /// a shot. It returns 0 on every call.
        /// </summary>
        public override int AbortLiveFeed()
        {
            InternalLive = false;
            CheckStreamGrabber();

            bwImageHandler = new System.ComponentModel.BackgroundWorker();
            inShot = false;



            GenericCameraProperties.isLive = GenericCameraProperties.ShotInProgress = false;
            Events.CameraStatusChangeInvoke(Enums.CameraStatus.Still);
            return 0;
        }
        /// <summary>
        /// Sets the brightness target and limits first, then runs the frame-based auto exposure, so
        /// the limits are in place before the first frame.
        /// </summary>
        public void AutoExpose(int Frames, uint Percentage, uint exposureLimit, double GainLimit)
        {
            if (GenericCameraProperties.Connected)
            {
                AutoExposureAlteration(Percentage, exposureLimit, GainLimit);
                AutoExpose(Frames);

            }
        }
        /// <summary>
        /// Raises AECompleteInvoke(true) for any status change, whatever the status value.
        /// </summary>
        private void Events_CameraStatusChangeEvent(object sender, Enums.CameraStatus e) // Not used
        {

            Events.AECompleteInvoke(true);
        }

        /// <summary>
        /// Set by AutoExpose(int) and read by RunFrame after its frames. When true, the frame run
        /// switches the auto functions off and raises AECompleteInvoke.
        /// </summary>
        public bool AEInvoked = false;
        /// <summary>
        /// Turns continuous auto exposure and auto gain on with the GainMinimum profile and the
        /// lower limits at their minimum, then starts a frame run. If the camera is already live,
        /// StartLive does nothing, so AEInvoked stays set until some later RunFrame finishes. With
        /// Frames = -1 the run is continuous, and RunLive never switches the auto functions off.
        /// </summary>
        public void AutoExpose(int Frames)
        {
            if (GenericCameraProperties.Connected)
            {
                AEInvoked = true;

                Camera.Parameters[Basler.Pylon.PLCamera.ExposureAuto].TrySetValue(Basler.Pylon.PLCamera.ExposureAuto.Continuous);

                Camera.Parameters[Basler.Pylon.PLCamera.AutoFunctionProfile].TrySetValue(Basler.Pylon.PLCamera.AutoFunctionProfile.GainMinimum);
                Camera.Parameters[Basler.Pylon.PLCamera.GainAuto].TrySetValue(Basler.Pylon.PLCamera.GainAuto.Continuous);
                Camera.Parameters[Basler.Pylon.PLCamera.AutoExposureTimeLowerLimit].TrySetValue(Camera.Parameters[Basler.Pylon.PLCamera.AutoExposureTimeLowerLimit].GetMinimum());
                Camera.Parameters[Basler.Pylon.PLCamera.AutoGainLowerLimit].TrySetValue(Camera.Parameters[Basler.Pylon.PLCamera.Gain].GetMinimum());
                Camera.Parameters[Basler.Pylon.PLCamera.AutoFunctionROIUseBrightness].TrySetValue(true);
                StartLive(Frames);


            }

        }
        /// <summary>
        /// Caps Percentage at 99 and passes it to Remap with source range 0 to 100 and the device's
        /// AutoTargetBrightness minimum and maximum. It enables continuous auto exposure and gain,
        /// clamps both upper limits into their ranges on the device, and writes them. It does not
        /// grab frames; AutoExpose or a live run does that.
        /// </summary>
        public override void AutoExposureAlteration(uint Percentage, uint exposureLimit, double GainLimit)
        {
            if (GenericCameraProperties.Connected)
            {
                // A request of 120 becomes 99, and so does 100.
                if (Percentage > 99) { Percentage = 99; }
                float normalised_val = Remap(Percentage, 0, 100, (float)Camera.Parameters[Basler.Pylon.PLCamera.AutoTargetBrightness].GetMinimum(), (float)Camera.Parameters[Basler.Pylon.PLCamera.AutoTargetBrightness].GetMaximum());

                Camera.Parameters[Basler.Pylon.PLCamera.ExposureAuto].TrySetValue(Basler.Pylon.PLCamera.ExposureAuto.Continuous);
                Camera.Parameters[Basler.Pylon.PLCamera.AutoFunctionProfile].TrySetValue(Basler.Pylon.PLCamera.AutoFunctionProfile.GainMinimum);
                Camera.Parameters[Basler.Pylon.PLCamera.GainAuto].TrySetValue(Basler.Pylon.PLCamera.GainAuto.Continuous);

                // An exposure limit outside the device range is pulled to the nearest bound. With
                // an allowed range of 100 to 1,000,000, a request of 5,000,000 is written as
                // 1,000,000, and a request of 10 as 100.
                if (exposureLimit > Camera.Parameters[Basler.Pylon.PLCamera.AutoExposureTimeUpperLimit].GetMaximum())
                {
                    exposureLimit = (uint)Camera.Parameters[Basler.Pylon.PLCamera.AutoExposureTimeUpperLimit].GetMaximum();
                }
                else if (exposureLimit < Camera.Parameters[Basler.Pylon.PLCamera.AutoExposureTimeUpperLimit].GetMinimum())
                {
                    exposureLimit = (uint)Camera.Parameters[Basler.Pylon.PLCamera.AutoExposureTimeUpperLimit].GetMinimum();
                }

                if (GainLimit > Camera.Parameters[Basler.Pylon.PLCamera.AutoGainUpperLimit].GetMaximum())
                {
                    GainLimit = (uint)Camera.Parameters[Basler.Pylon.PLCamera.AutoGainUpperLimit].GetMaximum();

                }
                else if (GainLimit < Camera.Parameters[Basler.Pylon.PLCamera.AutoGainUpperLimit].GetMinimum())
                {
                    GainLimit = (uint)Camera.Parameters[Basler.Pylon.PLCamera.AutoGainUpperLimit].GetMinimum();
                }

                // Writes the clamped upper limits, then the lower limits at their minimum, then
                // the brightness target.
                Camera.Parameters[Basler.Pylon.PLCamera.AutoExposureTimeUpperLimit].TrySetValue(exposureLimit);
                Camera.Parameters[Basler.Pylon.PLCamera.AutoExposureTimeLowerLimit].TrySetValue(Camera.Parameters[Basler.Pylon.PLCamera.AutoExposureTimeLowerLimit].GetMinimum());
                Camera.Parameters[Basler.Pylon.PLCamera.AutoGainLowerLimit].TrySetValue(Camera.Parameters[Basler.Pylon.PLCamera.Gain].GetMinimum());
                Camera.Parameters[Basler.Pylon.PLCamera.AutoGainUpperLimit].TrySetValue(GainLimit);
                Camera.Parameters[Basler.Pylon.PLCamera.AutoTargetBrightness].TrySetValue(normalised_val);



                Camera.Parameters[Basler.Pylon.PLCamera.AutoFunctionROIUseBrightness].TrySetValue(true);
            }
        }
        /// <summary>
        /// When on is true it takes the same steps as AutoExposureAlteration. When false it turns
        /// both auto functions off and stops the auto functions from using the brightness ROI.
        /// Neither branch grabs frames or sets AEInvoked.
        /// </summary>
        public override void AutoExposureToggle(bool on, uint Percentage, uint exposureLimit, double GainLimit)
        {
            if (GenericCameraProperties.Connected)
            {
                if (on)
                {
                    if (Percentage > 99) { Percentage = 99; }
                    float normalised_val = Remap(Percentage, 0, 100, (float)Camera.Parameters[Basler.Pylon.PLCamera.AutoTargetBrightness].GetMinimum(), (float)Camera.Parameters[Basler.Pylon.PLCamera.AutoTargetBrightness].GetMaximum());

                    Camera.Parameters[Basler.Pylon.PLCamera.ExposureAuto].TrySetValue(Basler.Pylon.PLCamera.ExposureAuto.Continuous);
                    Camera.Parameters[Basler.Pylon.PLCamera.AutoFunctionProfile].TrySetValue(Basler.Pylon.PLCamera.AutoFunctionProfile.GainMinimum);
                    Camera.Parameters[Basler.Pylon.PLCamera.GainAuto].TrySetValue(Basler.Pylon.PLCamera.GainAuto.Continuous);

                    if (exposureLimit > Camera.Parameters[Basler.Pylon.PLCamera.AutoExposureTimeUpperLimit].GetMaximum())
                    {
                        exposureLimit = (uint)Camera.Parameters[Basler.Pylon.PLCamera.AutoExposureTimeUpperLimit].GetMaximum();
                    }
                    else if (exposureLimit < Camera.Parameters[Basler.Pylon.PLCamera.AutoExposureTimeUpperLimit].GetMinimum())
                    {
                        exposureLimit = (uint)Camera.Parameters[Basler.Pylon.PLCamera.AutoExposureTimeUpperLimit].GetMinimum();
                    }

                    if (GainLimit > Camera.Parameters[Basler.Pylon.PLCamera.AutoGainUpperLimit].GetMaximum())
                    {
                        GainLimit = (uint)Camera.Parameters[Basler.Pylon.PLCamera.AutoGainUpperLimit].GetMaximum();

                    }
                    else if (GainLimit < Camera.Parameters[Basler.Pylon.PLCamera.AutoGainUpperLimit].GetMinimum())
                    {
                        GainLimit = (uint)Camera.Parameters[Basler.Pylon.PLCamera.AutoGainUpperLimit].GetMinimum();
                    }


                    Camera.Parameters[Basler.Pylon.PLCamera.AutoExposureTimeUpperLimit].TrySetValue(exposureLimit);
                    Camera.Parameters[Basler.Pylon.PLCamera.AutoExposureTimeLowerLimit].TrySetValue(Camera.Parameters[Basler.Pylon.PLCamera.AutoExposureTimeLowerLimit].GetMinimum());
                    Camera.Parameters[Basler.Pylon.PLCamera.AutoGainLowerLimit].TrySetValue(Camera.Parameters[Basler.Pylon.PLCamera.Gain].GetMinimum());
                    Camera.Parameters[Basler.Pylon.PLCamera.AutoGainUpperLimit].TrySetValue(GainLimit);
                    Camera.Parameters[Basler.Pylon.PLCamera.AutoTargetBrightness].TrySetValue(normalised_val);

                    Camera.Parameters[Basler.Pylon.PLCamera.AutoFunctionROIUseBrightness].TrySetValue(true);
                }
                else
                {
                    Camera.Parameters[Basler.Pylon.PLCamera.ExposureAuto].TrySetValue(Basler.Pylon.PLCamera.ExposureAuto.Off);
                    Camera.Parameters[Basler.Pylon.PLCamera.GainAuto].TrySetValue(Basler.Pylon.PLCamera.GainAuto.Off);
                    Camera.Parameters[Basler.Pylon.PLCamera.AutoFunctionROIUseBrightness].TrySetValue(false);
                }
            }
        }
        /// <summary>
        /// Switches only the two auto modes off. Unlike AutoExposureToggle(false), it leaves the
        /// brightness-ROI setting as it was.
        /// </summary>
        public override void AutoExposureToggleOff()
        {
            if (GenericCameraProperties.Connected)
            {
                Camera.Parameters[Basler.Pylon.PLCamera.ExposureAuto].TrySetValue(Basler.Pylon.PLCamera.ExposureAuto.Off);
                Camera.Parameters[Basler.Pylon.PLCamera.GainAuto].TrySetValue(Basler.Pylon.PLCamera.GainAuto.Off);
            }
        }
        /// <summary>
        /// Does nothing in this class, although both credential-based save methods pass BlackPoint
        /// to it.
        /// </summary>
        public override void BlackShade(double Value)
        {

        }

        /// <summary>
        /// Closes the device only when it is open, and clears the flags only in that case. It
        /// reports Disconnected and returns 0 on every call. The device object is kept, so a later
        /// Open reopens the same instance.
        /// </summary>
        public override int Disconnect()
        {
            if (Camera != null)
            {
                if (Camera.IsOpen)
                {
                    Camera.Close();
                    if (GenericCameraProperties != null)
                    {
                        GenericCameraProperties.isLive = false;
                        GenericCameraProperties.Connected = false;
                        GenericCameraProperties.isInit = false;

                    }
                }
            }
            Events.CameraStatusChangeInvoke(Enums.CameraStatus.Disconnected);
            return 0;
        }

        /// <summary>
        /// There are two ways to start a shot. If the camera is live or the grabber is running, it
        /// aborts live mode, waits for both to stop and then starts the shot without checking
        /// inShot. Otherwise it starts only when connected, with no shot in progress and an idle
        /// grabber. In every other case the call does nothing. Camera.StreamGrabber is read before
        /// any Connected check, so Open must have created the device.
        /// </summary>
        public override void GetShot()
        {
            if ((GenericCameraProperties.Connected && GenericCameraProperties.isLive) || Camera.StreamGrabber.IsGrabbing)
            {
                AbortLiveFeed();
                while (GenericCameraProperties.isLive || Camera.StreamGrabber.IsGrabbing)
                {
                    //We literalry just wait for the thing to stop live :).......hmmm ideally this shouldnt ever be called when live but we can handle it
                }
                // Set before StartShot, so a second GetShot made while this shot runs falls
                // through both branches.
                inShot = true;
                GenericCameraProperties.ShotInProgress = true;
                StartShot();
            }
            else if (GenericCameraProperties.Connected == true && inShot == false && (!Camera.StreamGrabber.IsGrabbing))
            {
                inShot = true;
                GenericCameraProperties.ShotInProgress = true;
                StartShot();
            }
        }
        /// <summary>
        /// Grabs one live frame through a frame run, unless live is already running. If an earlier
        /// AutoExpose left AEInvoked set, this run finishes that pass.
        /// </summary>
        public override void GrabLiveFrame()
        {
            if (GenericCameraProperties.Connected)
            {
                if (GenericCameraProperties.Connected == true && GenericCameraProperties.isLive == false)
                {

                    StartLive(1);
                }
            }
        }
        /// <summary>
        /// Copies the device ranges into Limits while Connected. Contrast stores only its maximum,
        /// and exposure stores a [min, max] pair. Sharpness limits are read only when PgiMode is
        /// readable, and noise-reduction limits only when that parameter is readable. Otherwise the
        /// existing values stay.
        /// </summary>
        public void GetLimits()
        {
            if (GenericCameraProperties.Connected)
            {
                GenericCameraProperties.Limits.Contrast = Camera.Parameters[Basler.Pylon.PLCamera.BslContrast].GetMaximum();
                GenericCameraProperties.Limits.ExposureTime = new double[] { Camera.Parameters[Basler.Pylon.PLCamera.ExposureTime].GetMinimum(), Camera.Parameters[Basler.Pylon.PLCamera.ExposureTime].GetMaximum() };
                GenericCameraProperties.Limits.GainMax = Camera.Parameters[Basler.Pylon.PLCamera.Gain].GetMaximum();
                GenericCameraProperties.Limits.GainMin = Camera.Parameters[Basler.Pylon.PLCamera.Gain].GetMinimum();
                if (Camera.Parameters[Basler.Pylon.PLCamera.PgiMode].IsReadable)
                {
                    GenericCameraProperties.Limits.Sharpness[0] = Camera.Parameters[Basler.Pylon.PLCamera.SharpnessEnhancement].GetMinimum();
                    GenericCameraProperties.Limits.Sharpness[1] = Camera.Parameters[Basler.Pylon.PLCamera.SharpnessEnhancement].GetMaximum();
                }
                if (Camera.Parameters[Basler.Pylon.PLCamera.NoiseReduction].IsReadable)
                {
                    GenericCameraProperties.Limits.NoiseReduction[0] = Camera.Parameters[Basler.Pylon.PLCamera.NoiseReduction].GetMinimum();
                    GenericCameraProperties.Limits.NoiseReduction[1] = Camera.Parameters[Basler.Pylon.PLCamera.NoiseReduction].GetMaximum();
                }
            }
        }
        /// <summary>
        /// Reads contrast, exposure and gain from the device and takes the image size from
        /// CurrentResolution, which the grab paths set to the adapted image size. Sharpness and
        /// noise reduction are read only when writable. Open and every successful grab path call
        /// it, and each call raises the actual-values event.
        /// </summary>
        public void UpdateActualValues()
        {
            if (GenericCameraProperties.Connected)
            {
                GenericCameraProperties.ActualVals.Contrast = Camera.Parameters[Basler.Pylon.PLCamera.BslContrast].GetValue();
                GenericCameraProperties.ActualVals.ExposureTime = Camera.Parameters[Basler.Pylon.PLCamera.ExposureTime].GetValue();
                GenericCameraProperties.ActualVals.Gain = Camera.Parameters[Basler.Pylon.PLCamera.Gain].GetValue();

                GenericCameraProperties.ActualVals.ImageHeight = GenericCameraProperties.CurrentResolution[1];
                GenericCameraProperties.ActualVals.ImageWidth = GenericCameraProperties.CurrentResolution[0];
                if (Camera.Parameters[Basler.Pylon.PLCamera.SharpnessEnhancement].IsWritable)
                {
                    GenericCameraProperties.ActualVals.Sharpness = Camera.Parameters[Basler.Pylon.PLCamera.SharpnessEnhancement].GetValue();
                }
                if (Camera.Parameters[Basler.Pylon.PLCamera.NoiseReduction].IsWritable)
                {
                    GenericCameraProperties.ActualVals.NoiseReduction = Camera.Parameters[Basler.Pylon.PLCamera.NoiseReduction].GetValue();
                }


                Events.CameraActualValuesInvoke(GenericCameraProperties.ActualVals);
            }

        }
        /// <summary>
        /// Puts the device into a known full-sensor state and rebuilds the mode tables. It resets
        /// the mode selections and every live and shot flag. Open calls it in both branches,
        /// including when the device was already open. Offsets go to zero and width and height go
        /// to their maximum, so frames cover the whole sensor and AdaptImage does all the reduction
        /// in software.
        /// </summary>
        public void CreateInitialVariables()
        {
            try
            {
                // Any exception from the binning setup is swallowed, so the rest of the setup
                // still runs.
                Camera.Parameters[Basler.Pylon.PLCamera.BinningSelector].TrySetValue(Basler.Pylon.PLCamera.BinningSelector.Sensor);
                Camera.Parameters[Basler.Pylon.PLCamera.BinningHorizontalMode].TrySetValue(Basler.Pylon.PLCamera.BinningHorizontalMode.Average);
                Camera.Parameters[Basler.Pylon.PLCamera.BinningHorizontal].TrySetValue(1);
            }
            catch { }

            // The labels below come from these sizes with Math.Round. For a 2448x2048 sensor: full
            // "2448 x 2048", half "1224 x 1024", third "816 x 683", and 75 percent "1836 x 1536".
            double tempWidth = Camera.Parameters[Basler.Pylon.PLCamera.SensorWidth].GetValue();
            double tempHeight = Camera.Parameters[Basler.Pylon.PLCamera.SensorHeight].GetValue();


            string FullRes = Math.Round(tempWidth).ToString() + " x " + Math.Round(tempHeight).ToString();
            string HalfRes = Math.Round(tempWidth / 2).ToString() + " x " + Math.Round(tempHeight / 2).ToString();
            string ThirdRes = Math.Round(tempWidth / 3).ToString() + " x " + Math.Round(tempHeight / 3).ToString();
            string QuarterRes = Math.Round(tempWidth / 4).ToString() + " x " + Math.Round(tempHeight / 4).ToString();

            string RoiCenter75 = Math.Round(tempWidth * 0.75).ToString() + " x " + Math.Round(tempHeight * 0.75).ToString();
            string RoiCenter50 = Math.Round(tempWidth * 0.50).ToString() + " x " + Math.Round(tempHeight * 0.50).ToString();
            string RoiCenter25 = Math.Round(tempWidth * 0.25).ToString() + " x " + Math.Round(tempHeight * 0.25).ToString();


            // Sensor size times 0.4, used as the label of live mode 6. For 2448x2048 this is "979
            // x 819".
            string HalfShotRes = Math.Round(tempWidth * 0.4).ToString() + " x " + Math.Round(tempHeight * 0.4).ToString();



            string DoubleRes = Math.Round(tempWidth * 2).ToString() + " x " + Math.Round(tempHeight * 2).ToString();


            // Every selection returns to mode 0, so the next grab is full resolution.
            GenericCameraProperties.SelectedLiveMode = 0;
            GenericCameraProperties.SelectedShotMode = 0;
            GenericCameraProperties.CurrentMode = 0;
            inShot = false;
            InternalLive = false;
            GenericCameraProperties.isLive = false;
            GenericCameraProperties.ShotInProgress = false;

            BaslerClass.SetColour(Camera);



            // The tables are emptied first because Open can run this method more than once, and
            // without the clear the same keys would be added a second time.
            AvaliableModes.Clear();
            LiveResolutions.Clear();

            ShotResolutions.Clear();
            AvaliableModes.Add(0, "Monochrome");

            // Keys 0 to 6 match AdaptImage's cases. SelectLiveResolution(string) searches these
            // texts, so changing a label changes which strings match.
            LiveResolutions.Add(0, FullRes + ", Full Resolution");
            LiveResolutions.Add(1, HalfRes + ", Scaled");
            LiveResolutions.Add(2, ThirdRes + ", Scaled");
            LiveResolutions.Add(3, RoiCenter75 + ", ROI Center");
            LiveResolutions.Add(4, RoiCenter50 + ", ROI Center");
            LiveResolutions.Add(5, RoiCenter25 + ", ROI Center");
            LiveResolutions.Add(6, HalfShotRes + ", Corners");

            // The shot table stops at key 5, so shot modes are limited to 0 to 5 and the corner
            // mosaic cannot be selected for shots by name.
            ShotResolutions.Add(0, FullRes + ", Full Resolution");
            ShotResolutions.Add(1, HalfRes + ", Scaled");
            ShotResolutions.Add(2, ThirdRes + ", Scaled");
            ShotResolutions.Add(3, RoiCenter75 + ", ROI Center");
            ShotResolutions.Add(4, RoiCenter50 + ", ROI Center");
            ShotResolutions.Add(5, RoiCenter25 + ", ROI Center");
            try
            {
                // Sets a frame rate of 10 and enables it, and keeps a single stream buffer. Any
                // exception here is swallowed.
                Camera.Parameters[Basler.Pylon.PLCamera.AcquisitionFrameRate].TrySetValue(10);
                Camera.Parameters[Basler.Pylon.PLCamera.AcquisitionFrameRateEnable].TrySetValue(true);
                Camera.Parameters[Basler.Pylon.PLCameraInstance.MaxNumBuffer].TrySetValue(1);


            }
            catch { }
            // Matches the mode 0 selection made above.
            CurrentResolution = FullRes;

            // Writes Off only when the device accepts that value, so the setup goes on for devices
            // without the preset.
            if (Camera.Parameters[Basler.Pylon.PLCamera.LightSourcePreset].CanSetValue(Basler.Pylon.PLCamera.LightSourcePreset.Off))
            {
                Camera.Parameters[Basler.Pylon.PLCamera.LightSourcePreset].SetValue(Basler.Pylon.PLCamera.LightSourcePreset.Off);
            }
            // Centring is turned off before the offsets below are set to zero.
            if (Camera.Parameters[Basler.Pylon.PLCamera.CenterX].IsWritable)
            {
                Camera.Parameters[Basler.Pylon.PLCamera.CenterX].TrySetValue(false);
            }
            if (Camera.Parameters[Basler.Pylon.PLCamera.CenterY].IsWritable)
            {
                Camera.Parameters[Basler.Pylon.PLCamera.CenterY].TrySetValue(false);
            }

            if (Camera.Parameters[Basler.Pylon.PLCamera.CenterY].IsWritable)
            {
                Camera.Parameters[Basler.Pylon.PLCamera.CenterY].TrySetValue(false);
            }
            // The auto-function region is moved to the origin and then sized to its maximum, so
            // auto exposure measures the whole frame. The offsets go first because the allowed
            // maximum width and height can depend on them.
            if (Camera.Parameters[Basler.Pylon.PLCamera.AutoFunctionROIOffsetX].IsWritable)
            {
                Camera.Parameters[Basler.Pylon.PLCamera.AutoFunctionROIOffsetX].TrySetValue(0);
            }
            if (Camera.Parameters[Basler.Pylon.PLCamera.AutoFunctionROIOffsetY].IsWritable)
            {
                Camera.Parameters[Basler.Pylon.PLCamera.AutoFunctionROIOffsetY].TrySetValue(0);
            }



            if (Camera.Parameters[Basler.Pylon.PLCamera.AutoFunctionROIWidth].IsWritable)
            {
                Camera.Parameters[Basler.Pylon.PLCamera.AutoFunctionROIWidth].TrySetValue(Camera.Parameters[Basler.Pylon.PLCamera.AutoFunctionROIWidth].GetMaximum());
            }

            if (Camera.Parameters[Basler.Pylon.PLCamera.AutoFunctionROIHeight].IsWritable)
            {
                Camera.Parameters[Basler.Pylon.PLCamera.AutoFunctionROIHeight].TrySetValue(Camera.Parameters[Basler.Pylon.PLCamera.AutoFunctionROIHeight].GetMaximum());
            }


            // Same order for the image region: zero offsets first, then maximum width and height.
            if (Camera.Parameters[Basler.Pylon.PLCamera.OffsetX].IsWritable)
            {
                Camera.Parameters[Basler.Pylon.PLCamera.OffsetX].TrySetValue(0);
            }
            if (Camera.Parameters[Basler.Pylon.PLCamera.OffsetY].IsWritable)
            {
                Camera.Parameters[Basler.Pylon.PLCamera.OffsetY].TrySetValue(0);
            }


            if (Camera.Parameters[Basler.Pylon.PLCamera.Width].IsWritable)
            {
                Camera.Parameters[Basler.Pylon.PLCamera.Width].SetToMaximum();
            }
            if (Camera.Parameters[Basler.Pylon.PLCamera.Height].IsWritable)
            {
                Camera.Parameters[Basler.Pylon.PLCamera.Height].SetToMaximum();
            }

            // SetParamter also turns PgiMode on before it writes sharpness or noise reduction.
            if (Camera.Parameters[Basler.Pylon.PLCamera.PgiMode].IsWritable)
            {
                Camera.Parameters[Basler.Pylon.PLCamera.PgiMode].SetValue(Basler.Pylon.PLCamera.PgiMode.On);
            }

        }
        /// <summary>
        /// Returns 0 when the device is open and marked connected, and -1 otherwise. It creates the
        /// device object only once and initialises it on each call. Connected is set before
        /// GetLimits and UpdateActualValues because both do nothing without it. Any exception is
        /// printed, clears the flags and returns -1.
        /// </summary>
        public override int Open()
        {
            int OpenResult = -1;
            try
            {
                if (Camera == null)
                {

                    Camera = new Basler.Pylon.Camera();
                }

                if (Camera.IsOpen == false)
                {

                    Camera.Open();
                    // Runs before the IsConnected check and before Connected is set, so nothing
                    // inside it may depend on Connected.
                    CreateInitialVariables();
                    if (Camera.IsConnected)
                    {
                        OpenResult = 0;
                        GenericCameraProperties.isInit = true;
                        GenericCameraProperties.Connected = true;
                        GenericCameraProperties.ID = Camera.Parameters[Basler.Pylon.PLCamera.DeviceModelName].GetValue().ToString();
                        // Placed after Connected = true because both methods return without
                        // reading anything while Connected is false.
                        GetLimits();
                        UpdateActualValues();
                    }
                    else
                    {
                        GenericCameraProperties.isInit = false;
                        GenericCameraProperties.Connected = false;
                    }
                }
                else
                {
                    // The device was already open, so it is reinitialised in place; this resets
                    // the mode selections and flags.
                    OpenResult = 0;
                    GenericCameraProperties.isInit = true;
                    GenericCameraProperties.Connected = true;
                    GenericCameraProperties.ID = Camera.Parameters[Basler.Pylon.PLCamera.DeviceModelName].GetValue().ToString();
                    CreateInitialVariables();
                    GetLimits();
                    UpdateActualValues();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                OpenResult = -1;

                GenericCameraProperties.isInit = false;
                GenericCameraProperties.Connected = false;
            }
            return OpenResult;
        }
        /// <summary>
        /// Takes the same steps as Open(), and the Sim argument does not change them.
        /// </summary>
        public override int Open(bool Sim)
        {
            int OpenResult = -1;
            try
            {
                if (Camera == null)
                {

                    Camera = new Basler.Pylon.Camera();
                }

                if (Camera.IsOpen == false)
                {

                    Camera.Open();
                    CreateInitialVariables();
                    if (Camera.IsConnected)
                    {
                        OpenResult = 0;
                        GenericCameraProperties.isInit = true;
                        GenericCameraProperties.Connected = true;
                        GenericCameraProperties.ID = Camera.Parameters[Basler.Pylon.PLCamera.DeviceModelName].GetValue().ToString();
                        GetLimits();
                        UpdateActualValues();
                    }
                    else
                    {
                        GenericCameraProperties.isInit = false;
                        GenericCameraProperties.Connected = false;
                    }
                }
                else
                {
                    OpenResult = 0;
                    GenericCameraProperties.isInit = true;
                    GenericCameraProperties.Connected = true;
                    GenericCameraProperties.ID = Camera.Parameters[Basler.Pylon.PLCamera.DeviceModelName].GetValue().ToString();
                    CreateInitialVariables();
                    GetLimits();
                    UpdateActualValues();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                OpenResult = -1;

                GenericCameraProperties.isInit = false;
                GenericCameraProperties.Connected = false;
            }
            return OpenResult;
        }

        /// <summary>
        /// Stores the index without a range check. The live loops use it from their next frame, and
        /// only 0 to 6 have LiveResolutions entries.
        /// </summary>
        public override void SelectLiveResolution(int Index)
        {
            GenericCameraProperties.SelectedLiveMode = Index;
        }

        /// <summary>
        /// Matches when the label contains Index or Index contains the label. The loop does not
        /// stop at the first match, so the last matching key wins. "ROI Center" matches 3, 4 and 5
        /// and selects 5; no match leaves the selection unchanged. A null Index makes Contains
        /// throw.
        /// </summary>
        public override void SelectLiveResolution(string Index)
        {
            uint Out = 0;
            foreach (KeyValuePair<uint, string> kvp in LiveResolutions)
            {
                if (kvp.Value.Contains(Index) || Index.Contains(kvp.Value))
                {
                    Out = kvp.Key;
                    GenericCameraProperties.SelectedLiveMode = (int)Out;
                    SelectLiveResolution((int)Out);
                }
            }

        }

        public override void SelectMode(string Index)
        {
            //UNIMPLEMENTED
        }

        public override void SelectMode(int Index)
        {
            //UNIMPLEMENTED
        }
        private int DesiredShotResolution = 0;
        /// <summary>
        /// Takes effect at the next GetImage. Only 0 to 5 have ShotResolutions entries, so any
        /// other index makes that shot's label lookup throw.
        /// </summary>
        public override void SelectShotResolution(int Index)
        {
            DesiredShotResolution = Index;
            GenericCameraProperties.SelectedShotMode = Index;



        }
        /// <summary>
        /// Uses the same matching as SelectLiveResolution(string), so the last match wins. "Scaled"
        /// matches keys 1 and 2 and selects 2.
        /// </summary>
        public override void SelectShotResolution(string Index)
        {

            uint Out = 0;
            foreach (KeyValuePair<uint, string> kvp in ShotResolutions)
            {
                if (kvp.Value.Contains(Index) || Index.Contains(kvp.Value))
                {
                    Out = kvp.Key;
                    GenericCameraProperties.SelectedShotMode = (int)Out;
                    SelectShotResolution((int)Out);
                }
            }
        }


        public override void SetChannel(int Channel)
        {
            //Set color or monochrome BaslerSpecific
        }
        /// <summary>
        /// Does nothing unless Connected, and swallows every exception, so a failed write gives no
        /// sign. Sharpness and noise reduction are written only when PgiMode is writable, and
        /// PgiMode is turned on first. Parameters without a case here are ignored.
        /// </summary>
        public override void SetParamter(Enums.Parameters parameters, double Value)
        {
            try
            {
                if (GenericCameraProperties.Connected)
                {


                    switch (parameters)
                    {

                        case Enums.Parameters.EXPOSURE:
                            Camera.Parameters[Basler.Pylon.PLCamera.ExposureTime].TrySetValue(Value);
                            break;
                        case Enums.Parameters.GAIN:
                            Camera.Parameters[Basler.Pylon.PLCamera.Gain].TrySetValue(Value);
                            break;
                        case Enums.Parameters.CONTRAST:
                            Camera.Parameters[Basler.Pylon.PLCamera.BslContrast].TrySetValue(Value);
                            break;
                        case Enums.Parameters.SHARPNESS:

                            if (Camera.Parameters[Basler.Pylon.PLCamera.PgiMode].IsWritable)
                            {
                                Camera.Parameters[Basler.Pylon.PLCamera.PgiMode].SetValue(Basler.Pylon.PLCamera.PgiMode.On);
                                Camera.Parameters[Basler.Pylon.PLCamera.SharpnessEnhancement].TrySetValue(Value);
                            }
                            break;
                        case Enums.Parameters.INVERTED:
                            // Any nonzero value turns inversion on; for example 0.5 counts as
                            // true. This branch sits inside the Connected check, while the bool
                            // overload has no such check.
                            if (Value == 0)
                            {
                                InvertImage = false;
                            }
                            else
                            {
                                InvertImage = true;
                            }
                            break;
                        case Enums.Parameters.NOISE_REDUCTION:

                            if (Camera.Parameters[Basler.Pylon.PLCamera.PgiMode].IsWritable)
                            {
                                Camera.Parameters[Basler.Pylon.PLCamera.PgiMode].SetValue(Basler.Pylon.PLCamera.PgiMode.On);
                                Camera.Parameters[Basler.Pylon.PLCamera.NoiseReduction].TrySetValue(Value);

                            }
                            break;
                        case Enums.Parameters.SENSOR_TYPE:

                            if (Camera.Parameters[Basler.Pylon.PLCamera.ShutterMode].IsWritable)
                            {
                                // 0 selects the rolling shutter and 1 selects global reset
                                // release; any other value leaves the shutter mode unchanged.
                                if (Value == 0)
                                {
                                    Camera.Parameters[Basler.Pylon.PLCamera.ShutterMode].TrySetValue(Basler.Pylon.PLCamera.ShutterMode.Rolling);
                                }
                                else if (Value == 1)
                                {
                                    Camera.Parameters[Basler.Pylon.PLCamera.ShutterMode].TrySetValue(Basler.Pylon.PLCamera.ShutterMode.GlobalResetRelease);
                                }
                            }
                            break;
                    }
                }
            }
            catch { }

        }
        /// <summary>
        /// Starts continuous live only when connected and not already live. It returns 0 either
        /// way.
        /// </summary>
        public override int StartLiveFeed()
        {
            if (GenericCameraProperties.Connected == true && GenericCameraProperties.isLive == false)
            {
                StartLive(-1);
            }
            return 0;
        }
        /// <summary>
        /// Starts a frame run of the given count under the same conditions, and also returns 0
        /// either way.
        /// </summary>
        public override int StartLiveFeed(int Frames)
        {
            if (GenericCameraProperties.Connected == true && GenericCameraProperties.isLive == false)
            {
                StartLive(Frames);
            }
            return 0;
        }
        public override void StopAutoWhiteBalance() { }
        public override void UpdateBlackBalance() { }


        public override void WhiteBalance(double[] ROI)
        {
        }
        /// <summary>
        /// Accepts the channel values that the credential-based save methods pass, but changes
        /// nothing on the device.
        /// </summary>
        public override void WhiteBalance(double R, double G, double B) { }
        public override void WhiteBalanceAuto() { }
        #endregion
        #region Base WRAPPERS - DO NOT TOUCH
        /// <summary>
        /// These wrappers add a Connected check in front of methods that repeat the same check
        /// themselves.
        /// </summary>
        public override void ShotSaveWrap(ImageSaveCredentials ImageSaveCredentials)
        {
            if (GenericCameraProperties.Connected)
            {
                ShotSave(ImageSaveCredentials);
            }
        }
        public override void ShotSaveWrap(string Path, Enums.SaveType SaveType = Enums.SaveType.jpeg)
        {
            if (GenericCameraProperties.Connected)
            {
                ShotSave(Path, SaveType);
            }
        }
        public override void AutoExposeWrap(int Frames, uint Percentage, uint exposureLimit, double GainLimit)
        {
            if (GenericCameraProperties.Connected)
            {
                AutoExpose(Frames, Percentage, exposureLimit, GainLimit);
            }
        }
        public override void AutoExposeWrap(int Frames)
        {
            if (GenericCameraProperties.Connected)
            {
                AutoExpose(Frames);
            }
        }

        #endregion
        #endregion
        #region Inherited, Non-Used

        public override void SetTrigger(int T)
        {
            //UNIMPLEMENTED
        }
        /// <summary>
        /// Forwards to UpdateActualValues, which also raises the actual-values event.
        /// </summary>
        public override void UpdateCameraActualValues()
        {
            UpdateActualValues();
        }
        #endregion
        #region External, Non Used Interfaced methods
        /// <summary>
        /// Handles only INVERTED and has no Connected check, so inversion can be set before Open.
        /// Other parameters are ignored.
        /// </summary>
        public override void SetParamter(Enums.Parameters parameters, bool Value)
        {
            switch (parameters)
            {
                case Enums.Parameters.INVERTED:
                    InvertImage = Value;
                    break;
            }
        }
        public override void SetHDRFilter(bool HDRFilter)
        {
            //Unimplemented
        }
        #endregion
    }
}
