/*
 * Runs a serial sectioning and imaging experiment as a chain of device callbacks. Most steps
 * subscribe a handler to a device's completion event and start the action through ExecuteFunction,
 * which also arms the timeout. The next handler calls DetatchEvents before starting the following
 * step. One section goes: Z cut move, optional encoder reading, blade sequence on the X stage,
 * optional focus and turret moves, then per image profile (and per XY position in montage modes)
 * lighting, filter, optional auto-exposure and capture. EndSection asks CheckStatus whether to
 * pause, stop or loop back to the next Z move. StartExperiment, Resume or RestartSection must run
 * first, because they set the device and profile fields that every later step reads.
 */
using CameraLib;
using MiteRex.HighLevelDeviceControl;
using MiteRex.HighLevelDeviceControl.Stitcher;
using MiteRex.Properties;
using SeldeTia.Util;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Timers;

namespace MiteRex.Experiment
{
    /// <summary>
    /// Holds all run state: the copied profile array, the device set, the SectionInformation
    /// counters shown to the UI, the montage index and direction, the pause and abort flags, and
    /// the timeout gate.
    /// </summary>
    public class ExperimentLogic
    {
        #region Variables

        /// <summary>
        /// Set by the start, resume and restart paths and null before them; AbortImmediately and
        /// DetatchEvents check for null, but the step methods dereference it directly.
        /// </summary>
        private Properties.ExperimentDeviceProperties ExperimentDeviceProperties;
        /// <summary>
        /// A private copy made with CreateCopy; the run reverses its profile order and writes
        /// auto-exposure results into it.
        /// </summary>
        private ImagePropertiesArray ImagePropertiesArray;
        /// <summary>
        /// Capture records each image's save path and profile name here; it is recreated with the
        /// profile count whenever a run starts, resumes or restarts.
        /// </summary>
        public HighLevelDeviceControl.CurrentImageInformation CurrentImageInformation = new HighLevelDeviceControl.CurrentImageInformation(0);

        /// <summary>
        /// Replaced by a new instance on every activation and by AbortTimeoutTimer, so it only ever
        /// refers to the timer of the step in progress.
        /// </summary>
        private System.Timers.Timer TimeoutTimer = new System.Timers.Timer();

        /// <summary>
        /// Event hub through which status, errors, pause, section and completion updates reach
        /// listeners.
        /// </summary>
        public ExperimentEvents ExperimentEvents = new ExperimentEvents();
        /// <summary>
        /// Replaced with a fresh object by _StartExperiment but kept by Resume and RestartSection,
        /// so section number, timing and counters carry over a pause or retry.
        /// </summary>
        public SectionInformation SectionInformation = new SectionInformation();

        /// <summary>
        /// The first RequestAbort sets this and CheckStatus acts on it at the next section end;
        /// CheckStatus also sets it when the last section finishes.
        /// </summary>
        private bool AbortRequested = false;
        /// <summary>
        /// Set by ForceAbort; ImageSavedEvent checks it so that a shot already in flight does not
        /// start the next step.
        /// </summary>
        private bool ForceAbortRequested = false;
        /// <summary>
        /// Public so the UI can read it; Pause sets it, and CheckStatus turns it into an actual
        /// stop at the end of a section.
        /// </summary>
        public bool PauseRequested = false;
        /// <summary>
        /// Set by the auto-pause branches of CheckStatus, which have already advanced
        /// SectionNumber; the manual pause branch advances it only when this is still false.
        /// </summary>
        public bool Paused = false;
        /// <summary>
        /// Number of sections completed since the last start or resume; it divides the elapsed time
        /// in GetZEncoderPosition and, plus one, the encoder total.
        /// </summary>
        private int AbsoluteSectiionNumber = 0;
        /// <summary>
        /// Montage traversal direction: true walks position indexes upward, false walks them
        /// downward.
        /// </summary>
        private bool XYRotate = true;
        /// <summary>
        /// Read only by EndSection, which aborts instead of starting the next section; only
        /// _StartExperiment clears it.
        /// </summary>
        private bool AbortAtSectionEnd = false;
        /// <summary>
        /// First profile name when the run started; CheckIfImageArrayInverted compares against it
        /// to undo an odd number of list reversals.
        /// </summary>
        private string ImagePropertiesName = "";

        /// <summary>
        /// When true, the initialisation chain does not make the first Z cut move and goes straight
        /// to the encoder reading and blade cycle.
        /// </summary>
        private bool SkipInitialMovement = false;

        /// <summary>
        /// Current XY point in Montage and MultiPositionMontage modes; it can reach -1 or
        /// maxPosition briefly, and Imaging then treats that as the end of the pass.
        /// </summary>
        private int XYPositionIndex = 0;

        /// <summary>
        /// True while an action started by ExecuteFunction is pending; AbortTimeoutTimer clears it,
        /// and ExecuteFunction refuses new actions while it is set.
        /// </summary>
        private bool TimerBusy = false;
        /// <summary>
        /// Counts timeout restarts across the whole run; only start, resume and the final failed
        /// retry reset it.
        /// </summary>
        private int TimeoutRetrys = 0;
        #endregion

        /// <summary>
        /// All state is set by the start or resume methods, not here.
        /// </summary>
        public ExperimentLogic() { }
        /// <summary>
        /// Stops the chain where it is: detaching removes every step handler and the timeout, so no
        /// pending device callback can continue the run.
        /// </summary>
        public void AbortImmediately()
        {
            DetatchEvents();            
            // Before any run the device set is null; this lets the method run harmlessly in that
            // case.
            if (ExperimentDeviceProperties != null)
            {
                // Releases the XY lock taken in Init_MoveXYToFirstPostion and restarts the encoder
                // feed stopped in _StartExperiment.
                if (ExperimentDeviceProperties.XYStage.CheckIfConnected())
                    ExperimentDeviceProperties.XYStage.Lock(false);
                if (ExperimentDeviceProperties.ZEncoder.CheckIfConnected())
                    ExperimentDeviceProperties.ZEncoder.StartEncoderFeed();                
            }            
            // Listeners get a completion with false, the same signal used for aborts and timeouts.
            ExperimentEvents.InvokeCompleteUpdate(false);
            SectionInformation.isRunning = false;

        }

        /// <summary>
        /// Deferred stop: the current section finishes its imaging, then EndSection calls
        /// AbortImmediately instead of CheckStatus.
        /// </summary>
        public void AbortSectionEnd()
        {
            AbortAtSectionEnd = true;
        }

        /// <summary>
        /// Throws if ImageProfileIndex is outside the profile list, so callers only use it while
        /// the index points to a profile.
        /// </summary>
        private void UpdateImageProfileSectionInfo()
        {
            ImageProperties imageProperties = ImagePropertiesArray.ImageProps[SectionInformation.ImageProfileIndex];
            SectionInformation.CurrentProfileName = imageProperties.imgName;
            SectionInformation.MaxProfiles = ImagePropertiesArray.ImageProps.Count();
        }

        /// <summary>
        /// Replaces each {DATE} with the current local date as eight digits, year then month then
        /// day; for example "scan_{DATE}" becomes "scan_" followed by those digits. A null Input
        /// throws.
        /// </summary>
        public static string GetCurrentDateAsString(string Input)
        {
            DateTime dateTime = DateTime.Now;
            return Input.Replace("{DATE}", dateTime.ToString("yyyyMMdd"));
        }
        #region Running Experiment
        /// <summary>
        /// Resets all run state, then starts the initialisation chain: turret away from the blade,
        /// X to zero, XY to the first position, Z encoder, and then the first cut.
        /// </summary>
        private void _StartExperiment(ImagePropertiesArray ImagePropertiesArray, Properties.ExperimentDeviceProperties ExperimentDeviceProperties, bool isPrepare, int StartPosition = 0, bool SkipInitialMovement = false)
        {
            // Stitcher messages are forwarded to ExperimentEvents for the rest of the object's
            // life; DetatchEvents does not remove this subscription.
            if (ExperimentDeviceProperties.Stitcher != null)
                ExperimentDeviceProperties.Stitcher.ExperimentInfoUpdate += Stitcher_ExperimentInfoUpdate;
            ImagePropertiesName = ImagePropertiesArray.ImageProps[0].imgName;
            TimeoutRetrys = 0;
            this.SkipInitialMovement = SkipInitialMovement;
            this.SectionInformation.SectionNumber = StartPosition;
            // Only this start path clears AbortAtSectionEnd; Resume and RestartSection leave it as
            // it is.
            PauseRequested = AbortRequested = ForceAbortRequested = AbortAtSectionEnd = false;
            Paused = PauseRequested = ForceAbortRequested = AbortRequested = false;
            // The copy must be in place before GetStepSize and GetMaxSections below, because both
            // read this.ImagePropertiesArray.
            this.ImagePropertiesArray = ImagePropertiesArray.CreateCopy();         
            this.ExperimentDeviceProperties = ExperimentDeviceProperties;
            // The new object is the one the run uses, so SectionNumber is set again after it is
            // created.
            SectionInformation = new SectionInformation();
            this.SectionInformation.SectionNumber = StartPosition;
            // isPrepare must be set before GetStepSize and GetMaxSections, since both switch
            // between the prepare and experiment values on it.
            this.SectionInformation.isPrepare = isPrepare;
            this.SectionInformation.ExpectedStepSize = GetStepSize();
            this.SectionInformation.ExperimentStartTime = DateTime.Now;
            this.SectionInformation.AbsoluteImgProfile = 0;
            this.SectionInformation.AutoPauseCounter = 0;
            AbsoluteSectiionNumber = 0;
            this.SectionInformation.AutoExposureCounter = 0;
            XYPositionIndex = 0;
            this.SectionInformation.SectionMax = GetMaxSections();
            this.SectionInformation.isRunning = true;
            XYRotate = true;
            // Sized to the number of profiles so each profile's images can be collected
            // separately.
            CurrentImageInformation = new HighLevelDeviceControl.CurrentImageInformation(ImagePropertiesArray.ImageProps.Count);

            // Needs ImageProfileIndex, which is 0 in the new SectionInformation, so the first
            // profile is shown.
            UpdateImageProfileSectionInfo();

            // The encoder feed stays stopped while the run drives the stage; the abort, pause and
            // completion paths restart it.
            if (ExperimentDeviceProperties.ZEncoder.CheckIfConnected())
                ExperimentDeviceProperties.ZEncoder.StopEncoderFeed();                  

            // If the turret move starts, its callback continues with Init_MoveXToZero; otherwise X
            // is homed straight away.
            if (!Init_MoveTurretFromBlade())
            {
                Init_MoveXToZero();
            }
                            


        }

        /// <summary>
        /// Passes the stitcher's text straight through to the experiment's own listeners.
        /// </summary>
        private void Stitcher_ExperimentInfoUpdate(object sender, string e)
        {
            ExperimentEvents.InvokeExperimentInfoUpdate(e);
        }
        //Start Normal Experiment
        public void StartExperiment(ImagePropertiesArray ImagePropertiesArray, Properties.ExperimentDeviceProperties ExperimentDeviceProperties, bool isPrepare, int StartPosition = 0)
        {
            // Full run with the initial Z cut move.
            _StartExperiment(ImagePropertiesArray, ExperimentDeviceProperties, isPrepare, StartPosition, false);
        }
        //Start Without Z and Blade (DEPRECATED)
        public void StartWithoutCutMovement(ImagePropertiesArray ImagePropertiesArray, Properties.ExperimentDeviceProperties ExperimentDeviceProperties, bool isPrepare, int StartPosition = 0)
        {            
            // Same start with SkipInitialMovement true, so Init_ZEncoder reads the encoder or goes
            // to the blade without moving Z first.
            _StartExperiment(ImagePropertiesArray, ExperimentDeviceProperties, isPrepare, StartPosition, true);         
        }

