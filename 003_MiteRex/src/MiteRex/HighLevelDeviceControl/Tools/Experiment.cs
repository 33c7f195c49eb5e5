using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Emgu.CV;
using Emgu.CV.Structure;
using MiteRex;
using BitMiracle.LibTiff.Classic;
namespace MiteRex.HighLevelDeviceControl
{
    /// <summary>
    /// Experiment class which controls the whole experiment via event chain model.
    /// Control all devices when performing a normal experiment as well as the preperation step.
    /// </summary>
     public class Experiment
    {
         public CurrentImageInformation CurrentImageInformation;

        public MiteRex.Properties.ExperimentDeviceProperties experimentDeviceProperties;// Object containin all devices used in an experiment. Xstage, Ystage, Zstage, filter etc...
        private MiteRex.Properties.ImagePropertiesArray ImagePropertiesArray; // Cointains all data for the experiment defined. included in this is general experiment defintions as well as the more specific filter, light levels, camera properties etc...
        public bool isRunning = false; // is experiment runinng?
        /// <summary>
        /// The current section number, used in file names. It starts at StartPosition and is reset
        /// to 0 on finish and by FastAbort.
        /// </summary>
        public int ImgNumber = 0; // counts the number of images taken in an experiment. 
        public int MaxSections = 0; // counts the number of sections needed (progress bar)
        /// <summary>
        /// The montage index in Montage mode and the image index in MultiPosition.
        /// </summary>
        private int XYPositionIndex = 0; // current index of montage XY stage positions.
        public int ImageNumberPosition = 0; // current image index
        public string CurrentPath = ""; // Current save path for the image file.
        /// <summary>
        /// Overwritten in mm by GetStepSizeFromImagePropetiesArray.
        /// </summary>
        public double ExpectedStepSize = 3; // Current Z stage step size.
        public double LastZStepSize = 0; // Last Z stage step size.
        public double LastZPosition = 0; // Last measured Z stage position.
        public double AvgZStepSize = 0; //Current running average of all step sizes taken since the beginning of the run (Includes last)
        public double RunningZStepTotal = 0; // Sum total of all step sizes.
        public double TimeRemaining { get; private set; } // Current time remianing of the image sequence.
        public TimeSpan TimeRemainingSpan { get; private set; } // Time remaining of the image sequence as a timespan.
        public DateTime SectionStart = new DateTime(); // start time of section cut.
        public DateTime SectionEnd = new DateTime(); // end time of section cut.
        public TimeSpan AvgTime = new TimeSpan(); // avg tiem of all sections scanned.
        public TimeSpan LastSectionTimeSpan = new TimeSpan();// time it took to capture the last section
        public TimeSpan TotalTimeSpan = new TimeSpan(); // total running time spent captureing images in the experiment
        private bool PauseRequest = false; // can be requested saying that the experment should pause.
        public bool AbortRequest = false; // can be requested saying that the experment should abort.
        /// <summary>
        /// Z steps since AE_num was last set to 1, compared against SectionsPerAE.
        /// </summary>
        public double AE_num { get; private set; } // gets the current autoexposue number of frames. This used to know when to perform auto exposue.
        public bool isPrepare = false; // If true it means that the preperation step has been requested. Otherwise it false and is running an image sequence
        public string ExperimentErrorDefinition = "NULL"; // any current error messages
        public string CurrentStatus = ""; // current status update of experiemnt (for timeout and user sake)
        public enum CurrentDeviceControl// current device to be controlled in the event chain.
        {
            XStage,
            ZStage,
            ImageSequence
        }

        /// <summary>
        /// Also named in the timeout error message.
        /// </summary>
        public CurrentDeviceControl currentDevice = CurrentDeviceControl.ZStage;// inialise event to run on zstage device control.

        /// <summary>
        /// Event Delegates for events paused, aborted, error, finished, experimentupdate, and section cut.
        /// </summary>
        public delegate void Paused();
        public delegate void Error();
        public delegate void Aborted();
        public delegate void Finnished();
        public delegate void ExperimentUpdate();
        public delegate void SectionCutUpdate();

        /// <summary>
        /// calls the event if the experiment get paused following an autofocus.
        /// </summary>
        public event Paused ExperimentPaused;
        public virtual void InvokeExperimentPaused()
        {
            ExperimentPaused?.Invoke();
        }

        /// <summary>
        /// calls the event if the experiment is aborted by the user or there is another error.
        /// </summary>
        public event Aborted ExperimentAborted;
        public virtual void InvokeExperimentAborted()
        {
            ExperimentAborted?.Invoke();
        }

        /// <summary>
        /// calls the event if there is an error . ie a device has timed out
        /// </summary>
        public event Aborted ExperimentError;
        public virtual void InvokeExperimentError()
        {
            ExperimentError?.Invoke();
        }

        /// <summary>
        /// calls the event if the experiment is finished.
        /// </summary>
        public event Finnished ExperimentFinnished;
        public virtual void InvokeExperimentFinnished()
        {
            ExperimentFinnished?.Invoke();
        }


        /// <summary>
        /// calls the event if there is any update required for the main form.
        /// </summary>
        public event ExperimentUpdate ExperimentUpdateInvoked;
        public virtual void ExperimentUpdateInvoke()
        {
            ExperimentUpdateInvoked?.Invoke();
        }

        /// <summary>
        /// calls the event if a section has been started (move z in position)
        /// </summary>

        public event SectionCutUpdate SectionCut;
        public virtual void SectionCutInvoke()
        {
            SectionCut?.Invoke();
        }



        /// <summary>
        /// System.Timers.Timer raises Elapsed on thread-pool threads. Every step started from a
        /// timer here, including the ExperimentUpdateInvoked listeners it calls, runs on such a
        /// thread.
        /// </summary>
        private System.Timers.Timer ExperimentTimer = new System.Timers.Timer();

        private string LastPath = "";
        private string LastFolder = "";



        private System.Timers.Timer ExperimentTimeoutTimer = new System.Timers.Timer();
        /// <summary>
        /// Start of this run, used to keep earlier sections out of the time average.
        /// </summary>
        private int StartPositonOnStartup = 0;
        /// <summary>
        /// Z stage step positions for compound optics, set by InitialiseFocusAndCutPosition and
        /// advanced per cut.
        /// </summary>
        private int ZStartPosition = 0;
        private int ZCurrentCutPosition = 0;
        private int ZCurrentFocusPosition = 0;

        public enum ImageSequenceDeviceControl
        {
            Filter,
            Light,
            XY,
            Camera
        }

        public ImageSequenceDeviceControl ImageSeqDeviceControl = ImageSequenceDeviceControl.XY;
        private decimal[] BasePositionXY = new decimal[2];

        public AutoFocus autoFocus = new AutoFocus();

        /// <summary>
        /// Z steps since the last auto pause. RunExperiment resets it; a resume does not.
        /// </summary>
        public int AutoPauseCount = 0;

        /// <summary>
        /// Constructor of the experimnet class
        /// </summary>
        /// <param name="OperationTimeout">Timeout of experiment </param>
        public Experiment(int OperationTimeout)
        {
            // Interval is in milliseconds, and System.Timers.Timer rejects zero or negative
            // values, so OperationTimeout must be positive.
            ExperimentTimeoutTimer.Elapsed += ExperimentTimeoutTimer_Elapsed;
            ExperimentTimeoutTimer.Interval = OperationTimeout;
            ExperimentTimeoutTimer.Enabled = false;
        }
        #region Setup

        /// <summary>
        /// Start and setup the main experiment sequence
        /// </summary>
        /// <param name="imagePropertiesArray">Container of the command inputs</param>
        /// <param name="ExperimentDeviceProperties">Container of the devices which control the experiment </param>
        /// <param name="isprepare">Is the experiment invocation a prepare command?</param>
        /// <param name="StartPosition">Given start position.</param>
        public void RunExperiment(MiteRex.Properties.ImagePropertiesArray imagePropertiesArray, MiteRex.Properties.ExperimentDeviceProperties ExperimentDeviceProperties, bool isprepare, int StartPosition = 0)
        {
            // Runs before experimentDeviceProperties is replaced below, so handlers left from the
            // previous run are removed from the devices they were attached to.
            DestroyEvents();
            CurrentStatus = "Setting up...";
            ExperimentUpdateInvoke();
            AutoPauseCount = 0;
            ImagePropertiesArray = imagePropertiesArray;
            experimentDeviceProperties = ExperimentDeviceProperties;


            if(experimentDeviceProperties.ZEncoder != null)
            {
                if(experimentDeviceProperties.ZEncoder.properties != null)
                {
                    if(experimentDeviceProperties.ZEncoder.properties.isConnected)
                    {
                        // A running encoder feed is stopped before the calibration measurement.
                        experimentDeviceProperties.ZEncoder.StopEncoderFeed();
                    }
                }
            }

            // The timeout stays off during setup and first starts at the first
            // ExperimentAlteration step, so setup moves are not timed.
            ExitTimeout();
            isPrepare = isprepare;
            SectionStart = new DateTime();
            SectionEnd = new DateTime();
            AvgTime = new TimeSpan();
            LastSectionTimeSpan = new TimeSpan();
            TimeRemainingSpan = new TimeSpan();
            TotalTimeSpan = new TimeSpan();
            // The first section cut is StartPosition + 1.
            ImgNumber = StartPosition;
            StartPositonOnStartup = StartPosition;
            // Seed for the average step, e.g. StartPosition 10 at 0.002 mm gives 0.02.
            RunningZStepTotal = StartPosition * (double)GetStepSizeFromImagePropetiesArray();
            XYPositionIndex = 0;
            ImageNumberPosition = 0;
            LastZPosition = 0;
            LastZStepSize = 0;
            AvgZStepSize = 0;
            TimeRemaining = 0;
            AE_num = 0;
            // IgnoreError is set by a pause or abort and cleared here.
            experimentDeviceProperties.ZStage.IgnoreError = false;
            PauseRequest = false;
            AbortRequest = false;
            CurrentStatus = "";
            currentDevice = CurrentDeviceControl.ZStage;
            ImageSeqDeviceControl = ImageSequenceDeviceControl.XY;
            this.CurrentImageInformation = new CurrentImageInformation(imagePropertiesArray.ImageProps.Count);
            isRunning = true;






            // XY is locked for the run. FastAbort, pauses and ExperimentAlteration release it.
            if (experimentDeviceProperties.XYStage.CheckIfConnected())
            {
                experimentDeviceProperties.XYStage.Lock(true);
            }
            
            // Moves the turret or the XY stage to rest if compound, otherwise recalibrates the Z encoder before starting
            if (experimentDeviceProperties.OpticalProperties.OpticType == MiteRex.Properties.OpticTypes.Compound)
            {
                // Compound start order: turret to POS2, then XY to the return positions, then Z
                // calibration. A missing device skips its step.
                if (experimentDeviceProperties.TurretChanger.CheckIfConnected())
                {
                    MoveTurretAtStart();
                }
                else
                {
                    if (experimentDeviceProperties.XYStage.CheckIfConnected())
                    {
                        MoveXYToRestAtStart();
                    }
                    else
                    {
                        InitEncoder();
                    }
                    
                }
            }
            else
            {
                if(experimentDeviceProperties.ZEncoder.CheckIfConnected())
                {
                    CurrentStatus = "Recalibrating Z";
                    ExperimentUpdateInvoke();


                    

                    // InitEncoder is attached before the measurement is requested so its update is
                    // not missed. It removes itself when it runs.
                    experimentDeviceProperties.ZEncoder.encoderUpdate += InitEncoder;

                    

                    
                    Console.WriteLine("Step Size = " + ((double)GetStepSizeFromImagePropetiesArray()).ToString());
                    // TryGetMeasurement receives the step in mm.
                    experimentDeviceProperties.ZEncoder.TryGetMeasurement((double)GetStepSizeFromImagePropetiesArray());
                    InitialiseFocusAndCutPosition();
                }
                else
                {
                    InitEncoder();
                }
               
               
            }
         
        }

        public void CalibrateZWhenXYAvaliable()
        {
            CurrentStatus = "Recalibrating Z..";
            ExperimentUpdateInvoke();
            // Attached before the measurement is requested so the update is not missed.
            experimentDeviceProperties.ZEncoder.encoderUpdate += InitEncoder;
            experimentDeviceProperties.ZEncoder.TryGetMeasurement((double)GetStepSizeFromImagePropetiesArray());
            InitialiseFocusAndCutPosition();
        }