        //Request Abort (Based on current status)
        public void RequestAbort()
        {

            //Clears Path if Stitcher Connected To signal no images will be captured (If Montage)
            if (ExperimentDeviceProperties.Stitcher != null)
                ExperimentDeviceProperties.Stitcher.ClearPath();
            // A first call only sets the flag, so the current section finishes; a second call
            // while the flag is still set stops at once through AbortImmediately. A run must have
            // been started, because the stitcher check dereferences the device set.
            StatusUpdate("Abort Requested");
            if (AbortRequested == false)                          
                AbortRequested = true;            
            else
                AbortImmediately();
        }
        //Force Abort (Straight Away from current status) (E.G. - Camera callback would use this function)
        public void ForceAbort()
        {            
            // AbortImmediately detaches handlers before the flag is set; an after-shot timer that
            // is already running can still reach ImageSavedEvent, which then stops on
            // CheckForceAborted.
            StatusUpdate("Aborted");
            AbortImmediately();
            ForceAbortRequested = true;
            ExperimentEvents.InvokeErrorUpdate("Force aborted");
        }
        //Pause Process at next set
        public void Pause()
        {

            // Only sets the flag; CheckStatus acts on it after the current section's imaging, so
            // the pause always falls on a section boundary.
            StatusUpdate("Pause Requested");
            PauseRequested = true;


        }

        /// <summary>
        /// The console branch is switched off by the local false; the status text is stored because
        /// error and timeout messages quote CurrentStatus.
        /// </summary>
        private void StatusUpdate(string Update)
        {
            bool consoleMSG = false;
            if(consoleMSG)
                Console.WriteLine(Update);
            SectionInformation.CurrentStatus = Update;
            ExperimentEvents.InvokeStatusUpdate(Update);
        }

        /// <summary>
        /// Continues a paused run. SectionInformation is kept, so SectionNumber, timing totals and
        /// counters continue. Per-section indexes, the XY traversal and the retry count start over.
        /// </summary>
        public void Resume(ImagePropertiesArray ImagePropertiesArray, Properties.ExperimentDeviceProperties ExperimentDeviceProperties)
        {
            SkipInitialMovement = false;
            Paused = PauseRequested = ForceAbortRequested = AbortRequested = false;        
            this.ImagePropertiesArray = ImagePropertiesArray.CreateCopy();
            ImagePropertiesName = ImagePropertiesArray.ImageProps[0].imgName;
            CurrentImageInformation = new HighLevelDeviceControl.CurrentImageInformation(this.ImagePropertiesArray.ImageProps.Count());
            this.ExperimentDeviceProperties = ExperimentDeviceProperties;
            this.SectionInformation.SectionMax = GetMaxSections();
            // Converted with the same divide-by-1000 factor that MoveZStageBeforeCut uses when it
            // adds the step to ZCurrentCutPositionMM.
            this.SectionInformation.ExpectedStepSize = GetStepSize()/ 1000;
            this.SectionInformation.isRunning = true;
            this.SectionInformation.ImageProfileIndex = 0;
            this.SectionInformation.AbsoluteImgProfile = 0;
            AbsoluteSectiionNumber = 0;
            this.SectionInformation.AutoExposureCounter = 0;
            TimeoutRetrys = 0;
            XYPositionIndex = 0;
            XYRotate = true;

            
            // Unlike the start path, X is homed only through the turret callback; without a turret
            // the chain goes to XY and then to the Z encoder.
            if (!Init_MoveTurretFromBlade())
            {
                if(!Init_MoveXYToFirstPostion())
                    Init_ZEncoder();
            }
            


           
        }
        //Will resume without checking for Z Position (DEPRECATED)
        public void ResumeWithoutZ(ImagePropertiesArray ImagePropertiesArray, Properties.ExperimentDeviceProperties ExperimentDeviceProperties)
        {
            // The first Z cut move is skipped, so the chain ends in the encoder reading or blade
            // cycle for the current Z position.
            SkipInitialMovement = true;
            Paused = PauseRequested = ForceAbortRequested = AbortRequested = false;
            this.ImagePropertiesArray = ImagePropertiesArray.CreateCopy();
            ImagePropertiesName = ImagePropertiesArray.ImageProps[0].imgName;
            CurrentImageInformation = new HighLevelDeviceControl.CurrentImageInformation(this.ImagePropertiesArray.ImageProps.Count());
            this.ExperimentDeviceProperties = ExperimentDeviceProperties;
            this.SectionInformation.SectionMax = GetMaxSections();
            this.SectionInformation.ExpectedStepSize = GetStepSize() / 1000;
            this.SectionInformation.isRunning = true;
            this.SectionInformation.ImageProfileIndex = 0;
            this.SectionInformation.AbsoluteImgProfile = 0;
            this.SectionInformation.AutoExposureCounter = 0;
            TimeoutRetrys = 0;
            AbsoluteSectiionNumber = 0;
            XYPositionIndex = 0;
            XYRotate = true;



            if (!Init_MoveTurretFromBlade())
            {
                if (!Init_MoveXYToFirstPostion())
                    Init_ZEncoder();
            }
        }
        #endregion

        #region Cleanup Functions
        //Ensures event handlers are detatched at all stages of the experiment to prevent unwanted function calls
        private void DetatchEvents()
        {
            // Handlers call this before they start the next step. It clears TimerBusy through
            // AbortTimeoutTimer, so the next ExecuteFunction is not refused, and it removes stale
            // handlers that could otherwise fire on a later, unrelated device event. For ordinary
            // C# events, removing a handler that is not subscribed does nothing, so this can be
            // called at any stage.
            AbortTimeoutTimer();
            if (ExperimentDeviceProperties != null)
            {
                ExperimentDeviceProperties.TurretChanger.InPositionInvoked -= TurretChanger_InPos_FromBlade_Init;
                ExperimentDeviceProperties.XYStage.XYinPosition -= XY_InPos_FirstPosition_Init;
                ExperimentDeviceProperties.ZEncoder.encoderUpdate -= ZEncoder_encoderInitUpdate;
                ExperimentDeviceProperties.ZStage.ZInPosition -= ZStage_ZInPosition;
                ExperimentDeviceProperties.ZEncoder.encoderUpdate -= ZEncoder_encoderExperimentUpdate;
                ExperimentDeviceProperties.XStage.XSequenceDone -= XStage_XSequenceDone;
                ExperimentDeviceProperties.ZStage.ZInPosition -= ZStage_ZInFocusPosition;
                ExperimentDeviceProperties.TurretChanger.InPositionInvoked -= TurretChanger_InPositionForImaging;
                ExperimentDeviceProperties.FilterController.filterInPosition -= FilterController_filterInPosition;
                ExperimentDeviceProperties.XYStage.XYinPosition -= XYStage_XYinPosition_MultiPosition;
                ExperimentDeviceProperties.Camera.Events.AECompleteEvent -= Events_AECompleteEvent;
                ExperimentDeviceProperties.XYStage.XYinPosition -= XYStage_XYinPosition_Montage;
                ExperimentDeviceProperties.Camera.Events.ImageSavedEvent -= Events_ImageSavedEvent;
                ExperimentDeviceProperties.XStage.XSequenceDone -= XStage_XSequenceDone;
                ExperimentDeviceProperties.TurretChanger.InPositionInvoked -= TurretChanger_InPositionForImaging;
                ExperimentDeviceProperties.ZStage.ZInPosition -= ZStage_ZInFocusPosition;
                ExperimentDeviceProperties.ZStage.ZInPosition -= ZStage_ZInPosition;
                ExperimentDeviceProperties.FilterController.filterInPosition -= FilterController_filterInPosition;
                ExperimentDeviceProperties.FilterController.filterInPosition -= FilterController_filterInPosition;
                ExperimentDeviceProperties.XYStage.XYinPosition -= XYStage_XYinPosition_Multi;
                ExperimentDeviceProperties.TurretChanger.InPositionInvoked -= TurretChanger_InPositionInvoked;
                ExperimentDeviceProperties.Camera.Events.AECompleteEvent -= Events_AECompleteEvent;
                // Removes the X homing callback added in Init_MoveXToZero.
                ExperimentDeviceProperties.XStage.XinPosition -= XAtZero;
            }
        }
        #endregion

        #region Initialision
        //Moves X to Zero - (Done at start of experiment from start or resume)
        public void Init_MoveXToZero()
        {
            // The handler is attached before the move is started, so a quick in-position event is
            // not missed; the same order is used at every step.
            ExperimentDeviceProperties.XStage.XinPosition += XAtZero;
            StatusUpdate("Moving X To First Position");
            // Position 0 of the X sequence; XAtZero continues the chain once the stage reports in
            // position.
            ExecuteFunction(() => ExperimentDeviceProperties.XStage.MoveXSequencePosition(0));      
        }
        //Callback to call next stage of initialise
        private void XAtZero()
        {
            // When there is no XY move, the Z encoder step follows straight away.
            DetatchEvents();                
            if (!Init_MoveXYToFirstPostion())
                Init_ZEncoder();
        }

        //If a turret changer connected, moves turret out of the way (Position 2 is the blade position)
        public bool Init_MoveTurretFromBlade()
        {
            // Zoom optics skip the turret even when one is connected. The return value tells the
            // caller whether a move was started, so it does not also start the next step itself.
            bool doAction = ExperimentDeviceProperties.TurretChanger.CheckIfConnected();
            if (ExperimentDeviceProperties.OpticalProperties.OpticType == OpticTypes.Zoom)
                doAction = false;
            if (doAction)
            {                  
                StatusUpdate("Moving Turret");
                ExecuteFunction(() => _MoveTurretFromBlade_Init());                    

            }
            return doAction;
        }
        /// <summary>
        /// Position 2 is the target here and in MoveTurretToClearancePosition; MoveTurretForImaging
        /// uses position 1.
        /// </summary>
        private void _MoveTurretFromBlade_Init()
        {
            ExperimentDeviceProperties.TurretChanger.InPositionInvoked += TurretChanger_InPos_FromBlade_Init;
            ExperimentDeviceProperties.TurretChanger.MovePos(TurretChangerPositions.POS2);
        }
        //Callback for Turret Change In Position
        private void TurretChanger_InPos_FromBlade_Init(object sender, TurretChangerPositions e)
        {                        
            // Runs on the turret's event; homing X comes next in every case, whatever position is
            // reported.
            DetatchEvents();
            AbortTimeoutTimer();
            Init_MoveXToZero();                        
        }
        //If Montage (Move to start position of montage), else if multi-position, Move to start position
        private bool Init_MoveXYToFirstPostion() 
        {
            // Prepare runs never move XY. The lock taken here is released by AbortImmediately and
            // by CheckStatus when the run pauses, completes or aborts.
            bool doAction = ExperimentDeviceProperties.XYStage.CheckIfConnected() && !SectionInformation.isPrepare;
            if (doAction)
            {                
                ExperimentDeviceProperties.XYStage.Lock(true);
                  StatusUpdate("Moving XY to First Position");
                ExecuteFunction(() => _MoveXYToFirstPosition_Init());                    

            }
            return doAction;
        }   
        private void _MoveXYToFirstPosition_Init()
        {
            // Runs inside ExecuteFunction just after the timeout was armed, so this detach also
            // clears it; the move to the first XY position therefore has no timeout.
            DetatchEvents();
            ExperimentDeviceProperties.XYStage.XYinPosition += XY_InPos_FirstPosition_Init;

            // Still uses the stage's stored position, Montage the first montage point, and both
            // multi-position modes the first profile's start position. NotInUse calls the
            // in-position callback directly.
            switch (ImagePropertiesArray.ApplicationSetup.Experiment.XYMode)
            {
                case ExperimentProperties.Experiment.XYMode.Still:
                    ExperimentDeviceProperties.XYStage.Move(ExperimentDeviceProperties.XYStage.StillPositon);
                    break;
                case ExperimentProperties.Experiment.XYMode.Montage:
                    ExperimentDeviceProperties.XYStage.Move(ExperimentDeviceProperties.XYStage.MontageSequenceProperties.GetPositionPoints(0));
                    break;
                case ExperimentProperties.Experiment.XYMode.MultiPosition:
                    ExperimentDeviceProperties.XYStage.Move(ImagePropertiesArray.ImageProps[0].XYStageImageProperties.StartPostion);
                    break;
                case ExperimentProperties.Experiment.XYMode.MultiPositionMontage:
                    ExperimentDeviceProperties.XYStage.Move(ImagePropertiesArray.ImageProps[0].XYStageImageProperties.StartPostion);
                    break;
                case ExperimentProperties.Experiment.XYMode.NotInUse:
                    DetatchEvents();
                    XY_InPos_FirstPosition_Init();
                    break;
            }
        }
        //Callback for X,Y In Position
        private void XY_InPos_FirstPosition_Init()
        {
            // Continues with Z encoder initialisation once XY has settled at its first position.
            DetatchEvents();
            AbortTimeoutTimer();
            Init_ZEncoder();
        }
        //Initialises Z Encoder if connected, else moves Z Stage for the first cut
        private bool Init_ZEncoder()
        {
            // The current Z is both the start and the base for cutting; MoveZStageBeforeCut adds
            // one step to the cut position per section.
            SectionInformation.ZCurrentCutPositionMM = ExperimentDeviceProperties.ZStage.Properties.RealPosition;
            SectionInformation.ZCurrentCutPositionSteps = ExperimentDeviceProperties.ZStage.Properties.StepPosition;

            SectionInformation.ZStartPositionMM = ExperimentDeviceProperties.ZStage.Properties.RealPosition;
            SectionInformation.ZStartPositionSteps = ExperimentDeviceProperties.ZStage.Properties.StepPosition;

            // With an encoder the next step waits for its measurement callback; without one the
            // cut move or encoder-reading step starts immediately, and the average is zero until
            // the first reading.
            bool doAction = ExperimentDeviceProperties.ZEncoder.CheckIfConnected();

            if (doAction)
            {
                ExecuteFunction(() => _InitialiseZEncoder());
            }
            else
            {
                if (SkipInitialMovement == false)
                {                    
                    MoveZStageBeforeCut();
                }
                else
                {                    
                    GetZEncoderPosition();
                }
                SectionInformation.ZEncoderAvgStep = 0;
            }
            return doAction;
        }
        private void _InitialiseZEncoder()
        {
            StatusUpdate("Initialising Z Encoder");
            ExperimentDeviceProperties.ZEncoder.encoderUpdate += ZEncoder_encoderInitUpdate;

            // Errors from the measurement request are only written to the console, so no callback
            // follows; the armed timeout, if any, is then the only thing that ends the wait.
            try
            {
                Console.WriteLine("GETTING Z ENCODER POSITION");
                // The expected step size is passed along with the measurement request.
                ExperimentDeviceProperties.ZEncoder.TryGetMeasurement(GetStepSize());               
            }
            catch(Exception ex)
            {
                Console.WriteLine("Z ENCODER ERROR:" + ex);
            }
            
        }
        //Callback for Encoder movement
        private void ZEncoder_encoderInitUpdate()
        {
            
            // This first measurement is the baseline: later readings are measured from
            // ZEncoderPosition, and total and average start again from zero.
            DetatchEvents();
                      
            SectionInformation.ZEncoderPosition = ExperimentDeviceProperties.ZEncoder.properties.PositionMM;
            SectionInformation.ZEncoderAvgStep = 0;
            SectionInformation.ZEncoderTotal = 0;
            Console.WriteLine("Got Measurement");
            if (SkipInitialMovement == false)            
                MoveZStageBeforeCut();            
            else            
                GetZEncoderPosition();            
        }
        #endregion

        #region Experiment Loop
        //Moves Z Stage Down (Cutting Motion, -Z)
        public void MoveZStageBeforeCut()
        {

            // Advances the absolute cut position by one step, then moves Z there;
            // ZStage_ZInPosition continues with the encoder reading.
            StatusUpdate("Moving Z Stage");

            ExperimentDeviceProperties.ZStage.ZInPosition += ZStage_ZInPosition;


            decimal steps = ExperimentDeviceProperties.ZStage.GetSteps((decimal)GetStepSize() / 1000);

            //Calculates Position
            var stepSizeVal = (decimal)GetStepSize();
            // Worked example: a step size of 5 adds 0.005 to ZCurrentCutPositionMM, and the step
            // position grows by GetSteps(0.005).
            SectionInformation.ZCurrentCutPositionMM = SectionInformation.ZCurrentCutPositionMM + (stepSizeVal/1000);            
            SectionInformation.ZCurrentCutPositionSteps = SectionInformation.ZCurrentCutPositionSteps + ExperimentDeviceProperties.ZStage.GetSteps(stepSizeVal / 1000);

            //Starts Motion

            ExecuteFunction(() => ExperimentDeviceProperties.ZStage.Move((int)SectionInformation.ZCurrentCutPositionSteps, isAbsolute: true, IgnoreHeightError: false, IgnoreInPosition: ExperimentDeviceProperties.Misc.FastZ)); //Fast Z Wait Changed to silent

        }
        //Callback for Z Stage In Position
        private void ZStage_ZInPosition()
        {
            // Once Z is in position, the encoder is read or the nominal step is recorded.
            DetatchEvents();
            StatusUpdate("Z Stage In Position");
            GetZEncoderPosition();
        }

        //Gets Z Encoder Position, else Skips this stage
        public void GetZEncoderPosition()
        {
            bool doAction = ExperimentDeviceProperties.ZEncoder.CheckIfConnected();


            // The first section since start or resume only stamps the time. Later sections add the
            // last section's duration to the total and divide by AbsoluteSectiionNumber,
            // truncating to whole seconds. Example: 90 s over 3 sections gives 30 s; with
            // SectionMax 100 and SectionNumber 10, 90 sections remain, so TimeRemaining is 2700 s.
            if (AbsoluteSectiionNumber == 0)
            {
                SectionInformation.CurrentTime = DateTime.Now;
                SectionInformation.ExperimentStartTime = SectionInformation.CurrentTime;
            }
            else
            {
                SectionInformation.SectionTimeSpan = DateTime.Now - SectionInformation.CurrentTime;
                SectionInformation.CurrentTime = DateTime.Now;
                SectionInformation.ExperimentTimeSpan += SectionInformation.SectionTimeSpan;
                double seconds = SectionInformation.ExperimentTimeSpan.TotalSeconds;
                seconds = seconds / AbsoluteSectiionNumber;
                SectionInformation.AvgTime = new TimeSpan(0, 0, 0, (int)seconds, 0);

                SectionInformation.SectionsRemaining = SectionInformation.SectionMax - SectionInformation.SectionNumber;
                SectionInformation.TimeRemaining = new TimeSpan(0, 0, 0, (int)(SectionInformation.AvgTime.TotalSeconds * SectionInformation.SectionsRemaining), 0);
            }
            // With an encoder the measured distance is used; without one the nominal step divided
            // by 1000 is recorded as both the last step and the average, and the blade cycle
            // starts directly.
            if (doAction)
            {
                ExecuteFunction(() => _ReadZEncoder());                

            }
            else
            {
                SectionInformation.ZEncoderTotal += (decimal)(GetStepSize() / 1000);
                SectionInformation.ZEncoderLastMeasuredStep = GetStepSize() / 1000;                
                SectionInformation.ZEncoderPosition = ExperimentDeviceProperties.ZStage.Properties.RealPosition;
                SectionInformation.ZEncoderAvgStep = (decimal)SectionInformation.ZEncoderLastMeasuredStep;
                CycleXStage();
            }

        }
        //Callback for reading encoder values
        private void ZEncoder_encoderExperimentUpdate()
        {
            
            // The last step is the difference from the previous reading; the average divides the
            // running total by AbsoluteSectiionNumber + 1. Example: a total of 0.015 when
            // AbsoluteSectiionNumber is 2 gives an average of 0.005.
            DetatchEvents();
            try
            {
                //Calculates distance since last measurement
                SectionInformation.ZEncoderLastMeasuredStep = (double)ExperimentDeviceProperties.ZEncoder.properties.PositionMM - (double)SectionInformation.ZEncoderPosition; 
                //Total distance travelled
                SectionInformation.ZEncoderTotal += (decimal)SectionInformation.ZEncoderLastMeasuredStep;
                //Updates last position                                
                SectionInformation.ZEncoderPosition = ExperimentDeviceProperties.ZEncoder.properties.PositionMM;
                //Calculates Section Avg
                SectionInformation.ZEncoderAvgStep = SectionInformation.ZEncoderTotal / (AbsoluteSectiionNumber + 1);
                StatusUpdate("Encoder Reading Complete");
                CycleXStage();
            }
            catch(Exception ex)
            {
                // A failed calculation is reported, and CycleXStage is not called, so the section
                // stops at this point.
                ExperimentEvents.InvokeErrorUpdate("Issue Occured while reading encoder " + ex.ToString());
            }
        }
        private void _ReadZEncoder()
        {
            StatusUpdate("Reading Encoder Position");
            // The handler is attached before the request, the same order as in
            // _InitialiseZEncoder.
            ExperimentDeviceProperties.ZEncoder.encoderUpdate += ZEncoder_encoderExperimentUpdate;
            ExperimentDeviceProperties.ZEncoder.TryGetMeasurement(GetStepSize());            
        }
        //Moves Blade Back And Forth
        public void CycleXStage()
        {
            
            // One pass of the blade sequence with a 200 ms interval that returns to zero;
            // XStage_XSequenceDone continues the section.
            StatusUpdate("Moving Blade");
            ExperimentDeviceProperties.XStage.XSequenceDone += XStage_XSequenceDone;
            ExecuteFunction(() => ExperimentDeviceProperties.XStage.RunSequence(Repeat: false, intervalMs: 200, ReturntoZero: true));

        }
        //Callback for blade cycles
        private void XStage_XSequenceDone()
        {
            
            // Prepare runs only cut, so they go straight to the end of the section; experiment
            // runs go on to the optics and imaging.
            DetatchEvents();
            
            if (SectionInformation.isPrepare == false)
                PreCapture();
            else
                EndSection();

        }


        //Method to finish every section
        private void EndSection()
        {
            // AbortAtSectionEnd skips CheckStatus completely, so the complete event comes only
            // from AbortImmediately.
            if(AbortAtSectionEnd)
            {
                AbortImmediately();
            }
            else
            {
                    // For montage modes the stitcher is told this section's folders before
                    // SectionNumber is advanced, so they match the folders SavePathCreator used
                    // for its images.
                    if(ExperimentDeviceProperties.Stitcher != null && ExperimentDeviceProperties.Misc.AttemptStitch)
                    {
                        if (ImagePropertiesArray.ApplicationSetup.Experiment.XYMode == ExperimentProperties.Experiment.XYMode.Montage || ImagePropertiesArray.ApplicationSetup.Experiment.XYMode == ExperimentProperties.Experiment.XYMode.MultiPositionMontage)
                        {
                            
                            GetCurretStitchDirectory();
                        }
                    }
                // True means the run continues; false means CheckStatus has already paused,
                // completed or aborted it.
                bool status = CheckStatus();
                if (status)
                {


                    //Goes to Position 2 if compound
                    if (ExperimentDeviceProperties.TurretChanger.CheckIfConnected() && ExperimentDeviceProperties.OpticalProperties.OpticType == OpticTypes.Compound)
                    {
                        ExperimentEvents.InvokeStatusUpdate("Moving Turret To Position 2");
                        ExecuteFunction(() => MoveTurretToClearancePosition());

                    }
                    else
                    {
                        SectionInformation.ImageProfileIndex = 0;
                        SectionInformation.AbsoluteImgProfile = 0;
                        SectionInformation.AutoExposureCounter++;
                        SectionInformation.AutoPauseCounter++;
                        AbsoluteSectiionNumber++;
                        SectionInformation.SectionNumber++;
                        // Example: with SectionMax 100 and SectionNumber now 10, SectionsRemaining
                        // is 89.
                        SectionInformation.SectionsRemaining = SectionInformation.SectionMax - (SectionInformation.SectionNumber + 1);
                        ExperimentEvents.InvokeSectionUpdate("");                        
                        MoveZStageBeforeCut();

                    }
                }
            }

        }
        //Moves turret to the clearance position
        private void MoveTurretToClearancePosition()
        {
            // Handler attached before the move so its in-position event is not missed.
            ExperimentDeviceProperties.TurretChanger.InPositionInvoked += TurretChanger_InPositionInvoked;
            ExperimentDeviceProperties.TurretChanger.MovePos(TurretChangerPositions.POS2);                  
        }