        /// <summary>
        /// Moves the turret before starting the experiemnt, if at all.
        /// </summary>
        public void MoveTurretAtStart()
        {
            //Move turret first

            CurrentStatus = "Moving Turret Out of Cutter";
            ExperimentUpdateInvoke();
            // Attached before MovePos. TurretChanger_MovedAfterInit removes it.
            experimentDeviceProperties.TurretChanger.InPositionInvoked += TurretChanger_MovedAfterInit;
            experimentDeviceProperties.TurretChanger.MovePos(Properties.TurretChangerPositions.POS2);
        }

        /// <summary>
        /// Moves the xyastge to the rest position before starting the experiment, if at all.
        /// </summary>
        public void MoveXYToRestAtStart()
        {
            CurrentStatus = "Moving XY to Rest Position";
            ExperimentUpdateInvoke();
            // Attached before Move. xystageInit removes it.
            experimentDeviceProperties.XYStage.XYinPosition += xystageInit;
            experimentDeviceProperties.XYStage.Move(experimentDeviceProperties.OpticalProperties.XYReturnPositions);
        }

        /// <summary>
        /// init sequence after the xystage is in position. This checks whether a z calibiration is required or znot.
        /// </summary>
        private void xystageInit()
        {
            // Removed first so a later XY move does not run this setup again.
            experimentDeviceProperties.XYStage.XYinPosition -= xystageInit;
            if (experimentDeviceProperties.ZEncoder.CheckIfConnected())
            {
                CalibrateZWhenXYAvaliable();
            }
            else
            {
                InitialiseFocusAndCutPosition();
                InitEncoder();
            }
        }

        /// <summary>
        /// Once the turret is in position, move the xystage back to return position.
        /// </summary>
        private void TurretChanger_MovedAfterInit(object sender, MiteRex.Properties.TurretChangerPositions e)
        {
            // The turret is at POS2, so the XY stage can go to rest next.
            experimentDeviceProperties.TurretChanger.InPositionInvoked -= TurretChanger_MovedAfterInit;
            MoveXYToRestAtStart();
        }


        #region General Functions

        /// <summary>
        /// Sets up the z position parameters.
        /// </summary>
        public void InitialiseFocusAndCutPosition()
        {
            // Positions are only set for compound imaging runs with a non-zero ZOffsets. Otherwise
            // the stored values are left as they are.
            if (experimentDeviceProperties.OpticalProperties.OpticType == MiteRex.Properties.OpticTypes.Compound && isPrepare == false)
            {
                if (experimentDeviceProperties.OpticalProperties.ZOffsets != 0)
                {
                    ZStartPosition = experimentDeviceProperties.ZStage.Properties.StepPosition; //Take the start position.
                    // GetSteps converts the mm offset to stage steps. With the stage at 1000 and
                    // an offset of -500 steps, the focus position is 500.
                    ZCurrentFocusPosition = experimentDeviceProperties.ZStage.Properties.StepPosition + experimentDeviceProperties.ZStage.GetSteps((decimal)experimentDeviceProperties.OpticalProperties.ZOffsets); //calclate current focus position
                    ZCurrentCutPosition = experimentDeviceProperties.ZStage.Properties.StepPosition; // Move to cut position as the z stage is not moving above 0.
                }
                
            }
        }

        /// <summary>
        /// Moves the z cut position definition.
        /// </summary>
        public void MoveCutPosition()
        {
            // Compound imaging cuts at tracked absolute step positions. Other optics, and prepare,
            // pass the step size in mm to MoveMM.
            if (experimentDeviceProperties.OpticalProperties.OpticType == MiteRex.Properties.OpticTypes.Compound && isPrepare == false) //Cut position has different move sequence to compound optics 
            {
                if (experimentDeviceProperties.TurretChanger.CheckIfConnected())
                {
                    MoveTurretForZPosition();
                }
                else
                {
                    experimentDeviceProperties.ZStage.ZInPosition += ZStage_ZInPosition;//move z stage
                    MoveCompoundZToCutPosition();
                }
               
            }
            else
            {
                // Attached before the move. ZStage_ZInPosition removes it.
                experimentDeviceProperties.ZStage.ZInPosition += ZStage_ZInPosition;//move z stage
                experimentDeviceProperties.ZStage.MoveMM(GetStepSizeFromImagePropetiesArray());
            }
        }

        /// <summary>
        /// If the turret needs moving move the turret to position 2 (cutter) first.
        /// </summary>

        private void MoveTurretForZPosition()
        {
            CurrentStatus = "Moving Turrent Changer For Cutting...";
            ExperimentUpdateInvoke();
            experimentDeviceProperties.TurretChanger.InPositionInvoked += TurretChanger_InPositionInvoked1;
            experimentDeviceProperties.TurretChanger.MovePos(Properties.TurretChangerPositions.POS2);
        }

        /// <summary>
        /// Once turrent moved to cutting position, then the Z stage can move to cut position.
        /// </summary>
        private void TurretChanger_InPositionInvoked1(object sender, MiteRex.Properties.TurretChangerPositions e)
        {
            
            experimentDeviceProperties.TurretChanger.InPositionInvoked -= TurretChanger_InPositionInvoked1;
            experimentDeviceProperties.ZStage.ZInPosition += ZStage_ZInPosition;//move z stage
            MoveCompoundZToCutPosition();
        }

        /// <summary>
        /// Moves the ZStage to the cut position.
        /// </summary>

        public void MoveCompoundZToCutPosition()
        {
            // If there is a z offset defined, if focus is above cut (negative)
            if (experimentDeviceProperties.OpticalProperties.ZOffsets != 0)
            {
                // offset is postive, focus to cut movement is actually down
                if (experimentDeviceProperties.OpticalProperties.ZOffsets > 0)
                {
                    CurrentStatus = "Moving Z To Cut Position";
                    ExperimentUpdateInvoke();
                    // ZCurrentCutPosition grows by one section's steps on every cut. Starting at
                    // 1000 with a step of 10 steps, cuts land at 1010, 1020 and so on.
                    ZCurrentCutPosition = ZCurrentCutPosition + experimentDeviceProperties.ZStage.GetSteps(GetStepSizeFromImagePropetiesArray());
                    experimentDeviceProperties.ZStage.Move(ZCurrentCutPosition, true, false);
                }
                else //otherwise it is a up move, focus to cut.
                {

                    // For a negative offset, the XY stage goes to its return positions before Z
                    // moves. Without an XY stage, Z moves at once.
                    if (experimentDeviceProperties.XYStage.CheckIfConnected())
                    {
                        CurrentStatus = "Moving XY";
                        experimentDeviceProperties.XYStage.XYinPosition += XYStage_XYinPosition1;
                        experimentDeviceProperties.XYStage.Move(experimentDeviceProperties.OpticalProperties.XYReturnPositions);
                    }
                    else
                    {
                        CurrentStatus = "Moving Z To Cut Position";
                        ExperimentUpdateInvoke();
                        ZCurrentCutPosition = ZCurrentCutPosition + experimentDeviceProperties.ZStage.GetSteps(GetStepSizeFromImagePropetiesArray());
                        experimentDeviceProperties.ZStage.Move(ZCurrentCutPosition, true, false);
                    }
                   
                }
            }

            else
            {
                
                // A zero offset takes the same route as a negative one.
                if (experimentDeviceProperties.XYStage.CheckIfConnected())
                {
                    CurrentStatus = "Moving XY";
                    experimentDeviceProperties.XYStage.XYinPosition += XYStage_XYinPosition1;
                    experimentDeviceProperties.XYStage.Move(experimentDeviceProperties.OpticalProperties.XYReturnPositions);
                }
                else
                {
                    CurrentStatus = "Moving Z To Cut Position";
                    ExperimentUpdateInvoke();
                    ZCurrentCutPosition = ZCurrentCutPosition + experimentDeviceProperties.ZStage.GetSteps(GetStepSizeFromImagePropetiesArray());
                    experimentDeviceProperties.ZStage.Move(ZCurrentCutPosition, true, false);
                }
                
            }
        }


        /// <summary>
        /// after xystage moved to return position, move z stage to cut position
        /// </summary>
        private void XYStage_XYinPosition1()
        {
            // Removed first so this cut move only runs once per XY move.
            experimentDeviceProperties.XYStage.XYinPosition -= XYStage_XYinPosition1;
            CurrentStatus = "Moving Z To Cut Position";
            ExperimentUpdateInvoke();
            ZCurrentCutPosition = ZCurrentCutPosition + experimentDeviceProperties.ZStage.GetSteps(GetStepSizeFromImagePropetiesArray());
            experimentDeviceProperties.ZStage.Move(ZCurrentCutPosition, true, false);
        }

        /// <summary>
        /// if the turret needs moving for imaging, do so first before moving z stage
        /// </summary>
        public void MoveTurretForImaging()
        {
            // Attached to ZInPosition by MoveFocusPosition, so it removes itself first.
            experimentDeviceProperties.ZStage.ZInPosition -= MoveTurretForImaging;
            CurrentStatus = "Moving Turrent Changer For Imaging...";
            ExperimentUpdateInvoke();
            experimentDeviceProperties.TurretChanger.InPositionInvoked += TurretChanger_InPositionInvoked2;
            experimentDeviceProperties.TurretChanger.MovePos(Properties.TurretChangerPositions.POS1);
        }

        /// <summary>
        /// now turret is in position for imaging
        /// </summary>
        private void TurretChanger_InPositionInvoked2(object sender, MiteRex.Properties.TurretChangerPositions e)
        {
            // The turret is at POS1, so imaging can start.
            experimentDeviceProperties.TurretChanger.InPositionInvoked -= TurretChanger_InPositionInvoked2;
            XStage_XinPosition();
        }



        /// <summary>
        /// Moves the focus position if the optics are compound
        /// </summary>
        public void MoveFocusPosition()
        {
            // if the optics are compound
            if (experimentDeviceProperties.OpticalProperties.OpticType == MiteRex.Properties.OpticTypes.Compound && isPrepare == false)
            {

                if (experimentDeviceProperties.TurretChanger.CheckIfConnected()) //need to move turret and then the z
                {
                    // With a turret, the Z move ends in MoveTurretForImaging (turret to POS1, then
                    // imaging). Without one, it ends in XStage_XinPosition directly.
                    experimentDeviceProperties.ZStage.ZInPosition += MoveTurretForImaging; // note XStage_XinPosition both do the same, just one moves the turret first.
                    MoveCompoundFocusPosition();
                }
                else // doesnt need to move the turret and can just move the z.
                {
                    experimentDeviceProperties.ZStage.ZInPosition += XStage_XinPosition; // note XStage_XinPosition both do the same, just one moves the turret first.
                    MoveCompoundFocusPosition();
                }
            }
            else
            {
                // XStage_XinPosition removes this subscription as its first step, so the direct
                // call below leaves nothing attached.
                experimentDeviceProperties.ZStage.ZInPosition += XStage_XinPosition; // note XStage_XinPosition both do the same, just one moves the turret first.
                XStage_XinPosition();
            }
        }

        /// <summary>
        /// Moves the z stage for compond optics, in both positive/negative overation.
        /// </summary>
        public void MoveCompoundFocusPosition()
        {
            //If there is a Z offset required..// if the offset for the optic is defined (+/-) move the z stage.
            if (experimentDeviceProperties.OpticalProperties.ZOffsets != 0)
            {
                // if the focus shot is over the cut shot
                if (experimentDeviceProperties.OpticalProperties.ZOffsets < 0)
                {
                    CurrentStatus = "Moving Z To Focus Position";
                    ExperimentUpdateInvoke();
                    
                    // Focus is one step past the current cut plus the offset. Cut 1010, a step of
                    // 10 and an offset of -500 steps give 520.
                    ZCurrentFocusPosition = ZCurrentCutPosition + experimentDeviceProperties.ZStage.GetSteps(GetStepSizeFromImagePropetiesArray()) + experimentDeviceProperties.ZStage.GetSteps((decimal)experimentDeviceProperties.OpticalProperties.ZOffsets);
                    experimentDeviceProperties.ZStage.Move(ZCurrentFocusPosition, true, true);
                    Console.WriteLine("Focus Position = " + ZCurrentFocusPosition.ToString());
                }

                // otherwise the focus below the cut shot (positive)
                else
                {
                    // A positive or zero offset moves XY to montage position 0 first, then Z in
                    // XYStage_XYinPosition2.
                    experimentDeviceProperties.XYStage.XYinPosition += XYStage_XYinPosition2;
                    CurrentStatus = "Moving XY for Imaging";
                    experimentDeviceProperties.XYStage.SetMontagePosition(0);
                    experimentDeviceProperties.XYStage.Move(experimentDeviceProperties.XYStage.MontageSequenceProperties.GetPositionPoints(0));
                }
            }
            else
            {
                experimentDeviceProperties.XYStage.XYinPosition += XYStage_XYinPosition2;
                CurrentStatus = "Moving XY for Imaging";
                experimentDeviceProperties.XYStage.SetMontagePosition(0);
                experimentDeviceProperties.XYStage.Move(experimentDeviceProperties.XYStage.MontageSequenceProperties.GetPositionPoints(0));
            }
        }