        private void TurretChanger_InPositionInvoked(object sender, TurretChangerPositions e)
        {
            
            // Same counter updates as the non-turret branch of EndSection, then the next cut.
            DetatchEvents();
            SectionInformation.ImageProfileIndex = 0;
            SectionInformation.AbsoluteImgProfile = 0;
            SectionInformation.AutoExposureCounter++;
            SectionInformation.AutoPauseCounter++;
            AbsoluteSectiionNumber++;
            SectionInformation.SectionNumber++;
            SectionInformation.SectionsRemaining = SectionInformation.SectionMax - (SectionInformation.SectionNumber + 1);
            ExperimentEvents.InvokeSectionUpdate("");                        
            MoveZStageBeforeCut();
        }
        //Optical Pre-Capture
        public void PreCapture()
        {
          
            // Compound optics first move Z to the focus offset and possibly the turret; zoom
            // optics image at the cut position. Only these two types are handled here.
            switch (ExperimentDeviceProperties.OpticalProperties.OpticType)
            {
                case OpticTypes.Compound:
                    MoveZToFocus();
                    break;
                case OpticTypes.Zoom:
                    Imaging();                   
                    break;
            }
        }
        //Imaging if Optical conditions met
        private void Imaging()
        {                     
            // Called before the first shot and again after each saved image; it decides per XY
            // mode whether another shot is needed or the section ends.
            switch (ImagePropertiesArray.ApplicationSetup.Experiment.XYMode)
            {
                case ExperimentProperties.Experiment.XYMode.Still:
                    // Still: one shot per profile at the same place. When profiles run out,
                    // TimeSaveApproach reverses the list, so the next section starts with the
                    // profile just used.
                    if (SectionInformation.ImageProfileIndex < ImagePropertiesArray.ImageProps.Count()) //Still Image
                    {
                        SetImagePreCapture();
                    }
                    else
                    {        
                        if (ExperimentDeviceProperties.Misc.TimeSaveApproach)
                            ImagePropertiesArray.ImageProps.Reverse();
                        EndSection();
                    }                        
                    break;
                case ExperimentProperties.Experiment.XYMode.MultiPosition:
                    if (SectionInformation.ImageProfileIndex < ImagePropertiesArray.ImageProps.Count()) //Still Image
                    {
                        SetImagePreCapture();
                    }
                    else
                    {                        
                        if (ExperimentDeviceProperties.Misc.TimeSaveApproach)
                            ImagePropertiesArray.ImageProps.Reverse();
                        EndSection();
                    }
                    break;
                case ExperimentProperties.Experiment.XYMode.Montage:
                    // Forward pass while the index is below maxPosition, backward pass while it is
                    // at least 0. Each new position starts again from the first profile.
                    if (XYPositionIndex < ExperimentDeviceProperties.XYStage.MontageSequenceProperties.maxPosition && XYRotate == true)
                    {
                        SectionInformation.ImageProfileIndex = 0;
                        SectionInformation.AbsoluteImgProfile = 0;
                        SetXYPositionMontage();
                    }
                    else if (XYPositionIndex >= 0 && XYRotate == false)
                    {
                        SectionInformation.ImageProfileIndex = 0;
                        SectionInformation.AbsoluteImgProfile = 0;
                        SetXYPositionMontage();
                    }
                    else
                    {                     
                        SectionInformation.AbsoluteImgProfile = 0;           
                        // The index for the next section is set after EndSection returns. Example
                        // with maxPosition 4: a forward pass images 0 to 3 and stops at 4. With
                        // TimeSaveXYPatternReverse the index becomes 3 and the direction flips, so
                        // the next pass goes 3 to 0 and stops at -1, where the index is reset to 0
                        // and the direction flips back. Without the option the index is always 0
                        // and the direction stays forward.
                        EndSection();
                        if(XYRotate == true)                        
                            XYPositionIndex = ExperimentDeviceProperties.XYStage.MontageSequenceProperties.maxPosition - 1;
                        else                        
                            XYPositionIndex = 0;
                        if (ExperimentDeviceProperties.Misc.TimeSaveXYPatternReverse)
                            XYRotate = !XYRotate;
                        else
                            XYPositionIndex = 0;

                    }

                    break;
                case ExperimentProperties.Experiment.XYMode.MultiPositionMontage:                    
                    // Each profile gets its own grid. Before a profile starts, the direction is
                    // optionally flipped and the index set to its first point. Example: a 3 × 2
                    // grid has 6 points, so a backward pass starts at index 5.
                    if (SectionInformation.ImageProfileIndex < ImagePropertiesArray.ImageProps.Count())
                    {

                        if (ExperimentDeviceProperties.Misc.TimeSaveXYPatternReverse)
                            XYRotate = !XYRotate;

                        if(XYRotate == false)                        
                            XYPositionIndex = GetCurrentXYMaxPositions_MultiPositionMontage() - 1;                        
                        else
                            XYPositionIndex = 0;



                        SetImagePreCapture();
                    }
                    else
                    {
                        if (ExperimentDeviceProperties.Misc.TimeSaveApproach)
                            ImagePropertiesArray.ImageProps.Reverse();

                        // All profiles are done, so the profile indexes are reset before
                        // EndSection.
                        SectionInformation.ImageProfileIndex = 0;
                        SectionInformation.AbsoluteImgProfile = 0;
                        EndSection();
                    }
                    break;
            }

            

        }

        private int GetCurrentXYMaxPositions_MultiPositionMontage()
        {
            // Grid size of the current profile. Example: XImages 3 and YImages 2 give 6 points,
            // indexes 0 to 5.
            return (int)ImagePropertiesArray.ImageProps[SectionInformation.ImageProfileIndex].XYStageImageProperties.XImages * (int)ImagePropertiesArray.ImageProps[SectionInformation.ImageProfileIndex].XYStageImageProperties.YImages;            
        }

        private void SetXYPositionMontage()
        {
            // The status shows the position 1-based, so index 0 appears as "1".
            StatusUpdate("Moving XY To Montage Position " + (XYPositionIndex + 1).ToString());
            ExperimentDeviceProperties.XYStage.XYinPosition += XYStage_XYinPosition_Montage;
            // Uses the montage sequence's stored points rather than recomputing a grid; only
            // MultiPositionMontage recomputes them per profile.
            ExecuteFunction(() => ExperimentDeviceProperties.XYStage.Move(ExperimentDeviceProperties.XYStage.MontageSequenceProperties.GetPositionPoints(XYPositionIndex)));
        }

        //Callback for XY in position
        private void XYStage_XYinPosition_Montage()
        {
            // With a settle time, the one-shot timer waits first; the XY handler stays attached
            // and the timeout stays armed until the timer's handler detaches.
            if (ImagePropertiesArray.ApplicationSetup.Experiment.XYSettleTime == 0)
            {
                DetatchEvents();
                SetMontageProfile();
            }
            else
            {
                // System.Timers.Timer raises Elapsed on a thread-pool thread, so the rest of the
                // chain continues on that thread.
                System.Timers.Timer xySettleTimer = new System.Timers.Timer(ImagePropertiesArray.ApplicationSetup.Experiment.XYSettleTime);
                xySettleTimer.Elapsed += Timer_XYSettleMontage;
                xySettleTimer.AutoReset = false;
                xySettleTimer.Enabled = true;
                xySettleTimer.Start();
            }
        }

        private void Timer_XYSettleMontage(object sender, ElapsedEventArgs e)
        {
            DetatchEvents();
            SetMontageProfile();
        }

        /// <summary>
        /// Montage profile step; the actual setup is the shared SetImagePreCapture.
        /// </summary>
        private void SetMontageProfile()
        {
            SetImagePreCapture();
        }

        private void SetImagePreCapture()
        {

            // The profile is read by index, so ImageProfileIndex must point inside the list when
            // this runs.
            ImageProperties imageProperties = ImagePropertiesArray.ImageProps[SectionInformation.ImageProfileIndex];

            UpdateImageProfileSectionInfo();

            StatusUpdate("Setting Illumination");

            // Set Focus offset
            if (ExperimentDeviceProperties.OptoFocus.CheckIfConnected())            
                ExperimentDeviceProperties.OptoFocus.Move(imageProperties.FocusValue);            

            // Lights are switched here for every mode except MultiPositionMontage, where TakeImage
            // switches them at each grid point.
            if (ExperimentDeviceProperties.GPIOControl.CheckIfConnected())
            {
                //Turn On Light Source;
                if (ImagePropertiesArray.ApplicationSetup.Experiment.XYMode != ExperimentProperties.Experiment.XYMode.MultiPositionMontage) // Light source set in TakeImage for MultiPositionMontage
                {
                    ExperimentDeviceProperties.GPIOControl.TogglePorts(
                        imageProperties.lightProperties.Light1,
                        imageProperties.lightProperties.Light2,
                        imageProperties.lightProperties.Light3,
                        imageProperties.lightProperties.Light4,
                        imageProperties.lightProperties.Light5,
                        imageProperties.lightProperties.Light6,
                        imageProperties.lightProperties.Light7,
                        imageProperties.lightProperties.Light8,
                        imageProperties.lightProperties.Light1Int,
                        imageProperties.lightProperties.Light2Int,
                        imageProperties.lightProperties.Light3Int,
                        imageProperties.lightProperties.Light4Int,
                        imageProperties.lightProperties.Light5Int,
                        imageProperties.lightProperties.Light6Int,
                        imageProperties.lightProperties.Light7Int,
                        imageProperties.lightProperties.Light8Int
                        );
                }

            }

            // With a filter check, the filter is moved after any XY move; without one, the shot
            // follows XY, a wait or nothing.
            if (ExperimentDeviceProperties.FilterController.CheckIfConnected() && ImagePropertiesArray.ApplicationSetup.Experiment.CheckFilterDuringRun)
            {
                //Updates light intensity if XY moves
                if (ImagePropertiesArray.ApplicationSetup.Experiment.XYMode == ExperimentProperties.Experiment.XYMode.MultiPosition)
                {
                    StatusUpdate("Moving XY for Imaging " + imageProperties.imgName);
                    ExperimentDeviceProperties.XYStage.XYinPosition += XYStage_XYinPosition_MultiPosition;

                    ExecuteFunction(() => ExperimentDeviceProperties.XYStage.Move(imageProperties.XYStageImageProperties.Positions));
                }
                //Updates light intensity if XY moves
                else if(ImagePropertiesArray.ApplicationSetup.Experiment.XYMode == ExperimentProperties.Experiment.XYMode.MultiPositionMontage)
                {
                    StatusUpdate("Moving XY for Imaging " + imageProperties.imgName);
                    // The grid is recalculated from this profile's X and Y counts, step sizes and
                    // start, because each profile can have its own grid; GetPositionPoints needs
                    // this first.
                    ExperimentDeviceProperties.XYStage.MontageSequenceProperties.CalculatePositions((int)imageProperties.XYStageImageProperties.XImages, (int)imageProperties.XYStageImageProperties.YImages, new decimal[] { imageProperties.XYStageImageProperties.StepSizeX, imageProperties.XYStageImageProperties.StepSizeY }, imageProperties.XYStageImageProperties.StartPostion);
                    ExperimentDeviceProperties.XYStage.XYinPosition += XYStage_XYinPosition_MultiPosition;

                    ExecuteFunction(() => ExperimentDeviceProperties.XYStage.Move(ExperimentDeviceProperties.XYStage.MontageSequenceProperties.GetPositionPoints(XYPositionIndex)));
                }
                else
                {
                    StatusUpdate("Moving Filter to Position for Imaging " + imageProperties.imgName);
                    //Updates if multiposition via virtual filter wheel and/or does not update if XY movement
                    ExperimentDeviceProperties.FilterController.filterInPosition += FilterController_filterInPosition;
                    // Both filter indexes are cast to the filter hardware's move values;
                    // FilterController_filterInPosition continues once the filter reports in
                    // position.
                    ExecuteFunction(() => ExperimentDeviceProperties.FilterController.Move((HighLevelDeviceControl.FilterHardware.MoveEnum)imageProperties.filterIndex, (HighLevelDeviceControl.FilterHardware.MoveEnum)imageProperties.filterIndex2));
                }

                
            }
            else
            {
                //Updates light intensity if XY moves
                if (ImagePropertiesArray.ApplicationSetup.Experiment.XYMode == ExperimentProperties.Experiment.XYMode.MultiPositionMontage)
                {
                    StatusUpdate("Moving XY for Imaging " + imageProperties.imgName);
                    // Same grid setup as in the filter branch; XYStage_XYinPosition_MultiPosition
                    // then goes straight to the shot or a settle delay.
                    ExperimentDeviceProperties.XYStage.MontageSequenceProperties.CalculatePositions((int)imageProperties.XYStageImageProperties.XImages, (int)imageProperties.XYStageImageProperties.YImages, new decimal[] { imageProperties.XYStageImageProperties.StepSizeX, imageProperties.XYStageImageProperties.StepSizeY }, imageProperties.XYStageImageProperties.StartPostion);
                    ExperimentDeviceProperties.XYStage.XYinPosition += XYStage_XYinPosition_MultiPosition;
                    ExecuteFunction(() => ExperimentDeviceProperties.XYStage.Move(ExperimentDeviceProperties.XYStage.MontageSequenceProperties.GetPositionPoints(XYPositionIndex)));
                }
                else if (ImagePropertiesArray.ApplicationSetup.Experiment.XYMode == ExperimentProperties.Experiment.XYMode.Montage)
                    FilterController_filterInPosition(); //DEPRECATED
                else if (ImagePropertiesArray.ApplicationSetup.Experiment.XYMode == ExperimentProperties.Experiment.XYMode.MultiPosition)
                {
                    // MultiPosition moves to the profile's own stored positions instead of a
                    // computed grid.
                    StatusUpdate("Moving XY for Imaging " + imageProperties.imgName);
                    ExperimentDeviceProperties.XYStage.XYinPosition += XYStage_XYinPosition_MultiPosition;
                    ExecuteFunction(() => ExperimentDeviceProperties.XYStage.Move(imageProperties.XYStageImageProperties.Positions));
                }
                else
                {
                    //Wait Interval Before Shot
                    if (ExperimentDeviceProperties.Misc.WaitIntervalPreCaptureNoPeripherals != 0)
                    {
                        // Used when no motion device is involved: a fixed wait before the shot,
                        // then the same capture entry point as after a filter move.
                        StatusUpdate("Waiting " + ExperimentDeviceProperties.Misc.WaitIntervalPreCaptureNoPeripherals.ToString() + " ms...");
                        System.Timers.Timer preCaptureWaitTimer = new System.Timers.Timer();
                        preCaptureWaitTimer.Interval = ExperimentDeviceProperties.Misc.WaitIntervalPreCaptureNoPeripherals;
                        preCaptureWaitTimer.Elapsed += Timer_InPositon;
                        preCaptureWaitTimer.AutoReset = false;
                        preCaptureWaitTimer.Enabled = true;
                        preCaptureWaitTimer.Start();

                    }
                    else
                    {                        
                        // No wait is configured, so the shot starts immediately.
                        FilterController_filterInPosition();
                    }
                }
                
            }
        }