        /// <summary>
        /// when XY stage in focus position, move Z stage to get image.
        /// </summary>
        private void XYStage_XYinPosition2()
        {
            experimentDeviceProperties.XYStage.XYinPosition -= XYStage_XYinPosition2;
            CurrentStatus = "Moving Z To Focus Position";
            ExperimentUpdateInvoke();

            // Same formula as the negative-offset branch of MoveCompoundFocusPosition.
            ZCurrentFocusPosition = ZCurrentCutPosition + experimentDeviceProperties.ZStage.GetSteps(GetStepSizeFromImagePropetiesArray()) + experimentDeviceProperties.ZStage.GetSteps((decimal)experimentDeviceProperties.OpticalProperties.ZOffsets);
            experimentDeviceProperties.ZStage.Move(ZCurrentFocusPosition, true, true);
            Console.WriteLine("Focus Position = " + ZCurrentFocusPosition.ToString());
        }
        #endregion

        #region Timeout Control 

        public void StartTimeout() //Basic timeout implementation.
        {
            // Stop then Start resets a countdown that is already running. Start alone on an
            // enabled timer would keep the old countdown.
            ExperimentTimeoutTimer.Enabled = true;
            ExperimentTimeoutTimer.Stop();
            ExperimentTimeoutTimer.Start();
        }

        public void ExitTimeout() // Basic timeout exit.
        {
            // Stop clears Enabled, so the net effect is a stopped timer.
            ExperimentTimeoutTimer.Enabled = true;
            ExperimentTimeoutTimer.Stop();
        }

        /// <summary>
        /// A device did not respond within the timeout, abort the experiment and report the error.
        /// </summary>
        private void ExperimentTimeoutTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // FastAbort leaves currentDevice unchanged, so the message names the step that did not
            // report back in time.
            FastAbort();
            ExperimentErrorDefinition = currentDevice.ToString() + " Timeout (" + ExperimentTimeoutTimer.Interval.ToString() + "ms)";
            InvokeExperimentError();
            ExperimentTimeoutTimer.Enabled = false;
            ExperimentTimeoutTimer.Stop();
            ExperimentTimeoutTimer.Interval = ExperimentTimeoutTimer.Interval;
        }
        #endregion
       

        /// <summary>
        /// Initialises the encoder feed used to calculated the z step position.
        /// Without a connected encoder the position is advanced by the defined step size.
        /// </summary>
        private void InitEncoder()
        {
            // Removed first because InitEncoder is reached both from the encoder event and by
            // direct call.
            experimentDeviceProperties.ZEncoder.encoderUpdate -= InitEncoder;

            double StepSize = 3;//MM
            CurrentStatus = "Initialising encoder";
            ExperimentUpdateInvoke();
           
            if(experimentDeviceProperties.ZEncoder != null)
            {
                if(experimentDeviceProperties.ZEncoder.properties != null)
                {
                    if(experimentDeviceProperties.ZEncoder.properties.isConnected)
                    {
                        // A connected encoder gives the baseline from which the first measured
                        // step is taken.
                        LastZPosition = (double)experimentDeviceProperties.ZEncoder.properties.PositionMM;
                    }
                    else
                    {
                        if(isPrepare == false)
                        {
                            StepSize = ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentStepSize / 1000.0d;
                        }
                        else
                        {
                            StepSize = ImagePropertiesArray.ApplicationSetup.Prepare.PrepareStepSize / 1000.0d;
                        }

                        // Without an encoder, LastZPosition only tracks the sum of configured
                        // steps.
                        LastZPosition = StepSize + LastZPosition;
                    }
                }
            }
            else
            {
                if (isPrepare == false)
                {
                    StepSize = ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentStepSize / 1000.0d;
                }
                else
                {
                    StepSize = ImagePropertiesArray.ApplicationSetup.Prepare.PrepareStepSize / 1000.0d;
                }

                LastZPosition = StepSize + LastZPosition;
            }



            //Before starting the experiment, check to see if the optics are compound optics. If they are check if the XYstage returns after every cut, if so return the stage
            if (experimentDeviceProperties.OpticalProperties.OpticType == MiteRex.Properties.OpticTypes.Compound)
            {
                // Compound optics with an XY stage send it to the return positions before the
                // first cut.
                if (experimentDeviceProperties.XYStage.CheckIfConnected())
                {
                    experimentDeviceProperties.XYStage.XYinPosition += XYAtZero;
                    experimentDeviceProperties.XYStage.Move(experimentDeviceProperties.OpticalProperties.XYReturnPositions);
                }
                else
                {
                    ExperimentAlteration();
                }
            }
            else
            {
                ExperimentAlteration();
            }

        }

        /// <summary>
        /// If the XY stage is in position advance the experiment.
        /// </summary>
        private void XYAtZero()
        {
            
            // Removed first so later XY moves do not restart the sequence.
            experimentDeviceProperties.XYStage.XYinPosition -= XYAtZero;
            ExperimentAlteration();
        }

        public void XYInit()
        {
            BasePositionXY = experimentDeviceProperties.XYStage.StillPositon;
        }

        #endregion


        #region Control and Storage

        /// <summary>
        /// Works out what the defined z step size is from the experiment or prepare steps.
        /// </summary>
        /// <returns></returns>
        private decimal GetStepSizeFromImagePropetiesArray()
        {
            // Settings are in micrometres and returned in mm as a decimal, so 2 becomes 0.002. The
            // result is also stored in ExpectedStepSize.
            decimal StepSizeValue = new decimal();
            if (isPrepare == true)
            {
                StepSizeValue = (decimal)ImagePropertiesArray.ApplicationSetup.Prepare.PrepareStepSize / 1000;
               
            }
            else
            {
                StepSizeValue = (decimal)ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentStepSize / 1000;
            }
            ExpectedStepSize = (double)StepSizeValue;
            return StepSizeValue;
        }



      /// <summary>
      /// Called to destroy all unused events typically used at the start of a initalisation.
      /// </summary>
        public void DestroyEvents()
        {
            // Null on the very first run, before any devices have been assigned.
            if (experimentDeviceProperties != null)
            {
                // Removing a handler that is not attached does nothing. Each removal takes off one
                // copy, so the repeated lines also undo a handler attached twice. AECompleteEvent
                // is not removed here.
                experimentDeviceProperties.XStage.XSequenceDone -= XStage_XSequenceDone;
                experimentDeviceProperties.FilterController.filterInPosition -= FilterController_filterInPosition;
                experimentDeviceProperties.Camera.Events.CameraImageEvent -= Camera_ImageCapturedEvent;
                experimentDeviceProperties.ZStage.ZInPosition -= ZStage_ZInPosition;
                experimentDeviceProperties.ZEncoder.encoderUpdate -= ZEncoder_encoderUpdate;
                experimentDeviceProperties.ZEncoder.encoderUpdate -= ZEncoder_encoderUpdate;
                autoFocus.AutoFocusComplete -= AutoFocus_AutoFocusComplete;
                autoFocus.AutoFocusUpdate -= AutoFocus_AutoFocusUpdate;
                experimentDeviceProperties.Camera.Events.CameraImageEvent -= Camera_ImageCapturedEvent;
                experimentDeviceProperties.Camera.Events.CameraImageEvent -= Camera_ImageCapturedEvent1;
                experimentDeviceProperties.XYStage.XYinPosition -= XYStage_XYinPosition;
                experimentDeviceProperties.FilterController.filterInPosition -= FilterController_filterInPosition;
                autoFocus.AutoFocusComplete -= AutoFocus_AutoFocusComplete;
                autoFocus.AutoFocusUpdate -= AutoFocus_AutoFocusUpdate;


                experimentDeviceProperties.ZEncoder.encoderUpdate -= ZEncoder_encoderUpdateRestart;
                experimentDeviceProperties.ZEncoder.encoderUpdate -= InitEncoder;
                experimentDeviceProperties.XYStage.XYinPosition -= XYAtZero;
                experimentDeviceProperties.XYStage.XYinPosition -= ReturnToXyPositionStill;
                experimentDeviceProperties.XYStage.XYinPosition -= ReturnToXyPositionStill;
                experimentDeviceProperties.XYStage.XYinPosition -= XYAtZeroBeforeXStage;
                experimentDeviceProperties.XYStage.XYinPosition -= XYAtZero;
                experimentDeviceProperties.XStage.XSequenceDone -= ZElavetedToCompoundFocus;

                experimentDeviceProperties.XYStage.XYinPosition -= ReturnToXyPositionStill;
                experimentDeviceProperties.Camera.Events.CameraImageEvent -= Camera_ImageCapturedEvent;
                experimentDeviceProperties.XYStage.XYinPosition -= XYStage_XYinPosition1;
                experimentDeviceProperties.ZEncoder.encoderUpdate -= ZEncoder_encoderUpdateRestart;
                experimentDeviceProperties.ZEncoder.encoderUpdate -= ZEncoder_encoderUpdate;
                experimentDeviceProperties.Camera.Events.CameraImageEvent -= Camera_ImageCapturedEvent1;
                experimentDeviceProperties.Camera.Events.CameraImageEvent -= Camera_ImageCapturedEvent;
                experimentDeviceProperties.Camera.Events.CameraImageEvent -= Camera_ImageCapturedEvent;
                experimentDeviceProperties.Camera.Events.CameraImageEvent -= Camera_ImageCapturedEvent1;
                experimentDeviceProperties.XYStage.XYinPosition -= XYStage_XYinPosition;
                experimentDeviceProperties.Camera.Events.CameraImageEvent -= Camera_ImageCapturedEvent;
                experimentDeviceProperties.Camera.Events.CameraImageEvent -= Camera_ImageCapturedEvent1;
                experimentDeviceProperties.XYStage.XYinPosition -= XYStage_XYinPosition;
                experimentDeviceProperties.Camera.Events.CameraImageEvent -= Camera_ImageCapturedEvent;
                experimentDeviceProperties.TurretChanger.InPositionInvoked -= TurretChanger_InPositionInvoked;
                experimentDeviceProperties.Camera.Events.CameraImageEvent -= Camera_ImageCapturedEvent1;
                experimentDeviceProperties.XYStage.XYinPosition -= ReturnToXyPositionStill;
                autoFocus.AutoFocusComplete -= AutoFocus_AutoFocusComplete;
                experimentDeviceProperties.ZStage.ZInPosition -= ZStage_ZInPosition;
                autoFocus.AutoFocusUpdate -= AutoFocus_AutoFocusUpdate;
                experimentDeviceProperties.XYStage.XYinPosition -= XYAtZeroBeforeXStage;
                experimentDeviceProperties.XStage.XSequenceDone -= XStage_XSequenceDone;
                experimentDeviceProperties.ZStage.ZInPosition -= XStage_XinPosition;
                experimentDeviceProperties.ZStage.ZInPosition -= XStage_XinPosition;
                experimentDeviceProperties.XYStage.XYinPosition -= XYStage_XYinPosition1;
                experimentDeviceProperties.XStage.XSequenceDone -= XStage_XSequenceDone;
                experimentDeviceProperties.TurretChanger.InPositionInvoked -= TurretChanger_InPositionInvoked2;
                experimentDeviceProperties.TurretChanger.InPositionInvoked -= TurretChanger_MovedAfterInit;
                experimentDeviceProperties.TurretChanger.InPositionInvoked -= TurretChanger_InPositionInvoked1;
                experimentDeviceProperties.TurretChanger.InPositionInvoked -= TurretChanger_InPositionInvoked2;
                experimentDeviceProperties.TurretChanger.InPositionInvoked -= TurretChanger_MovedAfterInit;
                experimentDeviceProperties.TurretChanger.InPositionInvoked -= TurretChanger_InPositionInvoked1;
            }
        }

      /// <summary>
      /// Check to see if the experiment should continue based ont he number of sections the experiemnt or prepare shoudl be taken.
      /// </summary>
      /// <returns></returns>
        private bool CheckExperimentSections()
        {
            // True while ImgNumber is at or below the configured section count (inclusive).
            // MaxSections is only updated when the result is true.
            bool CheckSections = false;
            if (isPrepare == true)
            {
                if (ImgNumber <= ImagePropertiesArray.ApplicationSetup.Prepare.PrepareSections)
                {
                    MaxSections = (int)ImagePropertiesArray.ApplicationSetup.Prepare.PrepareSections;
                    return true;
                }
            }
            else
            {
                if (ImgNumber <= ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentSections)
                {
                    MaxSections = (int)ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentSections;
                    return true;
                }
            }
            return CheckSections;
        }

        /// <summary>
        /// Control structure for the experiment execution. This includes moving the Z stage, taking an image, auto focus ext.
        /// This main control function, moved between devices based on current control device and ignores device currently being controled and alters existing invoke devices.
        /// </summary>
        private void ExperimentAlteration()
        {
            //When the experiment moves between devices, the events of the previous device are destroyed and new events are
            //created so the new device movements are collected correctly.


            DestroyEvents(); // current device is now moving on to the next. so the current events are destroyed.
            // Pause and abort requests are only read here, at a step boundary, so a request made
            // mid-step takes effect after the device that is moving reports back. All handlers
            // were removed just above, and each branch below attaches only the one it waits on.
            if(PauseRequest == false && AbortRequest == false && CheckExperimentSections()) //Check to see if the experimemnt sequence should continue
            {
                // The countdown restarts on every step, so the timeout bounds a single device
                // step, not the whole run.
                StartTimeout();
                //Device == ZSTAGE means move the z stage down by the define step.
                if (currentDevice == CurrentDeviceControl.ZStage)
                {
                    
                    //events
                    if (ImagePropertiesArray.ApplicationSetup.Experiment.UseAutoPause)
                    {

                        // With AutoPauseValue 5 the counter runs 0, 1, 2, 3, 4 and the fifth Z
                        // step resets it and requests a pause. The request is only read on the
                        // next entry, so this section's cut still goes ahead and the run pauses
                        // after it. A value of 1 pauses after every section.
                        if (AutoPauseCount >= ImagePropertiesArray.ApplicationSetup.Experiment.AutoPauseValue - 1)
                        {
                            AutoPauseCount = 0;
                            PauseRequest = true;
                        }
                        else
                        {
                            AutoPauseCount = AutoPauseCount + 1;
                        }
                       

                    }
                    else if(ImagePropertiesArray.ApplicationSetup.Experiment.UseAutoPause_Once == 1)
                    {
                        // ImgNumber has not been incremented yet, so this compares the number of
                        // the section just finished.
                        if (ImgNumber == ImagePropertiesArray.ApplicationSetup.Experiment.AutoPauseValue_Once)
                        {
                            PauseRequest = true;
                        }
                    }

                    // AE_num counts Z steps since it was last set to 1. CheckIfAERequired is
                    // evaluated again at the camera step, against the value left here.
                    if (CheckIfAERequired())
                    {
                        AE_num = 1;
                    }
                    else
                    {
                        AE_num = AE_num + 1;
                    }

                    //Section timing and remaining time estimate.

                    if (ImgNumber != StartPositonOnStartup)
                    {
                        // Skipped on the first section of a run because SectionStart has not been
                        // set yet. The average only counts sections since the start position.
                        // Starting at 10, with ImgNumber 13 and 90 s in total, the average is 30
                        // s, and with 100 sections the estimate is (100 - 13) x 30 s = 2610 s.
                        SectionEnd = DateTime.Now;
                        LastSectionTimeSpan = SectionEnd - SectionStart;
                        TotalTimeSpan = LastSectionTimeSpan + TotalTimeSpan;
                        double avg = (TotalTimeSpan.TotalSeconds / ((ImgNumber)-StartPositonOnStartup)); // dont count the first section
                        AvgTime = TimeSpan.FromSeconds(avg);
                        int remain = GetSectionsLeft(isPrepare);
                        TimeRemaining = (remain) * AvgTime.TotalSeconds;
                        TimeRemainingSpan = TimeSpan.FromSeconds(TimeRemaining);
                    }
                    SectionStart = DateTime.Now;
                    XYPositionIndex = 0;
                    //Experiment Alteration
                    ImgNumber++;
                    //Move the z stage, if the bottom has been hit, finish the experiment and return to 0.
                    if (CheckExperimentSections() == true)
                    {
                        // ImgNumber was incremented just above, so sections are numbered from
                        // StartPosition + 1. The check is inclusive, so a 3-section run from 0
                        // cuts sections 1, 2 and 3 and finishes when the count would reach 4.
                        CurrentStatus = "Moving Z Stage";
                        ExperimentUpdateInvoke();
                        MoveCutPosition();
                    }
                    else
                    {
                        // Finishing resets ImgNumber and XYPositionIndex to 0.
                        ExitTimeout();
                        ImgNumber = 0;
                        XYPositionIndex = 0;
                        isRunning = false;
                        CurrentStatus = "Finnished";
                        ExperimentUpdateInvoke();
                        InvokeExperimentFinnished();
                    }
                }
                // If working with the xstage
                else if (currentDevice == CurrentDeviceControl.XStage)
                {

                    //Moving xstage to z position. 


                    if (experimentDeviceProperties.OpticalProperties.OpticType == MiteRex.Properties.OpticTypes.Compound && isPrepare == false)
                    {


                        // With an XY stage, it goes to the return positions before the X stage
                        // runs. The compound focus move then follows in ZElavetedToCompoundFocus.
                        // Without an XY stage, the X stage result goes straight to imaging with no
                        // compound focus move.
                        if (experimentDeviceProperties.XYStage.CheckIfConnected())
                        {



                            CurrentStatus = "Moving XY Stage to Return Positions";
                            ExperimentUpdateInvoke();

                            experimentDeviceProperties.XYStage.XYinPosition += XYAtZeroBeforeXStage;
                            experimentDeviceProperties.XYStage.Move(experimentDeviceProperties.OpticalProperties.XYReturnPositions);
                        }
                        else
                        {




                            CurrentStatus = "Moving X Stage";
                            ExperimentUpdateInvoke();


                            experimentDeviceProperties.XStage.XSequenceDone += XStage_XSequenceDone;

                            experimentDeviceProperties.XStage.RunSequence(false);
                        }
                    }
                    else
                    {


                        CurrentStatus = "Moving X Stage";
                        ExperimentUpdateInvoke();


                        experimentDeviceProperties.XStage.XSequenceDone += XStage_XSequenceDone;

                        experimentDeviceProperties.XStage.RunSequence(false);
                    }


                }
                //Image sequence
                else if (currentDevice == CurrentDeviceControl.ImageSequence)
                {


                    // ImageSeqDeviceControl decides whether this entry moves XY, sets the lights
                    // or takes the shot.
                    ImageSequenceNoMultiCapture();
                }
            }
            else if(PauseRequest == true || AbortRequest == true)
            {
                // The timeout is stopped before reporting so it cannot fire while the run sits
                // idle, and the XY lock is released.
                ExitTimeout();
                CheckAbortedPaused();
                if (experimentDeviceProperties.XYStage.CheckIfConnected())
                {
                    experimentDeviceProperties.XYStage.Lock(false);
                }
            }
            else if(CheckExperimentSections() == false)
            {
                // Reached when the section count was already exhausted on entry.
                ExitTimeout();
                ImgNumber = 0;
                XYPositionIndex = 0;
                isRunning = false;
                CurrentStatus = "Finnished";
                ExperimentUpdateInvoke();
                InvokeExperimentFinnished();
                if (experimentDeviceProperties.XYStage.CheckIfConnected())
                {
                    experimentDeviceProperties.XYStage.Lock(false);
                }
            }
        }

        /// <summary>
        /// if the optics are compound optics and ther eis no xystage, move z up to the focus position then move the xstage
        /// </summary>
        private void ZElavetedToCompoundFocus()
        {
            // Ends the X stroke for compound optics with an XY stage. The focus move follows.
            experimentDeviceProperties.XStage.XSequenceDone -= ZElavetedToCompoundFocus;
            CurrentStatus = "Moving Z Stage to focus position";
            ExperimentUpdateInvoke();
            MoveFocusPosition();

        }
       

        /// <summary>
        /// if the optics are compound and there is an xystage, move to return positions, then move the xstage underhged.
        /// </summary>
       private void XYAtZeroBeforeXStage()
        {
            // Removed first. The X stage then runs with ZElavetedToCompoundFocus as its
            // continuation.
            experimentDeviceProperties.XYStage.XYinPosition -= XYAtZeroBeforeXStage;
            CurrentStatus = "Moving X Stage";
            ExperimentUpdateInvoke();
            experimentDeviceProperties.XStage.XSequenceDone += ZElavetedToCompoundFocus; 
            experimentDeviceProperties.XStage.RunSequence(false);
        }

        /// <summary>
        /// if the optics are compound then move the turret first before cutting.
        /// </summary>
        private void TurretChanger_InPositionInvoked(object sender, MiteRex.Properties.TurretChangerPositions e)
        {
            // Same continuation as XYAtZeroBeforeXStage. That XY handler is cleared so the X
            // sequence is not started twice.
            experimentDeviceProperties.TurretChanger.InPositionInvoked -= TurretChanger_InPositionInvoked;
            experimentDeviceProperties.XYStage.XYinPosition -= XYAtZeroBeforeXStage;
            CurrentStatus = "Moving X Stage";
            ExperimentUpdateInvoke();
            experimentDeviceProperties.XStage.XSequenceDone += ZElavetedToCompoundFocus;
            experimentDeviceProperties.XStage.RunSequence(false);
        }




        /// <summary>
        /// This is a bit clunky, but if a request is denied for an critical event being invoked (sometimes this occurs form a race condition..) e.g ZStage move to position, reset the action and induce a delay. 
        /// </summary>

        public void InvokeDelayEvent(Action action, int Timeoutms = 1000)
        {
            // Only one pending action is kept. A second call before the first timer fires makes
            // both timers invoke the newer action.
            CurrentAction = action;
            System.Timers.Timer DelayTimer = new System.Timers.Timer();
            // One-shot. Each call creates its own timer.
            DelayTimer.AutoReset = false;
            DelayTimer.Interval = Timeoutms;
            DelayTimer.Elapsed += DelayTimer_Elapsed;
            DelayTimer.Enabled = true;
            DelayTimer.Start();
        }