        //Final In Position Callback for XY
        private void XYStage_XYinPosition_MultiPosition()
        {
            // Detaching first also clears the timeout, so settle delays and the direct filter call
            // run without it until the next ExecuteFunction.
            DetatchEvents();
            if (ExperimentDeviceProperties.FilterController.CheckIfConnected() && ImagePropertiesArray.ApplicationSetup.Experiment.CheckFilterDuringRun)
            {
                // Settle timer followed by the filter move in XY_InPosition, or the filter move at
                // once when the settle time is zero.
                if (ImagePropertiesArray.ApplicationSetup.Experiment.XYSettleTime != 0)
                {
                    StatusUpdate("Settling XY");
                    System.Timers.Timer xySettleTimer = new System.Timers.Timer();
                    xySettleTimer.Interval = ImagePropertiesArray.ApplicationSetup.Experiment.XYSettleTime;
                    xySettleTimer.Elapsed += XY_InPosition;
                    xySettleTimer.AutoReset = false;
                    xySettleTimer.Enabled = true;
                    xySettleTimer.Start();
                }
                else
                {
                    //Instant Filter Wheel                    
                    ImageProperties imageProperties = ImagePropertiesArray.ImageProps[SectionInformation.ImageProfileIndex];
                    // Attached before the move so the in-position event reaches the capture step.
                    ExperimentDeviceProperties.FilterController.filterInPosition += FilterController_filterInPosition;
                    ExecuteFunction(() => ExperimentDeviceProperties.FilterController.Move((HighLevelDeviceControl.FilterHardware.MoveEnum)imageProperties.filterIndex, (HighLevelDeviceControl.FilterHardware.MoveEnum)imageProperties.filterIndex2));
                }
            }
            else
            {
                // Without the filter check, the shot follows after the settle time or at once.
                if (ImagePropertiesArray.ApplicationSetup.Experiment.XYSettleTime != 0)
                {
                    StatusUpdate("Settling XY");
                    System.Timers.Timer xySettleTimer = new System.Timers.Timer();
                    xySettleTimer.Interval = ImagePropertiesArray.ApplicationSetup.Experiment.XYSettleTime;
                    xySettleTimer.Elapsed += XY_InPosition_No_Filter;
                    xySettleTimer.AutoReset = false;
                    xySettleTimer.Enabled = true;
                    xySettleTimer.Start();
                }
                else
                {
                    FilterController_filterInPosition();
                }
                
            }


        }

        //Final In Position Callback for XY NO FILTER (DEPRECATED)
        private void XY_InPosition_No_Filter(object sender, ElapsedEventArgs e)
        {

            // Timer handler that goes on to the shot once the settle time has elapsed.
            FilterController_filterInPosition();


        }

        //Final In Position Callback for XY filter
        private void XY_InPosition(object sender, ElapsedEventArgs e)
        {

            // Runs on the timer's thread after settling; it reads the current profile again for
            // its filter indexes.
            ImageProperties imageProperties = ImagePropertiesArray.ImageProps[SectionInformation.ImageProfileIndex];
            ExperimentDeviceProperties.FilterController.filterInPosition += FilterController_filterInPosition;
            StatusUpdate("Moving filter to position");
            ExecuteFunction(() => ExperimentDeviceProperties.FilterController.Move((HighLevelDeviceControl.FilterHardware.MoveEnum)imageProperties.filterIndex, (HighLevelDeviceControl.FilterHardware.MoveEnum)imageProperties.filterIndex2));            
        }
        //Wait interval if no XY, Z, or filter connected (Used if using different device for motion control)
        private void Timer_InPositon(object sender, ElapsedEventArgs e)
        {
            // End of the pre-capture wait configured for setups without peripherals.
            FilterController_filterInPosition();
        }

        //Call used to take shot after filter is set
        private void FilterController_filterInPosition()
        {
            // Single entry to the shot. The image-saved handler is attached before TakeImage runs
            // under ExecuteFunction, so the timeout covers the capture until the save event
            // arrives.
            DetatchEvents();
            StatusUpdate("Filter in position");
            ExperimentDeviceProperties.Camera.Events.ImageSavedEvent += Events_ImageSavedEvent;
            ExecuteFunction(() => TakeImage());
        }

        //Callback for Image Saved
        private void ImageSavedEvent()
        {


            // A force abort during capture or the after-shot wait ends the chain here. Lights are
            // switched off after every shot, and the mode then decides the next shot.
            if (CheckForceAborted() == false)
            {
                ExperimentDeviceProperties.GPIOControl.TogglePortsOff();
                //Increment Image Profile            
                if (ImagePropertiesArray.ApplicationSetup.Experiment.XYMode == ExperimentProperties.Experiment.XYMode.Montage)
                {


                    // Montage runs every profile at one position before moving. Example with 2
                    // profiles: profile 0, then profile 1, then the index moves one step in the
                    // current direction and Imaging picks the next position or ends the section.
                    if (SectionInformation.ImageProfileIndex < ImagePropertiesArray.ImageProps.Count() - 1)
                    {
                        SectionInformation.ImageProfileIndex++;
                        SectionInformation.AbsoluteImgProfile++;
                        SetMontageProfile();
                    }
                    else
                    {                        
                        if (ExperimentDeviceProperties.Misc.TimeSaveApproach)
                            ImagePropertiesArray.ImageProps.Reverse();
                        SectionInformation.ImageProfileIndex = 0;
                        SectionInformation.AbsoluteImgProfile = 0;

                        if (XYRotate == true)
                            XYPositionIndex++;
                        else
                            XYPositionIndex--;
                        Imaging();


                    }
                }
                else if(ImagePropertiesArray.ApplicationSetup.Experiment.XYMode == ExperimentProperties.Experiment.XYMode.MultiPositionMontage)
                {
                    StatusUpdate("Image Saved");

                    // MultiPositionMontage runs every grid point for one profile before the next
                    // profile. Example with a 6-point forward grid: points 0 to 5 are shot, then
                    // the profile index goes up and Imaging sets up the next grid.
                    if (XYPositionIndex < GetCurrentXYMaxPositions_MultiPositionMontage() - 1 && XYRotate == true)
                    {
                        XYPositionIndex++;

                        StatusUpdate("Moving XY to Position " + (XYPositionIndex + 1).ToString());

                        ExecuteFunction(() => MoveXYNextPosition_MultiPositionScanning());
                    }
                    else if (XYPositionIndex > 0 && XYRotate == false)
                    {
                        XYPositionIndex--;
                        StatusUpdate("Moving XY to Position " + (XYPositionIndex + 1).ToString());
                        ExecuteFunction(() => MoveXYNextPosition_MultiPositionScanning());
                    }
                    else
                    {
                        SectionInformation.ImageProfileIndex += 1;
                        SectionInformation.AbsoluteImgProfile += 1;
                        Imaging();
                    }
                }
                else
                {

                    // Still and MultiPosition move on to the next profile; Imaging ends the
                    // section when the index passes the last one.
                    StatusUpdate("Image Saved");
                    SectionInformation.ImageProfileIndex += 1;
                    SectionInformation.AbsoluteImgProfile += 1;
                    Imaging();


                }
            }
                
        }

        private void MoveXYNextPosition_MultiPositionScanning()
        {
            // Moves to the next point of the grid calculated for the current profile in
            // SetImagePreCapture.
            ExperimentDeviceProperties.XYStage.XYinPosition += XYStage_XYinPosition_Multi;
            ExperimentDeviceProperties.XYStage.Move(ExperimentDeviceProperties.XYStage.MontageSequenceProperties.GetPositionPoints(XYPositionIndex));
        }

        private void XYStage_XYinPosition_Multi()
        {
            // Within one profile's grid only XY moves between shots: lights are set again by
            // TakeImage, and the filter is not touched.
            if (ImagePropertiesArray.ApplicationSetup.Experiment.XYSettleTime == 0)
            {
                DetatchEvents();
                ExperimentDeviceProperties.Camera.Events.ImageSavedEvent += Events_ImageSavedEvent;
                
                TakeImage();
            }
            else
            {
                
                System.Timers.Timer xySettleTimer = new System.Timers.Timer(ImagePropertiesArray.ApplicationSetup.Experiment.XYSettleTime);

                xySettleTimer.AutoReset = false;

                xySettleTimer.Elapsed += Timer_XYSettleMulti;
                xySettleTimer.Enabled = true;
                xySettleTimer.Start();
            }
        }
        private void Timer_XYSettleMulti(object sender, ElapsedEventArgs e)
        {
            // Same as the zero-settle branch, but on the timer's thread once the settle time has
            // elapsed.
            DetatchEvents();
            ExperimentDeviceProperties.Camera.Events.ImageSavedEvent += Events_ImageSavedEvent;
            TakeImage();
        }