        private Action CurrentAction;
        private void DelayTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            CurrentAction.Invoke();
        }


        /// <summary>
        /// Called before ImgNumber is incremented, so 100 sections at ImgNumber 40 leave 60.
        /// </summary>
        private int GetSectionsLeft(bool isPrepare)
        {
            int SectionsLeft = 0;
            if(isPrepare == false)
            {
                SectionsLeft = (int)(ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentSections - ImgNumber);
            }
            else
            {
                SectionsLeft = (int)(ImagePropertiesArray.ApplicationSetup.Prepare.PrepareSections - ImgNumber);
            }
            return SectionsLeft;
        }


        /// <summary>
        /// Move the illumnation of the flourscence lights to the defined light based on image being captured or imaging order.
        /// </summary>
        private void MoveIllumination()
        {
            // All eight lights and their intensities are set from the current image before any
            // filter move.
            MiteRex.Properties.ImageProperties ImageProps = ImagePropertiesArray.ImageProps[ImageNumberPosition];
            experimentDeviceProperties.GPIOControl.TogglePorts(ImageProps.lightProperties.Light1, ImageProps.lightProperties.Light2, ImageProps.lightProperties.Light3, ImageProps.lightProperties.Light4, ImageProps.lightProperties.Light5, ImageProps.lightProperties.Light6, ImageProps.lightProperties.Light7, ImageProps.lightProperties.Light8, ImageProps.lightProperties.Light1Int, ImageProps.lightProperties.Light2Int, ImageProps.lightProperties.Light3Int, ImageProps.lightProperties.Light4Int, ImageProps.lightProperties.Light5Int, ImageProps.lightProperties.Light6Int, ImageProps.lightProperties.Light7Int, ImageProps.lightProperties.Light8Int);

            // A filterIndex of -1 means no filter move. The chain then goes straight to focus
            // handling, as it does when the filter controller is not connected.
            if (ImagePropertiesArray.ImageProps[ImageNumberPosition].filterIndex != -1)
            {
                if (experimentDeviceProperties.FilterController.CheckIfConnected() == true)
                {
                    // Attached before Move so the in-position event for this move is caught.
                    experimentDeviceProperties.FilterController.filterInPosition += FilterController_filterInPosition;
                    experimentDeviceProperties.FilterController.Move(((FilterHardware.MoveEnum)ImagePropertiesArray.ImageProps[ImageNumberPosition].filterIndex), ((FilterHardware.MoveEnum)ImagePropertiesArray.ImageProps[ImageNumberPosition].filterIndex2)); //once the filter is in position, move to take an image.
                }
                else
                {
                    FilterController_filterInPosition();
                }
            }
            else
            {
                FilterController_filterInPosition();
            }
        }

        /// <summary>
        /// autofocus update for GUI
        /// </summary>
        private void AutoFocus_AutoFocusUpdate()
        {
            CurrentStatus = "Auto Focusing " + ImagePropertiesArray.ImageProps[ImageNumberPosition].imgName;
            ExperimentUpdateInvoke();
        }


        /// <summary>
        /// complete the illumination settle, filter in position and go to the next event, taking a picture.
        /// Note that the delay is an artifical one and is a GPIO issue and not required for events to move.
        /// </summary>
        private void AutoFocus_AutoFocusComplete()
        {
            autoFocus.AutoFocusComplete -= AutoFocus_AutoFocusComplete;
            autoFocus.AutoFocusUpdate -= AutoFocus_AutoFocusUpdate;
            // One-shot 300 ms wait before LightOK. This method is also called directly when
            // autofocus is skipped, and removing the handlers above then does nothing.
            System.Timers.Timer LightSettleTimer = new System.Timers.Timer();
            LightSettleTimer.Interval = 300;
            LightSettleTimer.AutoReset = false;
            LightSettleTimer.Elapsed += LightOK;
            LightSettleTimer.Start();
            LightSettleTimer.Enabled = true;
        }


        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {

        }

        /// <summary>
        /// Stops at once and raises ExperimentAborted immediately. AbortExperiment, by contrast,
        /// only sets a request that waits for the next step boundary.
        /// </summary>
        public void FastAbort()
        {
            if(autoFocus.isRunning)
            {
                autoFocus.ForceAbort();
            }
            if (experimentDeviceProperties != null)
            {
                if (experimentDeviceProperties.Camera != null)
                {


                    if (experimentDeviceProperties.Camera.GenericCameraProperties.isLive)
                    {
                        experimentDeviceProperties.Camera.AbortLiveFeed();
                        experimentDeviceProperties.Camera.AutoExposureToggleOff();
                    }
                }
                if (experimentDeviceProperties.XYStage != null)
                {
                    if (experimentDeviceProperties.XYStage.CheckIfConnected() == true)
                    {
                        experimentDeviceProperties.XYStage.Lock(false);
                    }
                }
            }
            if (experimentDeviceProperties.GPIOControl.CheckIfConnected() == true)
            {
                experimentDeviceProperties.GPIOControl.TogglePortsOff();
            }
          
            // Unlike a requested pause or abort, this resets the counters, so the run cannot
            // continue from its section.
            ImgNumber = 0;
            XYPositionIndex = 0;
            ImageNumberPosition = 0;
            PauseRequest = false;
            // AbortRequest stays true, so a settle timer that is still running stops when it
            // reaches ExperimentAlteration through TakeImage or XYSettled.
            AbortRequest = true;
            isRunning = false;
            DestroyEvents();
            CurrentStatus = "";
            ExitTimeout();
            InvokeExperimentAborted();
        }
        /// <summary>
        /// Take an image in the image progression despite if iit is an image or montage.
        /// </summary>
        public void TakeImage()
        {
            // Selects the camera step and re-enters ExperimentAlteration, which restarts the
            // timeout and runs the capture branch for the current image.
            ImageSeqDeviceControl = ImageSequenceDeviceControl.Camera;
            currentDevice = CurrentDeviceControl.ImageSequence;
            CurrentStatus = "Taking Image " + ImagePropertiesArray.ImageProps[ImageNumberPosition].imgName;
            ExperimentUpdateInvoke();
            ExperimentAlteration();
        }

        /// <summary>
        /// The are supposed to be a series of events to allow GPIO to pull pins low. Lots of timer events to ensure this is the case.
        /// </summary>
        private void LightOK(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Attached in MoveIllumination. It is removed here because the filter path always ends
            // in LightOK.
            experimentDeviceProperties.FilterController.filterInPosition -= FilterController_filterInPosition;

            // Zero skips the timer, which would reject a zero Interval.
            if (experimentDeviceProperties.Misc.BeforeShotWaitTime != 0)
            {
                CurrentStatus = "Settling Before Shot " + ImagePropertiesArray.ImageProps[ImageNumberPosition].imgName;
                ExperimentUpdateInvoke();
                System.Timers.Timer BeforeShotTimer = new System.Timers.Timer();
                BeforeShotTimer.Interval = experimentDeviceProperties.Misc.BeforeShotWaitTime;
                BeforeShotTimer.AutoReset = false;
                BeforeShotTimer.Elapsed += BeforeShotTimerComplete;
                BeforeShotTimer.Start();
                BeforeShotTimer.Enabled = true;
            }
            else
            {
                TakeImage();
            }
        }

        private void BeforeShotTimerComplete(object sender, System.Timers.ElapsedEventArgs e)
        {
            TakeImage();
        }

        /// <summary>
        /// If the filter is no in position and is moving, check if the autofocus is required. This requires the camera and optofocus. 
        /// If these are  not connected level correctly then skip auto focus and set the optofocus to be the value assosiated with the image.
        /// </summary>
        private void FilterController_filterInPosition()
        {
            // Reached either from the filter's in-position event or by direct call when no filter
            // move is needed.
            if (ImagePropertiesArray.ImageProps[ImageNumberPosition].AutoFocus == true)
            {
               
                if (experimentDeviceProperties.OptoFocus != null && experimentDeviceProperties.OptoFocus.Properties.isConnected == true)
                {
                   
                    if (experimentDeviceProperties.OptoFocus.Properties.isConnected == true)
                    {
                        autoFocus.AutoFocusComplete += AutoFocus_AutoFocusComplete;
                        autoFocus.AutoFocusUpdate += AutoFocus_AutoFocusUpdate;
                        CurrentStatus = "Auto Focusing " + ImagePropertiesArray.ImageProps[ImageNumberPosition].imgName;
                        ExperimentUpdateInvoke();
                        // The first two entries of AutoFocusRange bound the search and Step is its
                        // increment, so the array needs at least two entries.
                        autoFocus.StartAutoFocus(experimentDeviceProperties.Camera, experimentDeviceProperties.OptoFocus, ImagePropertiesArray.ImageProps[ImageNumberPosition].AutoFocusRange[0], ImagePropertiesArray.ImageProps[ImageNumberPosition].AutoFocusRange[1], ImagePropertiesArray.ImageProps[ImageNumberPosition].Step);
                    }
                }
                else
                {
                    if (experimentDeviceProperties.OptoFocus != null)
                    {
                      
                        if (experimentDeviceProperties.OptoFocus.Properties.isConnected == true)
                        {
                            experimentDeviceProperties.OptoFocus.Move(ImagePropertiesArray.ImageProps[ImageNumberPosition].FocusValue);
                        }
                    }
                    // Without a connected OptoFocus, the stored FocusValue is used when the device
                    // exists, and the chain carries on as if autofocus had completed.
                    AutoFocus_AutoFocusComplete(); // carry on unfocused, as after a focus
                }
            }
            else // as above but no autofocus
            {
                // The same 300 ms settle as after autofocus, then LightOK.
                System.Timers.Timer LightSettleTimer = new System.Timers.Timer();
                LightSettleTimer.Interval = 300;
                LightSettleTimer.AutoReset = false;
                LightSettleTimer.Elapsed += LightOK;
                LightSettleTimer.Start();
                LightSettleTimer.Enabled = true;

            }
        }

        public double GetResolutionPixelsPerUm()
        {
            double[] Resolution = new double[2];
            Properties.ImageProperties ImageProps_ = ImagePropertiesArray.ImageProps[ImageNumberPosition];
            double resolutiondouble_ = 0.0d;
          
            // TryGetValue leaves 0 when ShotResolution has no calibration, so an uncalibrated
            // resolution gives 0 pixels per um.
            bool Correct = ImageProps_.camProperties.CalibratedResolutionIndex.TryGetValue(ImageProps_.camProperties.ShotResolution, out resolutiondouble_);

            return resolutiondouble_;
        }

        public double[] GetResolutionXYCentimeters()
        {
            double[] Resolution = new double[2];
            Properties.ImageProperties ImageProps_ = ImagePropertiesArray.ImageProps[ImageNumberPosition];
            double resolutiondouble_ = 0.0d;
            bool Correct = ImageProps_.camProperties.CalibratedResolutionIndex.TryGetValue(ImageProps_.camProperties.ShotResolution, out resolutiondouble_);

            if (Correct)
            {
                // Pixels per um times 10000 gives pixels per cm, so 2 becomes 20000.
                Resolution[0] = resolutiondouble_ * 10000.0d;
                Resolution[1] = resolutiondouble_ * 10000.0d;
            }
            return Resolution;
        }
        /// <summary>
        /// Writes a basic 16 bit tiff image with the appropriate resolution and size for the appropriate microscope
        /// </summary>
        /// <param name="FilePath"></param>
        /// <param name="Image16"></param>
        private void Write16BitTif(string FilePath, Image<Gray, ushort> Image16)
        {

            // Writes one uncompressed, single-channel 16-bit strip holding the whole image, with
            // resolution in pixels per cm.
            int W = Image16.Width;
            int H = Image16.Height;

            

            using (Tiff image = Tiff.Open(FilePath, "w"))
            {
                double[] Resolution = GetResolutionXYCentimeters();


                 
                image.SetField(TiffTag.IMAGEWIDTH, W);

                image.SetField(TiffTag.IMAGELENGTH, H);

                image.SetField(TiffTag.SAMPLESPERPIXEL, 1);

                image.SetField(TiffTag.BITSPERSAMPLE, 16);

                image.SetField(TiffTag.ORIENTATION, Orientation.TOPLEFT);
                image.SetField(TiffTag.ROWSPERSTRIP, H);
                image.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);

                image.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK); //   (PhotometricTag = MIN is black).
                image.SetField(TiffTag.COMPRESSION, Compression.NONE);
                image.SetField(TiffTag.FILLORDER, FillOrder.MSB2LSB);

                // XRESOLUTION and YRESOLUTION are 0 when the shot resolution has no calibration
                // entry.
                image.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.CENTIMETER);
                image.SetField(TiffTag.XRESOLUTION, Resolution[0]);
                image.SetField(TiffTag.YRESOLUTION, Resolution[1]);


                for (int row = 0; row < H; row++)
                {
                    // Casting ushort to short keeps the 16-bit pattern unchanged, and the bytes
                    // are then copied as they are, two per pixel.
                    var scanline = new short[W];
                    for (int col = 0; col < W; col++)
                        scanline[col] = (short)Image16.Data[row, col, 0];
                  

                    byte[] buffer = new byte[scanline.Length * sizeof(short)];
                    Buffer.BlockCopy(scanline, 0, buffer, 0, buffer.Length);

                    image.WriteScanline(buffer, row);
                }
            }
        }

    

        /// <summary>
        /// Called when the image is fully captured. Turns off the light and advances the image sequence.
        /// </summary>
        private void Camera_ImageCapturedEvent(object sender, IInputArray img)
        {
			// Remove this call back from memory
            experimentDeviceProperties.Camera.Events.CameraImageEvent -= Camera_ImageCapturedEvent;
			// Turn off the light
			experimentDeviceProperties.GPIOControl.TogglePortsOff();

            // Called for its side effects on CurrentPath, LastPath and the folder. The camera
            // already received its save path in GetShot.
            string newTestPath = SavePathCreator();

	
			switch (ImagePropertiesArray.ApplicationSetup.Experiment.XYMode)
			{
				//If the XYMode == still, then move the z stage ready for the next cut. if not then the XY stage moves on to the next montage position. If this is the last montage position then move the z stage.
				case MiteRex.Properties.ExperimentProperties.Experiment.XYMode.Still:

                    // Still: images are taken in list order at one position. After the last one,
                    // the next entry cuts a new section.
                    if (ImageNumberPosition == ImagePropertiesArray.ImageProps.Count - 1)
					{
						ImageSeqDeviceControl = ImageSequenceDeviceControl.Light;
						currentDevice = CurrentDeviceControl.ZStage;
						ImageNumberPosition = 0;
						//Move Z (Cut Position)
					}
					else
					{
						ImageSeqDeviceControl = ImageSequenceDeviceControl.Light;
						currentDevice = CurrentDeviceControl.ImageSequence;
						ImageNumberPosition++;
					}
					break;

				case MiteRex.Properties.ExperimentProperties.Experiment.XYMode.Montage:

					// Montage: every image is taken at one montage position before moving on. With
					// 2 images and maxPosition 3, a section gives 6 shots: positions 0, 1 and 2,
					// each with images 0 and 1.
					if (ImageNumberPosition < ImagePropertiesArray.ImageProps.Count - 1)
					{ 
						ImageSeqDeviceControl = ImageSequenceDeviceControl.Light;
						currentDevice = CurrentDeviceControl.ImageSequence;
						ImageNumberPosition++;
					}
					else
					{
						ImageNumberPosition = 0;
						// maxPosition is a count, so the last index is maxPosition - 1.
						if (XYPositionIndex < experimentDeviceProperties.XYStage.MontageSequenceProperties.maxPosition - 1)
						{
							XYPositionIndex++;
							ImageSeqDeviceControl = ImageSequenceDeviceControl.XY;
							currentDevice = CurrentDeviceControl.ImageSequence;
						}
						else{
							XYPositionIndex = 0; ImageSeqDeviceControl = ImageSequenceDeviceControl.XY; currentDevice = CurrentDeviceControl.ZStage; //Montage finished, move Z.
						}
					}
					break;
				
					//Identical to montage, but moves the XY stage to the defined positions, not the predefined montage positions.
				case MiteRex.Properties.ExperimentProperties.Experiment.XYMode.MultiPosition:

					// MultiPosition: image i is taken at position index i, so XYPositionIndex
					// advances with ImageNumberPosition and the XY stage moves before every image.
					if (ImageNumberPosition < ImagePropertiesArray.ImageProps.Count - 1)
					{
						ImageSeqDeviceControl = ImageSequenceDeviceControl.XY;
						currentDevice = CurrentDeviceControl.ImageSequence;
						ImageNumberPosition++;
						XYPositionIndex++;
					}
					else
					{
						ImageNumberPosition = 0; XYPositionIndex = 0;
						ImageSeqDeviceControl = ImageSequenceDeviceControl.XY; currentDevice = CurrentDeviceControl.ZStage; //Montage finished, move Z.
					}
					break;
			}
            CurrentStatus = "Image Captured";
            ExperimentUpdateInvoke();
            // Acts on the state set above. This call also restarts the timeout.
            ExperimentAlteration();


		}

        /// <summary>
        /// Move the xystage back to still position from montage if required, else move the Z down if multicapture has taken place
        /// </summary>
        private void ReturnToXyPositionStill()
        {
            experimentDeviceProperties.XYStage.XYinPosition -= ReturnToXyPositionStill;
            CurrentStatus = "Adjusting Illumination " + ImagePropertiesArray.ImageProps[ImageNumberPosition].imgName;
            ExperimentUpdateInvoke();
            MoveIllumination();
        }

        /// <summary>
        /// Creates the path for the given image capture, this marginally depends on the XYModeSequenceCapture
        /// </summary>
        private string SavePathCreator()
        {
            // Paths carry no extension; GetShot appends the file format when it records the image.
            // With root R, experiment E and section 42: Still with one image gives R\E\E_000042.
            // With several images, image A goes to R\E\A\A_000042. Montage with one image at
            // position 3 gives R\E\E_000042\E_000042_000003.
            string Path = "";
            string FolderPath = "";
            string ImgName = ImagePropertiesArray.ImageProps[ImageNumberPosition].imgName;
            int ImgNumberLocal = ImgNumber;
            int XYPosIndex = 0;

            string RootPath = ImagePropertiesArray.ApplicationSetup.Experiment.Path;
            string FileFormat = ImagePropertiesArray.ApplicationSetup.Experiment.FileFormat.ToString();

            switch (ImagePropertiesArray.ApplicationSetup.Experiment.XYMode)
            {
                case MiteRex.Properties.ExperimentProperties.Experiment.XYMode.Still:
                    if (ImagePropertiesArray.ImageProps.Count == 1)
                    {
                        // PadLeft pads to six digits but never truncates, so section 1234567 keeps
                        // all seven.
                        Path = RootPath + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "_" + ImgNumberLocal.ToString().PadLeft(6, '0');
                        FolderPath = RootPath + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\";
                    }
                    else
                    {
                        Path = RootPath + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\" + ImgName + "\\" + ImgName + "_" + ImgNumberLocal.ToString().PadLeft(6, '0');
                        FolderPath = RootPath + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\" + ImgName + "\\";
                    }
                    break;

                case MiteRex.Properties.ExperimentProperties.Experiment.XYMode.Montage:
                    // Montage takes the index from the XY stage's
                    // MontageSequenceProperties.position, not from XYPositionIndex.
                    XYPosIndex = experimentDeviceProperties.XYStage.MontageSequenceProperties.position;
                    if (ImagePropertiesArray.ImageProps.Count == 1)
                    {
                        Path = RootPath + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "_" + ImgNumberLocal.ToString().PadLeft(6, '0') + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "_" + ImgNumberLocal.ToString().PadLeft(6, '0') + "_" + XYPosIndex.ToString().PadLeft(6, '0');
                        FolderPath = RootPath + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "_" + ImgNumberLocal.ToString().PadLeft(6, '0') + "\\";
                    }
                    else
                    {
                        Path = RootPath + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\" + ImgName + "\\" + ImgName + "_" + ImgNumberLocal.ToString().PadLeft(6, '0') + "\\" + ImgName + "_" + ImgNumberLocal.ToString().PadLeft(6, '0') + "_" + XYPosIndex.ToString().PadLeft(6, '0');
                        FolderPath = RootPath + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\" + ImgName + "\\" + ImgName + "_" + ImgNumberLocal.ToString().PadLeft(6, '0') + "\\";
                    }
                    break;

                case MiteRex.Properties.ExperimentProperties.Experiment.XYMode.MultiPosition:
                    XYPosIndex = XYPositionIndex;
                    if (ImagePropertiesArray.ImageProps.Count == 1)
                    {
                        Path = RootPath + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "_" + ImgNumberLocal.ToString().PadLeft(6, '0');
                        FolderPath = RootPath + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\";
                    }
                    else
                    {
                        Path = RootPath + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\" + ImgName + "\\" + ImgName + "_" + ImgNumberLocal.ToString().PadLeft(6, '0');
                        FolderPath = RootPath + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\" + ImgName + "\\";
                    }
                    break;
            }
            Path = Path.Replace('\\', System.IO.Path.DirectorySeparatorChar);
            FolderPath = FolderPath.Replace('\\', System.IO.Path.DirectorySeparatorChar);
            LastFolder = RootPath;
            LastPath = Path;
            SeldeTia.Util.DirectoryTools.CheckIfFolderExists(FolderPath, true);
            CurrentPath = Path;
            return Path;
        }
        /// <summary>
        /// Checks if an AE is required.
        /// </summary>
        public bool CheckIfAERequired()
        {
            bool Ae = false;
            // AE is due when AE_num reaches SectionsPerAE, or on the single AE section when that
            // option is on. UseAE gates both.
            if (AE_num >= ImagePropertiesArray.ApplicationSetup.Experiment.SectionsPerAE || (ImgNumber == ImagePropertiesArray.ApplicationSetup.Experiment.SingleAutoExposureSection && ImagePropertiesArray.ApplicationSetup.Experiment.UseSingleAutoExposure == true))
            {
                Ae = true;
            }
            return (Ae && ImagePropertiesArray.ApplicationSetup.Experiment.UseAE);
        }

        public int GetAEValues()
        {
            int AEValue = 1;
            // The single AE section takes priority with its own frame count; otherwise FramesPerAE
            // is used.
            if (ImgNumber == ImagePropertiesArray.ApplicationSetup.Experiment.SingleAutoExposureSection && ImagePropertiesArray.ApplicationSetup.Experiment.UseSingleAutoExposure == true)
            {
                 AEValue = ImagePropertiesArray.ApplicationSetup.Experiment.SingleAutoExposureFrames;
            }
            else
            {
                 AEValue = ImagePropertiesArray.ApplicationSetup.Experiment.FramesPerAE;
            }
            return AEValue;
            
        }

        /// <summary>
        /// Control structure for the image sequence once it has been invoked by z stage.. As such, This sits within the main sequence function ExperimentAlteration
        /// Firstly Go to a still or montage position, move illumination, take image and if Aecsection taking place then produce a set of AE images.
        /// </summary>
        private void ImageSequenceNoMultiCapture()
        {
            // Each call performs one stage and returns. The next stage is chosen by the device
            // callback that follows.
            switch (ImagePropertiesArray.ApplicationSetup.Experiment.XYMode)
            {
                //still position
                case MiteRex.Properties.ExperimentProperties.Experiment.XYMode.Still:
                    switch (ImageSeqDeviceControl)
                    {
                        case ImageSequenceDeviceControl.Light:
                            // Still mode has no XY step of its own. With compound optics and an XY
                            // stage, the stage goes from the return positions used around cutting
                            // to StillPositon here, before the lights.
                            if (experimentDeviceProperties.OpticalProperties.OpticType == MiteRex.Properties.OpticTypes.Compound)
                            {
                                if (experimentDeviceProperties.XYStage.CheckIfConnected())
                                {
                                    CurrentStatus = "Moving XY To Still Position";
                                    ExperimentUpdateInvoke();
                                    experimentDeviceProperties.XYStage.XYinPosition += ReturnToXyPositionStill;
                                    experimentDeviceProperties.XYStage.Move(experimentDeviceProperties.XYStage.StillPositon);
                                }
                                else
                                {
                                    MoveIllumination();
                                    CurrentStatus = "Adjusting Illumination " + ImagePropertiesArray.ImageProps[ImageNumberPosition].imgName;
                                    ExperimentUpdateInvoke();
                                }
                            }
                            else
                            {
                                MoveIllumination();
                                CurrentStatus = "Adjusting Illumination " + ImagePropertiesArray.ImageProps[ImageNumberPosition].imgName;
                                ExperimentUpdateInvoke();
                            }
                          
                            break;

                        case ImageSequenceDeviceControl.Camera:
                            if (CheckIfAERequired())
                            {
                                // During AE, camera frames only update the status.
                                // AutoExposure_AutoExposureCompleteInvoked swaps in the saving
                                // handler and takes the shot.
                                experimentDeviceProperties.Camera.Events.CameraImageEvent += Camera_ImageCapturedEvent1;
                                
                                CurrentStatus = "Adjusting Exposure" + ImagePropertiesArray.ImageProps[ImageNumberPosition].imgName;
                                ExperimentUpdateInvoke();
                                experimentDeviceProperties.Camera.Events.AECompleteEvent += AutoExposure_AutoExposureCompleteInvoked;
                                // MaxAEExposure is scaled by 1,000,000 for the camera, so 0.05
                                // becomes 50000.
                                experimentDeviceProperties.Camera.AutoExposeWrap(GetAEValues(), (uint)ImagePropertiesArray.ImageProps[ImageNumberPosition].camProperties.AutoExpBrightness, (uint)(ImagePropertiesArray.ApplicationSetup.Experiment.MaxAEExposure * 1000000), ImagePropertiesArray.ApplicationSetup.Experiment.MaxAEGainExposure);
                            }
                            else
                            {
                                experimentDeviceProperties.Camera.Events.CameraImageEvent += Camera_ImageCapturedEvent;
                                CurrentStatus = "Capturing Image " + ImagePropertiesArray.ImageProps[ImageNumberPosition].imgName;
                                ExperimentUpdateInvoke();
                                GetShot();
                            }
                            break;
                    }
                    break;

                //montage position
                case MiteRex.Properties.ExperimentProperties.Experiment.XYMode.Montage:
                    switch (ImageSeqDeviceControl)
                    {
                        case ImageSequenceDeviceControl.XY:
                            // Attached before SetMontagePosition so the in-position event for this
                            // position is caught.
                            experimentDeviceProperties.XYStage.XYinPosition += XYStage_XYinPosition;
                            CurrentStatus = "Moving XY Stage";
                            ExperimentUpdateInvoke();
                            experimentDeviceProperties.XYStage.SetMontagePosition(XYPositionIndex);
                           
                            break;

                        case ImageSequenceDeviceControl.Light:

                            MoveIllumination();
                            CurrentStatus = "Adjusting Illumination " + ImagePropertiesArray.ImageProps[ImageNumberPosition].imgName;
                            ExperimentUpdateInvoke();
                            break;

                        case ImageSequenceDeviceControl.Camera:

                            if (CheckIfAERequired())
                            {
                                experimentDeviceProperties.Camera.Events.CameraImageEvent += Camera_ImageCapturedEvent1;
                                CurrentStatus = "Adjusting Exposure" + ImagePropertiesArray.ImageProps[ImageNumberPosition].imgName;
                                ExperimentUpdateInvoke();
                                experimentDeviceProperties.Camera.Events.AECompleteEvent += AutoExposure_AutoExposureCompleteInvoked;
                                experimentDeviceProperties.Camera.AutoExposeWrap(GetAEValues(), (uint)ImagePropertiesArray.ImageProps[ImageNumberPosition].camProperties.AutoExpBrightness, (uint)(ImagePropertiesArray.ApplicationSetup.Experiment.MaxAEExposure * 1000000), ImagePropertiesArray.ApplicationSetup.Experiment.MaxAEGainExposure);
                            }
                            else
                            {
                                experimentDeviceProperties.Camera.Events.CameraImageEvent += Camera_ImageCapturedEvent;
                                CurrentStatus = "Capturing Image " + ImagePropertiesArray.ImageProps[ImageNumberPosition].imgName;
                                ExperimentUpdateInvoke();
                                GetShot();
                            }
                            break;
                    }
                    break;


                case MiteRex.Properties.ExperimentProperties.Experiment.XYMode.MultiPosition:
                    switch (ImageSeqDeviceControl)
                    {
                        case ImageSequenceDeviceControl.XY:
                            experimentDeviceProperties.XYStage.XYinPosition += XYStage_XYinPosition;
                            CurrentStatus = "Moving XY Stage " + ImagePropertiesArray.ImageProps[ImageNumberPosition].imgName;
                            ExperimentUpdateInvoke();
                            experimentDeviceProperties.XYStage.SetMontagePosition(XYPositionIndex);
                            ExperimentUpdateInvoke();
                            break;

                        case ImageSequenceDeviceControl.Light:

                            MoveIllumination();
                            CurrentStatus = "Adjusting Illumination " + ImagePropertiesArray.ImageProps[ImageNumberPosition].imgName;
                            ExperimentUpdateInvoke();
                            break;

                        case ImageSequenceDeviceControl.Camera:
                            if (CheckIfAERequired())
                            {
                                experimentDeviceProperties.Camera.Events.CameraImageEvent += Camera_ImageCapturedEvent1;
                                CurrentStatus = "Adjusting Exposure" + ImagePropertiesArray.ImageProps[ImageNumberPosition].imgName;
                                ExperimentUpdateInvoke();
                                experimentDeviceProperties.Camera.Events.AECompleteEvent += AutoExposure_AutoExposureCompleteInvoked;
                                experimentDeviceProperties.Camera.AutoExposeWrap(GetAEValues(), (uint)ImagePropertiesArray.ImageProps[ImageNumberPosition].camProperties.AutoExpBrightness, (uint)(ImagePropertiesArray.ApplicationSetup.Experiment.MaxAEExposure * 1000000), ImagePropertiesArray.ApplicationSetup.Experiment.MaxAEGainExposure);
                            }
                            else
                            {
                                experimentDeviceProperties.Camera.Events.CameraImageEvent += Camera_ImageCapturedEvent;
                                CurrentStatus = "Capturing Image " + ImagePropertiesArray.ImageProps[ImageNumberPosition].imgName;
                                ExperimentUpdateInvoke();
                                GetShot();
                            }

                            break;
                    }
                    break;
            }
        }

        private void Camera_ImageCapturedEvent1(object sender, IInputArray img)
        {
            
            CurrentStatus = "Adjusting Exposure Frame";
            ExperimentUpdateInvoke();
        }

        private void Camera_AEUpdate(object sender, string e)
        {
           
        }
        /// <summary>
        /// Remove AE event for cleanup
        /// </summary>
        public void DetachEvents()
        {
            // AECompleteEvent is not in DestroyEvents. Apart from AE completion itself, this is
            // where it is removed.
            experimentDeviceProperties.Camera.Events.AECompleteEvent -= AutoExposure_AutoExposureCompleteInvoked;
        }

        /// <summary>
        /// Captures a camera image using the CameraParameters i.e gain, exposure etc.
        /// Uses DepositionFolderPath as a folder to deposit the images to.
        /// </summary>
        public void GetShot()
        {
            Console.WriteLine("NEW BOI");
            // The save path is built and recorded here, so ImageNumberPosition, ImgNumber and
            // XYPositionIndex must already point at this shot.
            CameraLib.ImageSaveCredentials ImageCredentials = new CameraLib.ImageSaveCredentials();
            MiteRex.Properties.CameraImageProperties CameraParameters = ImagePropertiesArray.ImageProps[ImageNumberPosition].camProperties;
            if (ImagePropertiesArray.ApplicationSetup.Experiment.XYMode != MiteRex.Properties.ExperimentProperties.Experiment.XYMode.Montage)
            {
                
                // Exposure times are held divided by 1,000,000 and multiplied back here, so 0.01
                // becomes 10000.
                ImageCredentials.Exposure = CameraParameters.CameraExposureTime * 1000000;
                ImageCredentials.Gain = CameraParameters.CameraGain;
            }
            else
            {
                //Montage takes prescendence for autoexposure conmpenssation
                MiteRex.Properties.StitchingParameters stitchingParameters = ImagePropertiesArray.ApplicationSetup.Experiment.StitchingParameters[XYPositionIndex];

                // Montage adds per-position compensation from
                // StitchingParameters[XYPositionIndex], so there must be an entry for every
                // montage position. An exposure of 0.01 plus a compensation of 0.002 gives 12000.
                double ChangedExposureTime = stitchingParameters.ExposureCompensation * 1000000;
                double SetExposureTime = CameraParameters.CameraExposureTime * 1000000;
                double FinalExposureTime = ChangedExposureTime + SetExposureTime;

                ImageCredentials.Exposure = (int)FinalExposureTime;
                ImageCredentials.Gain = CameraParameters.CameraGain + stitchingParameters.GainCompensation;
                if (experimentDeviceProperties.OptoFocus != null)
                {
                    if (experimentDeviceProperties.OptoFocus.Properties != null)
                    {
                        if (experimentDeviceProperties.OptoFocus.Properties.isConnected)
                        {
                            // Per-position focus compensation is only applied when OptoFocus is
                            // connected.
                            experimentDeviceProperties.OptoFocus.Move(ImagePropertiesArray.ImageProps[ImageNumberPosition].FocusValue + stitchingParameters.FocusCompensation);
                        }
                    }
                }
            }
            ImageCredentials.Note = "Step size =" + LastZStepSize.ToString();
            ImageCredentials.BlackPoint = CameraParameters.BlackBalance;
            
            ImageCredentials.Channel = (CameraLib.Enums.Channel)CameraParameters.CameraFilter;
            ImageCredentials.Mode = (uint)CameraParameters.ModeIndex;
            ImageCredentials.PixelsPerMicron = GetResolutionPixelsPerUm();
            // WhiteBalanceRGB is read as [red, green, blue].
            ImageCredentials.WBBlue = CameraParameters.WhiteBalanceRGB[2];
            ImageCredentials.WBRed = CameraParameters.WhiteBalanceRGB[0];
            ImageCredentials.WBGreen = CameraParameters.WhiteBalanceRGB[1];
            ImageCredentials.FileFormat = (CameraLib.Enums.SaveType)ImagePropertiesArray.ApplicationSetup.Experiment.FileFormat;
            ImageCredentials.Resolution = CameraParameters.ResolutionIndexShot;
            ImageCredentials.SavePath = SavePathCreator();
            ImageCredentials.Contrast = CameraParameters.CameraContrast;
            ImageCredentials.Sharpness = CameraParameters.CameraSharpness;
            ImageCredentials.InvertImage = CameraParameters.InvertImage;
            // The recorded name appends FileFormat's name as the extension.
            this.CurrentImageInformation.AddImage(ImageCredentials.SavePath + "." + ImageCredentials.FileFormat, ImagePropertiesArray.ImageProps[ImageNumberPosition].imgName);

            experimentDeviceProperties.Camera.ShotSaveWrap(ImageCredentials);
        }

        /// <summary>
        /// Converts an integer to a bool (0 is false, everything else is true).
        /// </summary>
        public bool ConvertInt(int integer)
        {
            if (integer == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// After Autoexposure has taken place the Aec complete event occurs.
        /// At this point switch the camera image event to the normal taking photo event. (so as to save the photo) and then
        /// Assosiate the exposure settings with the image settings.
        /// </summary>
        private void AutoExposure_AutoExposureCompleteInvoked(object sender, bool e)
        {
            // The AE frame handler is replaced by the saving handler before GetShot, so the next
            // image saves and advances the sequence.
            experimentDeviceProperties.Camera.Events.AECompleteEvent -= AutoExposure_AutoExposureCompleteInvoked;
            experimentDeviceProperties.Camera.Events.CameraImageEvent -= Camera_ImageCapturedEvent1;
            experimentDeviceProperties.Camera.Events.CameraImageEvent += Camera_ImageCapturedEvent;
            experimentDeviceProperties.Camera.AutoExposureToggleOff();
            experimentDeviceProperties.Camera.AbortLiveFeed();
            double exposure = experimentDeviceProperties.Camera.GenericCameraProperties.ActualVals.ExposureTime;
            double gain = experimentDeviceProperties.Camera.GenericCameraProperties.ActualVals.Gain;
            // The values found by AE are written back into ImageProps and kept there, so later
            // shots without AE reuse them. Exposure is divided by 1,000,000, the inverse of
            // GetShot's scaling.
            ImagePropertiesArray.ImageProps[ImageNumberPosition].camProperties.CameraExposureTime = exposure / 1000000.0d;
            ImagePropertiesArray.ImageProps[ImageNumberPosition].camProperties.CameraGain = gain;
            GetShot();
        }


        /// <summary>
        /// XY stage no longer has an error message invoked on the imaging stage. This invoked event was simply just a "invoke in position"
        /// sequence, and not saying there is no position error. As such apply a delay.
        /// </summary>

        private void XYStage_XYinPosition()
        {
            experimentDeviceProperties.XYStage.XYinPosition -= XYStage_XYinPosition;
            CurrentStatus = "Settling XY Stage " + ImagePropertiesArray.ImageProps[ImageNumberPosition].imgName;
            ExperimentUpdateInvoke();
           // A setting of zero or less continues at once. This also keeps zero away from
           // Timer.Interval, which only accepts positive values.
           if(ImagePropertiesArray.ApplicationSetup.Experiment.XYSettleTime > 0)
            {
                System.Timers.Timer XYSettleTimer = new System.Timers.Timer();
                XYSettleTimer.Interval = ImagePropertiesArray.ApplicationSetup.Experiment.XYSettleTime;
                XYSettleTimer.AutoReset = false;
                XYSettleTimer.Elapsed += XYSettleTimer_Elapsed;
                XYSettleTimer.Enabled = true;
                XYSettleTimer.Start();
            }
            else
            {
                XYSettled();
            }
        }


        /// <summary>
        /// after the timeout has passed thenm the xystage has settled. Go to the next control device and advance the sequence. 
        /// </summary>

        private void XYSettleTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            XYSettled();
        }

        /// <summary>
        /// see above, a cleaner implementation of the timer event
        /// </summary>
        private void XYSettled()
        {
            // The XY stage is in place, so the next entry sets the lights for the current image.
            ImageSeqDeviceControl = ImageSequenceDeviceControl.Light;
            currentDevice = CurrentDeviceControl.ImageSequence;
            ExperimentUpdateInvoke();
            ExperimentAlteration();
        }

        /// <summary>
        /// Check if the experiment has been asked to be paused of aborted and reset appropriately.
        /// </summary>

        private void CheckAbortedPaused()
        {
            // A pause keeps ImgNumber and the other counters so ResumeExperiment can continue.
            // IgnoreError is set true here and only cleared by RunExperiment.
            if (PauseRequest)
            {
                CurrentStatus = "Paused";
                ExperimentUpdateInvoke();
                InvokeExperimentPaused();
                isRunning = false;
                experimentDeviceProperties.ZStage.IgnoreError = true;
                DestroyEvents();
                DestroyEvents();
            }
            else if (AbortRequest)
            {
                CurrentStatus = "Aborted";
                ExperimentUpdateInvoke();
                InvokeExperimentAborted();
                isRunning = false;
                experimentDeviceProperties.ZStage.IgnoreError = true;
                DestroyEvents();

            }
        }

        /// <summary>
        /// Check the encoder value (difference between 2 measurements) and added array for avg step size taken (for the xml header) 
        /// Also printout to console/see if the step size actually occured.
        /// </summary>
        private void ZStage_ZInPosition()
        {
            // With a connected encoder, the chain waits for the encoder's update and continues in
            // ZEncoder_encoderUpdate. Otherwise it continues at once with the configured step.
            experimentDeviceProperties.ZStage.ZInPosition -= ZStage_ZInPosition;

            if (experimentDeviceProperties.ZEncoder != null)
            {
                if (experimentDeviceProperties.ZEncoder.properties != null)
                {
                    if (experimentDeviceProperties.ZEncoder.properties.isConnected)
                    {
                        experimentDeviceProperties.ZEncoder.encoderUpdate += ZEncoder_encoderUpdate;
                        experimentDeviceProperties.ZEncoder.TryGetMeasurement((double)GetStepSizeFromImagePropetiesArray());
                    }
                    else
                    {
                        ZEncoder_encoderUpdate();
                    }
                }
                else
                {
                    ZEncoder_encoderUpdate();
                }
            }
            else
            {
                ZEncoder_encoderUpdate();
            }

           
        }

        /// <summary>
        /// Measures the section just cut. With a connected encoder, the step is the change in
        /// PositionMM since LastZPosition. Without one, the configured step is assumed, converted
        /// from micrometres to mm (2 becomes 0.002).
        /// </summary>
        private void ZEncoder_encoderUpdate()
        {
            // Removed first because this handler is reached both from the encoder event and by
            // direct call. Removing a handler that is not attached does nothing.
            experimentDeviceProperties.ZEncoder.encoderUpdate -= ZEncoder_encoderUpdate;
            double StepSize = 3d;
            if(experimentDeviceProperties.ZEncoder != null)
            {
                if (experimentDeviceProperties.ZEncoder.properties != null)
                {
                    if (experimentDeviceProperties.ZEncoder.properties.isConnected)
                    {
                        LastZStepSize = (double)experimentDeviceProperties.ZEncoder.properties.PositionMM - LastZPosition;
                        LastZPosition = (double)experimentDeviceProperties.ZEncoder.properties.PositionMM;
                        StepSize = LastZStepSize;
                    }
                    else
                    {

                        if (isPrepare == false)
                        {
                            StepSize = ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentStepSize / 1000.0d;
                        }
                        else
                        {
                            StepSize = ImagePropertiesArray.ApplicationSetup.Prepare.PrepareStepSize / 1000.0d;
                        }

                        LastZPosition = StepSize + LastZPosition;
                        LastZStepSize = StepSize;
                    }
                }
                else
                {
                    if (isPrepare == false)
                    {
                        StepSize = ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentStepSize / 1000.0d;
                    }
                    else
                    {
                        StepSize = ImagePropertiesArray.ApplicationSetup.Prepare.PrepareStepSize / 1000.0d;
                    }

                    LastZPosition = StepSize + LastZPosition;
                    LastZStepSize = StepSize;
                }
            }
            else
            {
                if (isPrepare == false)
                {
                    StepSize = ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentStepSize / 1000.0d;
                }
                else
                {
                    StepSize = ImagePropertiesArray.ApplicationSetup.Prepare.PrepareStepSize / 1000.0d;
                }

                LastZPosition = StepSize + LastZPosition;
                LastZStepSize = StepSize;
            }
           

            RunningZStepTotal = StepSize + RunningZStepTotal;
            // RunningZStepTotal was seeded in RunExperiment with StartPosition configured steps,
            // so the average also covers sections before the start. For example, start 10 at 0.002
            // mm seeds 0.02; if section 11 measures 0.0025, the average is 0.0225 / 11. ImgNumber
            // is at least 1 here because it is incremented before each cut move.
            AvgZStepSize = RunningZStepTotal / ImgNumber;



            //if z movement is within a variance allowed. Move ahead the cut.
            if ((Math.Abs(StepSize * 1000.0d - (double)GetStepSizeFromImagePropetiesArray() * 1000.0d) < ImagePropertiesArray.ApplicationSetup.Experiment.MaxZVariance) || ImagePropertiesArray.ApplicationSetup.Experiment.UseMaxVariance == false)
            {
                // Both sides are compared in micrometres. Expected 2 um and measured 0.0025 mm
                // give a 0.5 um difference, which passes a MaxZVariance of 1. The comparison is
                // strict, so a MaxZVariance of 0 fails every step unless UseMaxVariance is off.
                // Without an encoder, the measured step is the configured one.
                SectionCutInvoke();
                currentDevice = CurrentDeviceControl.XStage;
                ExperimentAlteration();
            }
            //if not, assume the blade is dragging through the sample and error the process, stopping the instrument.
            else
            {
                CurrentStatus = "Step size is not within range ->\r\nStep size = " + (StepSize * 1000.0d).ToString() + " um \r\nVariance = " + Math.Abs((ImagePropertiesArray.ApplicationSetup.Experiment.MaxZVariance - (Math.Abs(StepSize * 1000.0d) + (double)GetStepSizeFromImagePropetiesArray()))).ToString() + " um \r\nMax Variance = " + ImagePropertiesArray.ApplicationSetup.Experiment.MaxZVariance.ToString() + " um";
                ExperimentErrorDefinition = "Step size is not within range ->\r\nStep size = " + (StepSize * 1000.0d).ToString() + " um \r\nVariance = " + Math.Abs((ImagePropertiesArray.ApplicationSetup.Experiment.MaxZVariance - (Math.Abs(StepSize * 1000.0d) + (double)GetStepSizeFromImagePropetiesArray()))).ToString() + " um \r\nMax Variance = " + ImagePropertiesArray.ApplicationSetup.Experiment.MaxZVariance.ToString() + " um";
                // FastAbort runs before the error event, so listeners get ExperimentAborted first
                // and ExperimentError second, with the run already stopped.
                FastAbort();
                InvokeExperimentError();
            }
        }

    

        /// <summary>
        /// After the Xstage has completed the defined sequence increment the control device to imaging and move onwards (or prepare)
        /// Note that if it is the camera (imaging), we check if the XY stage timeout has been set, if so go into the XYLOCK position.
        /// </summary>
        private void XStage_XSequenceDone()
        {
            experimentDeviceProperties.XStage.XSequenceDone -= XStage_XSequenceDone;
            experimentDeviceProperties.ZStage.ZInPosition -= XStage_XinPosition;
            // Prepare only cuts: after the X stroke it goes straight back to the Z stage with no
            // imaging.
            if (isPrepare == false)
            {
                currentDevice = CurrentDeviceControl.ImageSequence;
                if (ImagePropertiesArray.ApplicationSetup.Experiment.XYMode == MiteRex.Properties.ExperimentProperties.Experiment.XYMode.Still)
                {
                    // Still has no XY step, so imaging starts at the lights. Montage and
                    // MultiPosition start with an XY move.
                    ImageSeqDeviceControl = ImageSequenceDeviceControl.Light;
                }
                else
                {
                    ImageSeqDeviceControl = ImageSequenceDeviceControl.XY;
                }
                ExperimentAlteration();
            }
            else
            {
                experimentDeviceProperties.XStage.XSequenceDone -= XStage_XSequenceDone;
                currentDevice = CurrentDeviceControl.ZStage;
                ExperimentAlteration();
            }
        }

        /// <summary>
        /// The same transition as XStage_XSequenceDone. This ends the compound focus move and is
        /// reached from ZInPosition or after the turret reaches POS1.
        /// </summary>
        private void XStage_XinPosition()
        {
            experimentDeviceProperties.ZStage.ZInPosition -= XStage_XinPosition;
            experimentDeviceProperties.XStage.XSequenceDone -= XStage_XinPosition;
            if (isPrepare == false)
            {
                experimentDeviceProperties.XStage.XSequenceDone -= XStage_XSequenceDone;
                currentDevice = CurrentDeviceControl.ImageSequence;
                if (ImagePropertiesArray.ApplicationSetup.Experiment.XYMode == MiteRex.Properties.ExperimentProperties.Experiment.XYMode.Still)
                {
                    ImageSeqDeviceControl = ImageSequenceDeviceControl.Light;
                }
                else
                {
                    ImageSeqDeviceControl = ImageSequenceDeviceControl.XY;
                }
                ExperimentAlteration();
            }
            else
            {
                experimentDeviceProperties.XStage.XSequenceDone -= XStage_XSequenceDone;
                currentDevice = CurrentDeviceControl.ZStage;
                ExperimentAlteration();
            }
        }



        #region Experiment Control


        /// <summary>
        /// Pauses the current experiment, if no error is present
        /// </summary>
        public void PauseExperiment()
        {
            CurrentStatus = "Pausing";
            ExperimentUpdateInvoke();
            // Only sets the request. The run pauses at the next ExperimentAlteration entry, after
            // the moving device reports back.
            PauseRequest = true;
        }

        /// <summary>
        /// Resumes the experiment, provided the defintions havent changed in imagePropertiesArray or the ExperimentDeviceProperties
        /// </summary>
        /// <param name="imagePropertiesArray">Image propeties array (containing all newly updated form)</param>
        /// <param name="ExperimentDeviceProperties">True device properties object containing connection status</param>
        public void ResumeExperiment(MiteRex.Properties.ImagePropertiesArray imagePropertiesArray, MiteRex.Properties.ExperimentDeviceProperties ExperimentDeviceProperties)
        {
            // This lock goes to the devices from before the arguments are assigned below.
            if (experimentDeviceProperties.XYStage.CheckIfConnected() == true)
            {
                experimentDeviceProperties.XYStage.Lock(true);
            }
            ImagePropertiesArray = imagePropertiesArray;
            experimentDeviceProperties = ExperimentDeviceProperties;
           
           
            // Outside prepare, a resume always restarts at the X stage with XY index 0, whatever
            // step the pause was seen at. Prepare keeps currentDevice.
            if (isPrepare == false)
            {
                currentDevice = CurrentDeviceControl.XStage;
                ImageSeqDeviceControl = ImageSequenceDeviceControl.XY;
                XYPositionIndex = 0;
            }
           
            InitialiseFocusAndCutPosition();

            if(experimentDeviceProperties.ZEncoder != null)
            {
                if(experimentDeviceProperties.ZEncoder.properties != null)
                {
                    if(experimentDeviceProperties.ZEncoder.properties.isConnected)
                    {
                        experimentDeviceProperties.ZEncoder.StopEncoderFeed();

                        // Attached before the measurement is requested so the update is not
                        // missed.
                        experimentDeviceProperties.ZEncoder.encoderUpdate += ZEncoder_encoderUpdateRestart;
                        experimentDeviceProperties.ZEncoder.TryGetMeasurement((double)GetStepSizeFromImagePropetiesArray());

                        CurrentStatus = "Recalibrating Z";
                        ExperimentUpdateInvoke();
                    }
                    else
                    {
                        ZEncoder_encoderUpdateRestart();
                    }
                }
                else
                {
                    ZEncoder_encoderUpdateRestart();
                }
            }
            else
            {
                ZEncoder_encoderUpdateRestart();
            }

        }

        private void ZEncoder_encoderUpdateRestart()
        {
            experimentDeviceProperties.ZEncoder.encoderUpdate -= ZEncoder_encoderUpdateRestart;
            if(experimentDeviceProperties.ZEncoder != null)
            {
                if(experimentDeviceProperties.ZEncoder.properties != null)
                {
                    if(experimentDeviceProperties.ZEncoder.properties.isConnected)
                    {
                        // The encoder is re-read so that movement while paused is not counted as
                        // the next section's step.
                        LastZPosition = (double)experimentDeviceProperties.ZEncoder.properties.PositionMM;
                    }
                }
            }
          
            CurrentStatus = "Resuming..";
            ExperimentUpdateInvoke();

            // Cleared before ExperimentAlteration, which would otherwise stop again at once.
            PauseRequest = false;
            AbortRequest = false;
            isRunning = true;
            ExperimentAlteration();
        }

        /// <summary>
        /// Aborts the current experiment
        /// </summary>
        public void AbortExperiment()
        {
            CurrentStatus = "Aborting";
            ExperimentUpdateInvoke();
            // Only sets the request, honoured at the next step boundary. ImgNumber is kept, unlike
            // in FastAbort.
            AbortRequest = true;
        }
        #endregion
        #endregion


    }
}