        private void Events_ImageSavedEvent(object sender, string e)
        {
            // Detaching first means a second save event from the camera cannot start the next step
            // twice; it also clears the timeout for the wait below.
            DetatchEvents();

            // With a wait configured, ImageSavedEvent runs from the one-shot timer on a
            // thread-pool thread.
            if (ExperimentDeviceProperties.Misc.AfterShotWaitTime == 0)
            {                
                ImageSavedEvent();
            }
            else
            {
                StatusUpdate("Waiting after shot " + ExperimentDeviceProperties.Misc.AfterShotWaitTime.ToString() + " ms...");
                System.Timers.Timer afterShotTimer = new System.Timers.Timer(ExperimentDeviceProperties.Misc.AfterShotWaitTime);             
                afterShotTimer.Elapsed += AfterShotWaitTimer;
                afterShotTimer.AutoReset = false;
                afterShotTimer.Start();
            }
        }
        private void AfterShotWaitTimer(object sender, ElapsedEventArgs e)
        {
            ImageSavedEvent();
        }


        //Shots image after auto expose if required

        private void TakeImage()
        {
            //For Multi Position Scan Images Need to toggle GPIO at XY Position for each shot
            if(ImagePropertiesArray.ApplicationSetup.Experiment.XYMode == ExperimentProperties.Experiment.XYMode.MultiPositionMontage)
            {   
                // In this mode the lights are set per grid point, not once per profile in
                // SetImagePreCapture.
                ImageProperties imageProperties = ImagePropertiesArray.ImageProps[SectionInformation.ImageProfileIndex];
                ExperimentDeviceProperties.GPIOControl.TogglePorts(
                    imageProperties.lightProperties.Light1,
                    imageProperties.lightProperties.Light2,
                    imageProperties.lightProperties.Light3,
                    imageProperties.lightProperties.Light4,
                    imageProperties.lightProperties.Light5,
                    imageProperties.lightProperties.Light6,
                    imageProperties.lightProperties.Light7,
                    imageProperties.lightProperties.Light8,
                    imageProperties.lightProperties.Light1Int,
                    imageProperties.lightProperties.Light2Int,
                    imageProperties.lightProperties.Light3Int,
                    imageProperties.lightProperties.Light4Int,
                    imageProperties.lightProperties.Light5Int,
                    imageProperties.lightProperties.Light6Int,
                    imageProperties.lightProperties.Light7Int,
                    imageProperties.lightProperties.Light8Int
                    );
            }
            // Auto-exposure is considered only when one of the AE options is on; in Montage it is
            // considered only at position 0, so all montage tiles share one exposure.
            if ((ImagePropertiesArray.ApplicationSetup.Experiment.UseSingleAutoExposure || ImagePropertiesArray.ApplicationSetup.Experiment.UseAE) && (XYPositionIndex == 0 || ImagePropertiesArray.ApplicationSetup.Experiment.XYMode != ExperimentProperties.Experiment.XYMode.Montage)) //Exposure only once for montage
            {
                // If neither branch below starts an exposure, this handler stays attached until
                // the next DetatchEvents, and the shot is taken directly.
                ExperimentDeviceProperties.Camera.Events.AECompleteEvent += Events_AECompleteEvent;
                bool aeCompleting = false;
                // AutoExposureCounter goes up once per section in EndSection. When it reaches
                // SectionsPerAE, exposure runs and the counter returns to 0. Example with
                // SectionsPerAE 5: the first shot of the fifth section exposes, and later profiles
                // in that section see 0 and do not.
                if (SectionInformation.AutoExposureCounter == ImagePropertiesArray.ApplicationSetup.Experiment.SectionsPerAE && ImagePropertiesArray.ApplicationSetup.Experiment.UseAE)
                {
                    
                    StatusUpdate("Auto Exposing");
                    // The maximum exposure is scaled by 1,000,000 and cast to uint; FramesPerAE,
                    // the literal 99 and the gain limit are passed unchanged.
                    ExperimentDeviceProperties.Camera.AutoExposeWrap(ImagePropertiesArray.ApplicationSetup.Experiment.FramesPerAE, 99, (uint)(ImagePropertiesArray.ApplicationSetup.Experiment.MaxAEExposure * 1000000), ImagePropertiesArray.ApplicationSetup.Experiment.MaxAEGainExposure);
                    aeCompleting = true;
                    SectionInformation.AutoExposureCounter = 0;
                }
                else if (ImagePropertiesArray.ApplicationSetup.Experiment.SingleAutoExposureSection == SectionInformation.SectionNumber && ImagePropertiesArray.ApplicationSetup.Experiment.UseSingleAutoExposure && aeCompleting == false)
                {
                    
                    StatusUpdate("Auto Exposing");
                    ExperimentDeviceProperties.Camera.AutoExposeWrap(ImagePropertiesArray.ApplicationSetup.Experiment.SingleAutoExposureFrames, 99, (uint)(ImagePropertiesArray.ApplicationSetup.Experiment.MaxAEExposure * 1000000), ImagePropertiesArray.ApplicationSetup.Experiment.MaxAEGainExposure);
                }
                else if(aeCompleting == false)
                    CaptureAndSave();
                else
                {

                }
            }
            else
                CaptureAndSave();


        }
        

        private void Events_AECompleteEvent(object sender, bool e)
        {
            // Removes itself at once, so a later AE completion cannot start a second capture.
            ExperimentDeviceProperties.Camera.Events.AECompleteEvent -= Events_AECompleteEvent;
            ExperimentDeviceProperties.Camera.UpdateCameraActualValues();
            double expProperty = ImagePropertiesArray.ImageProps[SectionInformation.ImageProfileIndex].camProperties.CameraExposureTime * 1000000;
            Console.WriteLine("EXPOSURE ->" + expProperty.ToString() +"ms ACC EXPOSURE ->" + ExperimentDeviceProperties.Camera.GenericCameraProperties.ActualVals.ExposureTime.ToString());
            double diff = expProperty - ExperimentDeviceProperties.Camera.GenericCameraProperties.ActualVals.ExposureTime;            
            // The camera's actual exposure, divided by 1,000,000, and its gain are written into
            // the run's copy of the profile, so later shots of this profile use the auto-exposure
            // result. Example: an actual value of 20000 is stored as 0.02.
            ImagePropertiesArray.ImageProps[SectionInformation.ImageProfileIndex].camProperties.CameraExposureTime = ExperimentDeviceProperties.Camera.GenericCameraProperties.ActualVals.ExposureTime / 1000000;
            ImagePropertiesArray.ImageProps[SectionInformation.ImageProfileIndex].camProperties.CameraGain = ExperimentDeviceProperties.Camera.GenericCameraProperties.ActualVals.Gain;
            CaptureAndSave();
        }

        private void Capture()
        {
            StatusUpdate("Taking Image " + ImagePropertiesArray.ImageProps[SectionInformation.ImageProfileIndex].imgName);
            ImageSaveCredentials imageSaveCredentials = new ImageSaveCredentials();
            CameraImageProperties cameraImageProperties = ImagePropertiesArray.ImageProps[SectionInformation.ImageProfileIndex].camProperties;
            // The profile's exposure is stored in units that are multiplied by 1,000,000 for the
            // camera. Montage adds per-position compensation from StitchingParameters, indexed by
            // XYPositionIndex, so that list needs an entry for every montage position.
            if (ImagePropertiesArray.ApplicationSetup.Experiment.XYMode != ExperimentProperties.Experiment.XYMode.Montage)
            {
                imageSaveCredentials.Exposure = cameraImageProperties.CameraExposureTime * 1000000;
                imageSaveCredentials.Gain = cameraImageProperties.CameraGain;
            }
            else
            {
                

                StitchingParameters stitchingParameters = ImagePropertiesArray.ApplicationSetup.Experiment.StitchingParameters[XYPositionIndex];
                double comp = stitchingParameters.ExposureCompensation * 1000000;//Increase/Decrease this
                double org = cameraImageProperties.CameraExposureTime * 1000000;
                // Example: 0.01 plus a compensation of 0.002 gives 12000 after scaling, which is
                // then truncated to an int.
                double exposure = comp + org;

                imageSaveCredentials.Exposure = (int)exposure;

                imageSaveCredentials.Gain = cameraImageProperties.CameraGain + stitchingParameters.GainCompensation;

                

                // Focus compensation is applied only when an OptoFocus device is present and
                // reports itself connected; the nested checks avoid null devices or properties.
                if (ExperimentDeviceProperties.OptoFocus != null)
                    if(ExperimentDeviceProperties.OptoFocus.Properties != null)
                        if (ExperimentDeviceProperties.OptoFocus.Properties.isConnected)                        
                            ExperimentDeviceProperties.OptoFocus.Move(ImagePropertiesArray.ImageProps[SectionInformation.ImageProfileIndex].FocusValue + stitchingParameters.FocusCompensation);



            }
            imageSaveCredentials.Note = "Step size =";
            imageSaveCredentials.BlackPoint = cameraImageProperties.BlackBalance;
            imageSaveCredentials.Channel = (Enums.Channel)cameraImageProperties.CameraFilter;
            imageSaveCredentials.Mode = (uint)cameraImageProperties.ModeIndex;
            imageSaveCredentials.PixelsPerMicron = GetResolutionPixelsPerUm();
            // WhiteBalanceRGB is read as red, green, blue at indexes 0, 1 and 2.
            imageSaveCredentials.WBBlue = cameraImageProperties.WhiteBalanceRGB[2];
            imageSaveCredentials.WBRed = cameraImageProperties.WhiteBalanceRGB[0];
            imageSaveCredentials.WBGreen = cameraImageProperties.WhiteBalanceRGB[1];
            imageSaveCredentials.FileFormat = (Enums.SaveType)ImagePropertiesArray.ApplicationSetup.Experiment.FileFormat;
            imageSaveCredentials.Resolution = cameraImageProperties.ResolutionIndexShot;
            imageSaveCredentials.Contrast = cameraImageProperties.CameraContrast;
            imageSaveCredentials.Sharpness = cameraImageProperties.CameraSharpness;
            imageSaveCredentials.InvertImage = cameraImageProperties.InvertImage;
            imageSaveCredentials.NoiseReduction = cameraImageProperties.NoiseReduction;
            // SavePathCreator also creates the target folder; the path has no extension, and the
            // camera's FileFormat is added when the image is recorded below.
            imageSaveCredentials.SavePath = SavePathCreator();
            try
            {
                // The image is recorded before the shot is requested. If the camera call throws,
                // the error is reported and no save event follows, so only the timeout ends the
                // wait.
                CurrentImageInformation.AddImage(imageSaveCredentials.SavePath + "." + imageSaveCredentials.FileFormat.ToString(), ImagePropertiesArray.ImageProps[SectionInformation.ImageProfileIndex].imgName);
                ExperimentDeviceProperties.Camera.ShotSaveWrap(imageSaveCredentials);
            }
            catch (Exception ex)
            {
                ExperimentEvents.InvokeErrorUpdate("Error while completing " + SectionInformation.CurrentStatus + " :" + ex.ToString());
            }
        }


        private void CaptureAndSave()
        {

            // With a wait configured, Capture runs from the one-shot timer on a thread-pool
            // thread.
            if (ExperimentDeviceProperties.Misc.BeforeShotWaitTime == 0)
            {
                StatusUpdate("Taking Image " + ImagePropertiesArray.ImageProps[SectionInformation.ImageProfileIndex].imgName);
                Capture();
            }
            else
            {
                StatusUpdate("Waiting before shot " + ImagePropertiesArray.ImageProps[SectionInformation.ImageProfileIndex].imgName + " for " + ExperimentDeviceProperties.Misc.BeforeShotWaitTime.ToString() + " ms...");
                System.Timers.Timer beforeShotTimer = new System.Timers.Timer(ExperimentDeviceProperties.Misc.BeforeShotWaitTime);
                beforeShotTimer.AutoReset = false;
                beforeShotTimer.Elapsed += BeforeShotTimerElapsed;
                beforeShotTimer.Enabled = true;
                beforeShotTimer.Start();
            }

        }

        private void BeforeShotTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Timer handler that takes the shot after the pre-shot delay.
            Capture();
        }


        //Gets Resolution from Camera
        public double GetResolutionPixelsPerUm()
        {
            double[] output = new double[2];
            ImageProperties imageProperties = ImagePropertiesArray.ImageProps[SectionInformation.ImageProfileIndex];

            double outputs = 0.0;
            // Looks up the calibration for the profile's shot resolution. TryGetValue leaves the
            // value at 0.0 when there is none, so images are then saved with 0 pixels per micron.
            bool found = imageProperties.camProperties.CalibratedResolutionIndex.TryGetValue(imageProperties.camProperties.ShotResolution, out outputs);
            return outputs;

        }


        public void MoveZToFocus() //DEPRECATED
        {
            // A zero offset needs no move, so the callback is called directly.
            if (!(ExperimentDeviceProperties.OpticalProperties.ZOffsets == 0))
            {
                StatusUpdate("Moving Z To Focus");
                ExperimentDeviceProperties.ZStage.ZInPosition += ZStage_ZInFocusPosition;
                // The focus target is the current cut position plus the offset in both mm and
                // steps. Example: a cut at 10000 steps and an offset of 200 steps gives an
                // absolute move to 10200.
                SectionInformation.ZCurrentFocusPositionMM = SectionInformation.ZCurrentCutPositionMM + (decimal)ExperimentDeviceProperties.OpticalProperties.ZOffsets;
                SectionInformation.ZCurrentFocusPositionSteps = SectionInformation.ZCurrentCutPositionSteps + ExperimentDeviceProperties.ZStage.GetSteps((decimal)ExperimentDeviceProperties.OpticalProperties.ZOffsets);
                ExecuteFunction(() => ExperimentDeviceProperties.ZStage.Move((int)SectionInformation.ZCurrentFocusPositionSteps, isAbsolute: true, IgnoreHeightError: false, IgnoreInPosition: ExperimentDeviceProperties.Misc.FastZ));//Fast Z Wait Changed to silent

            }
            else
            {
                //No Movement Needed
                ZStage_ZInFocusPosition();
            }
        }
        private void ZStage_ZInFocusPosition()
        {
            DetatchEvents();
            // With a turret, it goes to position 1 for imaging first; otherwise imaging starts at
            // once.
            if (ExperimentDeviceProperties.TurretChanger.CheckIfConnected())
            {
                MoveTurretForImaging();
            }
            else
            {
                Imaging();
            }
        }

        private void TurretChanger_InPositionForImaging(object sender, TurretChangerPositions e)
        {
            // Turret at position 1, so the imaging step can start.
            DetatchEvents();
            Imaging();
        }

        private void MoveTurretForImaging()
        {
            StatusUpdate("Moving Turret For Imaging");
            ExperimentDeviceProperties.TurretChanger.InPositionInvoked += TurretChanger_InPositionForImaging;
            // Handler attached before the move so the in-position event is not missed.
            ExperimentDeviceProperties.TurretChanger.MovePos(TurretChangerPositions.POS1);

        }
        #endregion

        #region Utility
        public bool CheckForceAborted()
        {
            // Checked by ImageSavedEvent so an after-shot timer that is already running does not
            // continue a force-aborted run.
            return ForceAbortRequested;
        }
        

        public void CheckIfImageArrayInverted()
        {
            // Reversals by TimeSaveApproach can leave the list backwards; when the first name no
            // longer matches the one saved at start, the order is restored. This needs distinct
            // first and last names, and a single profile never looks reversed.
            if (ImagePropertiesName != ImagePropertiesArray.ImageProps[0].imgName)
            {
                ImagePropertiesArray.ImageProps.Reverse();
                Console.WriteLine("SWAPPED");
            }
        }
        //Helper method, used to check current experiment status
        public bool CheckStatus()
        {
            // Returns true when the run continues. The auto-pause checks run first, then the
            // last-section check, then one of pause, abort or force abort acts, in that order of
            // priority.
            bool isPaused = true;
            // Periodic auto-pause. AutoPauseCounter is advanced in EndSection after this check, so
            // with AutoPauseValue 5 the counter reads 4 at the end of the fifth section and the
            // pause happens. It never fires on the last section.
            if (ImagePropertiesArray.ApplicationSetup.Experiment.AutoPauseValue - 1 == SectionInformation.AutoPauseCounter && ImagePropertiesArray.ApplicationSetup.Experiment.UseAutoPause && SectionInformation.isPrepare == false && SectionInformation.SectionNumber != GetMaxSections() - 1) // If Auto Pause is enabled for every x sections        
            {
                if (ExperimentDeviceProperties.XYStage.CheckIfConnected())
                    ExperimentDeviceProperties.XYStage.Lock(false);
                if (ExperimentDeviceProperties.ZEncoder.CheckIfConnected())
                    ExperimentDeviceProperties.ZEncoder.StartEncoderFeed();            
                    // Only the StartEncoderFeed call belongs to the if above; PauseRequested is
                    // always set in this branch.
                    PauseRequested = true;
                Paused = true;
                SectionInformation.ImageProfileIndex = 0;
                SectionInformation.AbsoluteImgProfile = 0;
                SectionInformation.AutoPauseCounter = 0;
                SectionInformation.AutoExposureCounter = 0;
                AbsoluteSectiionNumber++;
                // SectionNumber is advanced here because EndSection's own increment does not run
                // after a pause; Resume then starts with the next section.
                SectionInformation.SectionNumber = SectionInformation.SectionNumber + 1;
                SectionInformation.SectionsRemaining = SectionInformation.SectionMax - (SectionInformation.SectionNumber + 1);
                StatusUpdate("Paused");

            }
            // One-time pause after section AutoPauseValue_Once - 1, switched on only when
            // UseAutoPause_Once equals 1. It keeps AutoPauseCounter, unlike the periodic branch.
            if (ImagePropertiesArray.ApplicationSetup.Experiment.AutoPauseValue_Once - 1 == SectionInformation.SectionNumber && ImagePropertiesArray.ApplicationSetup.Experiment.UseAutoPause_Once == 1 && SectionInformation.isPrepare == false && SectionInformation.SectionNumber != GetMaxSections() - 1) // If Auto Pause is enabled once at section x
            {
                if (ExperimentDeviceProperties.XYStage.CheckIfConnected())
                    ExperimentDeviceProperties.XYStage.Lock(false);
                if (ExperimentDeviceProperties.ZEncoder.CheckIfConnected())
                    ExperimentDeviceProperties.ZEncoder.StartEncoderFeed();                
                    PauseRequested = true;
                Paused = true;
                SectionInformation.ImageProfileIndex = 0;
                SectionInformation.AbsoluteImgProfile = 0;
                SectionInformation.AutoExposureCounter = 0;
                AbsoluteSectiionNumber++;
                SectionInformation.SectionNumber = SectionInformation.SectionNumber + 1;
                SectionInformation.SectionsRemaining = SectionInformation.SectionMax - (SectionInformation.SectionNumber + 1);
                StatusUpdate("Paused");

            }

            // Sections are numbered from 0, so with a maximum of 100 the run completes after
            // section 99. Completion goes through the abort branch with AbortRequested set.
            if (SectionInformation.SectionNumber == GetMaxSections() - 1)
            {
                if (ExperimentDeviceProperties.XYStage.CheckIfConnected())
                    ExperimentDeviceProperties.XYStage.Lock(false);
                if (ExperimentDeviceProperties.ZEncoder.CheckIfConnected())
                    ExperimentDeviceProperties.ZEncoder.StartEncoderFeed();                           
                StatusUpdate("Complete");
                AbortRequested = true;

            }
            // Pause is checked first, so if a pause coincides with the last section, the pause
            // branch runs and "Paused" replaces "Complete".
            if (PauseRequested)
            {
                if (ExperimentDeviceProperties.XYStage.CheckIfConnected())
                    ExperimentDeviceProperties.XYStage.Lock(false);
                if (ExperimentDeviceProperties.ZEncoder.CheckIfConnected())
                    ExperimentDeviceProperties.ZEncoder.StartEncoderFeed();
                
                // A manual pause advances SectionNumber here; auto-pauses have already done it,
                // and a completed or aborted run is not advanced.
                if (!Paused && !AbortRequested)
                    SectionInformation.SectionNumber++;
                CheckIfImageArrayInverted();
                StatusUpdate("Paused");
                ExperimentEvents.InvokePauseUpdate(true);
                isPaused = false;
            }
            else if (AbortRequested)
            {
                // On normal completion the stitcher path is kept and the status stays "Complete";
                // an early abort clears the path and reports "Aborted".
                if (ExperimentDeviceProperties.Stitcher != null && SectionInformation.SectionNumber != GetMaxSections() - 1)
                    ExperimentDeviceProperties.Stitcher.ClearPath();
                if (ExperimentDeviceProperties.XYStage.CheckIfConnected())
                    ExperimentDeviceProperties.XYStage.Lock(false);
                if (ExperimentDeviceProperties.ZEncoder.CheckIfConnected())
                    ExperimentDeviceProperties.ZEncoder.StartEncoderFeed();
                
                CheckIfImageArrayInverted();
                if (SectionInformation.SectionNumber != GetMaxSections() - 1)
                    StatusUpdate("Aborted");
                ExperimentEvents.InvokeCompleteUpdate(false);
                isPaused = false;
            }
            else if (ForceAbortRequested)
            {
                if (ExperimentDeviceProperties.XYStage.CheckIfConnected())
                    ExperimentDeviceProperties.XYStage.Lock(false);
                if (ExperimentDeviceProperties.ZEncoder.CheckIfConnected())
                    ExperimentDeviceProperties.ZEncoder.StartEncoderFeed();
                
                CheckIfImageArrayInverted();               
                StatusUpdate("Aborted");
                ExperimentEvents.InvokeCompleteUpdate(false);
                isPaused = false;
            }
            else
            {
                isPaused = true;
            }

            // Any stop marks the run as not running, which also makes the timeout handlers do
            // nothing.
            if (isPaused == false)
                SectionInformation.isRunning = false;
            return isPaused;
        }

        /// <summary>
        /// Executes function with timeout logic and error handling is required
        /// </summary>
        /// <param name="action">Function to be invoked</param>
        public void ExecuteFunction(Action action)
        {

            // Runs one device action under the timeout. When TimerBusy is still set, because the
            // previous step did not call DetatchEvents, the action is skipped with only a console
            // message and no callback follows. An exception from the action is reported, and
            // TimerBusy and any timer stay as they were.
            try
            {
                if (TimerBusy == false)
                {
                    ActivateTimeoutTimer();
                    action();
                }
                else
                {
                    Console.WriteLine("Timer was busy...");
                }
            }
            catch (Exception ex)
            {
                ExperimentEvents.InvokeErrorUpdate("Error while completing " + SectionInformation.CurrentStatus + " :" + ex.ToString());
            }
        }
        //This method enables different timeout actions when a function is invoked
        private void ActivateTimeoutTimer()
        {
            // Abort and Retry start a one-shot timer of Timeout_ms with their own handler; None
            // only sets the busy flag, so a stalled step then waits forever.
            if (ExperimentDeviceProperties.TimeoutSettings.TimeoutType == TimeoutType.Abort)
            {
                
                TimerBusy = true;
                TimeoutTimer = new System.Timers.Timer();
                TimeoutTimer.Elapsed += TimeoutTimer_Elapsed;
                TimeoutTimer.AutoReset = false;
                TimeoutTimer.Interval = ExperimentDeviceProperties.TimeoutSettings.Timeout_ms;
                TimeoutTimer.Start();
            }
            else if (ExperimentDeviceProperties.TimeoutSettings.TimeoutType == TimeoutType.None)
            {
                TimerBusy = true;
            }
            else if (ExperimentDeviceProperties.TimeoutSettings.TimeoutType == TimeoutType.Retry)
            {
                
                TimerBusy = true;
                TimeoutTimer = new System.Timers.Timer();
                TimeoutTimer.Elapsed += TimeoutTimerRetry_Elapsed;
                TimeoutTimer.AutoReset = false;
                TimeoutTimer.Interval = ExperimentDeviceProperties.TimeoutSettings.Timeout_ms;
                TimeoutTimer.Start();
            }
        }

        /// <summary>
        /// Example with MaxRetrys 2: the first two timeouts restart the section, and the third
        /// reports an error and aborts. The count only grows during a run, so retries are counted
        /// across all sections.
        /// </summary>
        private void TimeoutTimerRetry_Elapsed(object sender, ElapsedEventArgs e)
        {
            DetatchEvents();
            if (SectionInformation.isRunning )
            {
                if (TimeoutRetrys < ExperimentDeviceProperties.TimeoutSettings.MaxRetrys)
                {                    
                    TimerBusy = false;
                    ExperimentEvents.InvokeMinorUpdate("Timeout has been elapsed using timeout retry method.");
                    // The restart message is built before the increment, so the first retry reads
                    // "0/2" in the example above.
                    RestartSection();
                    TimeoutRetrys++;
                }
                else
                {
                    SectionInformation.isRunning = false;
                    TimeoutRetrys = 0;
                    TimerBusy = false;
                    ExperimentEvents.InvokeErrorUpdate("Timeout while completing :" + SectionInformation.CurrentStatus);
                    ExperimentEvents.InvokeMinorUpdate("Timeout has been elapsed using timeout retry method.");
                    AbortImmediately();
                }
            }
        }

        /// <summary>
        /// Restarts the current section without a new cut: SectionInformation, and so SectionNumber
        /// and the Z cut position, are kept. SkipInitialMovement makes the chain go from XY and the
        /// encoder to the blade.
        /// </summary>
        private void RestartSection()
        {
            this.ExperimentEvents.InvokeStatusUpdate("Restarting Section...");
            this.ExperimentEvents.InvokeMinorUpdate("Attempting to restart section " + TimeoutRetrys.ToString() +"/"+ ExperimentDeviceProperties.TimeoutSettings.MaxRetrys.ToString());
            DetatchEvents();
            this.SkipInitialMovement = true;        
            this.Paused = this.PauseRequested = this.ForceAbortRequested = this.AbortRequested = false;
            // Copies the run's own array, so exposures already written by auto-exposure are kept.
            this.ImagePropertiesArray = ImagePropertiesArray.CreateCopy();
            this.ImagePropertiesName = ImagePropertiesArray.ImageProps[0].imgName;
            this.CurrentImageInformation = new HighLevelDeviceControl.CurrentImageInformation(this.ImagePropertiesArray.ImageProps.Count());
            this.SectionInformation.SectionMax = GetMaxSections();
            this.SectionInformation.ExpectedStepSize = GetStepSize() / 1000;
            this.SectionInformation.isRunning = true;
            this.SectionInformation.ImageProfileIndex = 0;
            this.SectionInformation.AbsoluteImgProfile = 0;
            this.XYPositionIndex = 0;
            this.XYRotate = true;


            if (!Init_MoveTurretFromBlade())
            {
                if (!Init_MoveXYToFirstPostion())
                    Init_ZEncoder();
            }
        }

        /// <summary>
        /// The old timer is stopped and dropped for a fresh, unstarted instance, so its Elapsed
        /// handler cannot fire; the busy flag is cleared for the next ExecuteFunction.
        /// </summary>
        private void AbortTimeoutTimer()
        {
            TimerBusy = false;
            TimeoutTimer.Enabled = false;
            TimeoutTimer.Stop();
            TimeoutTimer = new System.Timers.Timer();
            
        }

        /// <summary>
        /// Timeout with the abort method: handlers are removed and listeners are told the run ended
        /// with an error.
        /// </summary>
        private void TimeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            DetatchEvents();
            // After the run has stopped, a late timer does nothing.
            if (SectionInformation.isRunning)
            {
                TimerBusy = false;
                this.SectionInformation.isRunning = false;
                this.ExperimentEvents.InvokeMinorUpdate("Timeout has been elapsed using timeout abort method.");
                this.ExperimentEvents.InvokeCompleteUpdate(false);
                this.ExperimentEvents.InvokeErrorUpdate("Timeout while completing :" + SectionInformation.CurrentStatus);                
            }
        }


        private string GetCurretStitchDirectory()
        {
            string savePath = "";

            string imgName = ImagePropertiesArray.ImageProps[SectionInformation.ImageProfileIndex].imgName;
            int sectionNumber = SectionInformation.SectionNumber;

            int subsectionNumber = 0;
            string path = ImagePropertiesArray.ApplicationSetup.Experiment.Path;
            string fileExtension = ImagePropertiesArray.ApplicationSetup.Experiment.FileFormat.ToString();

            subsectionNumber = ExperimentDeviceProperties.XYStage.MontageSequenceProperties.position;

            // With one profile a single folder is registered; with several, one per profile.
            // Example: experiment "Run", section 12 gives Path\Run\Run_000012\, or
            // Path\Run\Blue\Blue_000012\ for a profile named Blue. Backslashes become the
            // platform's separator, and the returned value is the last folder built.
            if (ImagePropertiesArray.ImageProps.Count() == 1)
            {
                savePath = path + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "_" + sectionNumber.ToString().PadLeft(6, '0') + "\\";


                ExperimentDeviceProperties.Stitcher.AddFolder(new StitcherSaveProperties(savePath.Replace('\\', System.IO.Path.DirectorySeparatorChar), imgName, SectionInformation.SectionNumber));

            }
            else
            {
                for (int i = 0; i < ImagePropertiesArray.ImageProps.Count(); i++)
                {
                    imgName = ImagePropertiesArray.ImageProps[i].imgName;
                    savePath = path + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\" + imgName + "\\" + imgName + "_" + sectionNumber.ToString().PadLeft(6, '0') + "\\";

                    ExperimentDeviceProperties.Stitcher.AddFolder(new StitcherSaveProperties(savePath.Replace('\\', System.IO.Path.DirectorySeparatorChar), imgName, SectionInformation.SectionNumber));
                }
            }
            return savePath;
        }

        /// <summary>
        /// Builds the file path without extension for the current profile, section and position,
        /// and creates its folder.
        /// </summary>
        private string SavePathCreator()
        {
            string savePath = "";
            string folderPath = "";
            string imgName = ImagePropertiesArray.ImageProps[SectionInformation.ImageProfileIndex].imgName;
            int sectionNumber = SectionInformation.SectionNumber;

            int subsectionNumber = 0;
            string path = ImagePropertiesArray.ApplicationSetup.Experiment.Path;
            string fileExtension = ImagePropertiesArray.ApplicationSetup.Experiment.FileFormat.ToString();
            try
            {
                switch (ImagePropertiesArray.ApplicationSetup.Experiment.XYMode)
                {
                    // Still with one profile: Path\Run\Run_000012. With several profiles each gets
                    // its own folder: Path\Run\Blue\Blue_000012.
                    case ExperimentProperties.Experiment.XYMode.Still:

                        if (ImagePropertiesArray.ImageProps.Count() == 1)
                        {
                            savePath = path + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "_" + sectionNumber.ToString().PadLeft(6, '0');
                            folderPath = path + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\";
                        }
                        else
                        {
                            savePath = path + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\" + imgName + "\\" + imgName +"_"+ sectionNumber.ToString().PadLeft(6, '0');
                            folderPath = path + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\" + imgName + "\\";
                        }
                        break;
                    // Montage puts one folder per section and adds the montage sequence's
                    // position. Example: Path\Run\Run_000012\Run_000012_000003 for position 3.
                    case ExperimentProperties.Experiment.XYMode.Montage:
                        subsectionNumber = ExperimentDeviceProperties.XYStage.MontageSequenceProperties.position;

                        if (ImagePropertiesArray.ImageProps.Count() == 1)
                        {
                            savePath = path + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "_" + sectionNumber.ToString().PadLeft(6, '0') +"\\"+ ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "_" + sectionNumber.ToString().PadLeft(6, '0') + "_" + subsectionNumber.ToString().PadLeft(6, '0');
                            folderPath = path + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "_" + sectionNumber.ToString().PadLeft(6, '0') + "\\";
                        }
                        else
                        {
                            savePath = path + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\" + imgName + "\\" + imgName + "_" + sectionNumber.ToString().PadLeft(6, '0') + "\\" + imgName + "_" + sectionNumber.ToString().PadLeft(6, '0') + "_" + subsectionNumber.ToString().PadLeft(6, '0');
                            folderPath = path + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\" + imgName + "\\" + imgName + "_" + sectionNumber.ToString().PadLeft(6, '0') + "\\"; 
                        }

                        break;
                    case ExperimentProperties.Experiment.XYMode.MultiPosition:
                        subsectionNumber = XYPositionIndex;

                        if (ImagePropertiesArray.ImageProps.Count() == 1)
                        {
                            savePath = path + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "_" + sectionNumber.ToString().PadLeft(6, '0');
                            folderPath = path + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\";
                        }
                        else
                        {
                            savePath = path + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\" + imgName + "\\" + imgName + "_" + sectionNumber.ToString().PadLeft(6, '0');
                            folderPath = path + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\" + imgName + "\\";
                        }

                        break;
                    // Always per profile with a section folder, and the montage sequence's
                    // position as the last part.
                    case ExperimentProperties.Experiment.XYMode.MultiPositionMontage:
                        subsectionNumber = ExperimentDeviceProperties.XYStage.MontageSequenceProperties.position;
                        savePath = path + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\" + imgName + "\\" + imgName + "_" + sectionNumber.ToString().PadLeft(6, '0') + "\\" + imgName + "_" + sectionNumber.ToString().PadLeft(6, '0') + "_" + subsectionNumber.ToString().PadLeft(6, '0');
                        folderPath = path + "\\" + ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentName + "\\" + imgName + "\\" + imgName + "_" + sectionNumber.ToString().PadLeft(6, '0') + "\\"; 
                        break;
                }
                savePath = savePath.Replace('\\', System.IO.Path.DirectorySeparatorChar);
                folderPath = folderPath.Replace('\\', System.IO.Path.DirectorySeparatorChar);
                // Creates the folder; failures here or while building the path are only logged,
                // and the path built so far is returned.
                SeldeTia.Util.DirectoryTools.CheckIfFolderExists(folderPath, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR CREATING PATH: " + ex + " =" + savePath);
            }

            return savePath;
        }
        //Helper method, used to get the step size of the experiment via the value used in previous tabs
        public double GetStepSize()
        {
            // The prepare value is used for prepare runs, the experiment value otherwise; callers
            // divide by 1000 where a distance is needed.
            double output = 0;
            if (this.SectionInformation.isPrepare == true)
            {
                output = ImagePropertiesArray.ApplicationSetup.Prepare.PrepareStepSize;

            }
            else
            {
                output = ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentStepSize;
            }
            return output;
        }
        //Helper method, used to get the sections of the experiment via the value used in previous tabs
        public int GetMaxSections()
        {
            // Section count cast to int, taken from Prepare when isPrepare is set; CheckStatus
            // treats GetMaxSections() - 1 as the last section number.
            int output = (int)ImagePropertiesArray.ApplicationSetup.Experiment.ExperimentSections;
            if (SectionInformation.isPrepare == true)
            {
                output = (int)ImagePropertiesArray.ApplicationSetup.Prepare.PrepareSections;

            }
            return output;
        }
        #endregion




    }
}
