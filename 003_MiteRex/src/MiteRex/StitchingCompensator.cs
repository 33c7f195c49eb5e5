/*
 * Runs a per-position calibration across the XY stage's montage: for each position it optionally
 * auto-exposes the camera and auto-focuses the OptoFocus, then records how exposure, gain and
 * focus differ from position 0. SetInputs must be called first to supply the devices and limits;
 * BeginCompensation then checks the stage, subscribes the handlers and moves to position 0.
 * Control then passes by events, from XYinPosition to AECompleteEvent to AutoFocusComplete, which
 * stores a StitchingParameters entry and either moves on or ends. After a start, every end goes
 * through FastAbort, while a failed device check raises StitchingCompensationComplete directly.
 */
using CameraLib;
using System;
using System.Collections.Generic;
using System.Timers;
using System.Windows;
using Timer = System.Timers.Timer;

namespace MiteRex
{
    /// <summary>
    /// Settings holder filled through SetVariables; the setters are internal, so code outside this
    /// assembly can only read them.
    /// </summary>
    public class StitchingCompensatorVariables
    {
        public int AEFrames
        {
            get; internal set;
        }
        public double AEExposureLimit
        {
            get; internal set;
        }
        public double AEGainMax
        {
            get; internal set;
        }
        public int AFStep
        {
            get; internal set;
        }
        public int[] AFLimits
        {
            get; internal set;
        }
        public bool UseAutoExposure
        {
            get; internal set;
        }
        public bool UseAutoFocus
        {
            get; internal set;
        }
        /// <summary>
        /// afLimits must have at least two elements, because SetInputs reads [0] as the lowest
        /// focus position and [1] as the highest.
        /// </summary>
        public void SetVariables(int aeFrames, double aeExposureLimit, double aeMaxGain, bool useAE, int[] afLimits, int afStep, bool useAF)
        {
            AEFrames = aeFrames;
            AEExposureLimit = aeExposureLimit;
            AEGainMax = aeMaxGain;
            UseAutoExposure = useAE;
            AFLimits = afLimits;
            UseAutoFocus = useAF;
            AFStep = afStep;
        }
    }

    public class StitchingCompensation
    {
        /// <summary>
        /// Replaced with an empty list by SetInputs and filled with one entry per visited position,
        /// in visiting order starting from position 0.
        /// </summary>
        public List<Properties.StitchingParameters> stitchingParameters;
        private HighLevelDeviceControl.OptoFocus OptoFocus;
        public event EventHandler<string> StitchingCompensationUpdate;
        private Properties.StitchingParameters currentstitchParameters = new Properties.StitchingParameters();
        AutoFocus AF = new AutoFocus();
        HighLevelDeviceControl.XYStage xyStage;
        /// <summary>
        /// Count of positions finished in this run; it doubles as the next montage position to move
        /// to, and 0 marks the reference position.
        /// </summary>
        int CurrentXYPosition = 0;
        /// <summary>
        /// Set by CheckDevices from the stage's maxPosition; the run ends at the stage position
        /// XYPositionLimit - 1.
        /// </summary>
        int XYPositionLimit = 0;
        int minFocus = 0;
        int maxFocus = 50;
        int focusStep = 1;
        int AEFrames = 50;
        int ExposureLimitz = 0;
        double GainLimitz = 0;
        /// <summary>
        /// Reference values captured at position 0; every entry is recorded as the difference from
        /// these.
        /// </summary>
        double BaseExposure = 0;
        double BaseGain = 0;
        int BaseFocus = 0;
        CameraLib.Camera JenoptikCamera;
        public virtual void StitchingCompensationUpdateInvoke(string Error) 
        {
            StitchingCompensationUpdate?.Invoke(this, Error);
        }
        public event EventHandler<string> StitchingCompensationComplete;
        public virtual void StitchingCompensationCompleteInvoke(string Completetion)
        {
            StitchingCompensationComplete?.Invoke(this, Completetion);
        }

        bool UseExposure = false;
        bool UseAF = false;
        /// <summary>
        /// Must run before BeginCompensation and resets the results list. A shorter AFLimits throws
        /// IndexOutOfRangeException; AEExposureLimit is scaled by 1,000,000 into an int, so 0.05
        /// becomes 50000.
        /// </summary>
        public void SetInputs(Camera Camera, HighLevelDeviceControl.OptoFocus optoFocus, HighLevelDeviceControl.XYStage XYStage, StitchingCompensatorVariables stitchingCompensatorVariables)
        {
            CurrentXYPosition = 0;
            OptoFocus = optoFocus;
            JenoptikCamera = Camera;
            xyStage = XYStage;
            AEFrames = stitchingCompensatorVariables.AEFrames;
            maxFocus = stitchingCompensatorVariables.AFLimits[1];
            minFocus = stitchingCompensatorVariables.AFLimits[0];
            focusStep = stitchingCompensatorVariables.AFStep;
            ExposureLimitz = (int)(stitchingCompensatorVariables.AEExposureLimit * 1000000);
            Console.WriteLine(ExposureLimitz);
            GainLimitz = stitchingCompensatorVariables.AEGainMax;
            AF = new AutoFocus();
            stitchingParameters = new List<Properties.StitchingParameters>();
            UseAF = stitchingCompensatorVariables.UseAutoFocus;
            UseExposure = stitchingCompensatorVariables.UseAutoExposure;
        }
        /// <summary>
        /// Set true only after CheckDevices passes, and back to false by FastAbort.
        /// </summary>
        public bool isRunning = false;
        public void BeginCompensation() 
        {
            // A missing or disconnected stage ends the call at once through
            // StitchingCompensationComplete, without subscribing anything.
            if (CheckDevices())
            {
                isRunning = true;
                CurrentXYPosition = 0;
                StitchingCompensationUpdateInvoke("Getting Ready...");
                xyStage.motorError += XyStage_motorError;
                AF.AutoFocusUpdate += AF_AutoFocusUpdate;
                AF.AutoFocusComplete += AF_AutoFocusComplete;
                xyStage.XYinPosition += XyStage_XYinPosition;
                JenoptikCamera.Events.Error += JenoptikCamera_CameraErrorEvent;
                // Every handler is attached before this move, so an XYinPosition raised as a
                // result of it is caught.
                xyStage.SetMontagePosition(0);
            }
            else
            {
                StitchingCompensationCompleteInvoke("Check devices failed");
            }
        }

        private void JenoptikCamera_CameraErrorEvent(object sender, string e)
        {
            FastAbort("Camera error { " + e.ToString() + "}");
        }

        private void XyStage_XYinPosition()
        {
            // One-shot: detaches itself so that in-position events during AE and AF are ignored;
            // AF_AutoFocusComplete re-attaches it before the next move.
            xyStage.XYinPosition -= XyStage_XYinPosition;
            if (UseExposure)
            {
                JenoptikCamera.Events.AECompleteEvent += JenoptikCamera_AECompleteEvent;
                StitchingCompensationUpdateInvoke("XY Position " + (xyStage.MontageSequenceProperties.position + 1).ToString() + " is auto exposing...");
                // Exposure is capped at ExposureLimitz and gain at GainLimitz; the other arguments
                // are passed as given.
                JenoptikCamera.AutoExposeWrap(AEFrames, 100, (uint)ExposureLimitz, GainLimitz);
            }
            else
            {
                // Without AE the chain continues synchronously as if AE had finished; the sender
                // and flag are not read.
                JenoptikCamera_AECompleteEvent(null, true);
            }
        }
        private void JenoptikCamera_AECompleteEvent(object sender, bool e)
        {
            // Detaches first so that each position's AE completion is handled once.
            JenoptikCamera.Events.AECompleteEvent -= JenoptikCamera_AECompleteEvent;
            if (UseAF)
            {
                AF.StartAutoFocus(JenoptikCamera, OptoFocus, minFocus, maxFocus, focusStep);
            }
            else
            {
                AF_AutoFocusComplete();
            }
        }
        private void AF_AutoFocusComplete()
        {
            // At position 0 the reference values are read from what AE and AF just left on the
            // devices, so that position's exposure and gain differences are taken against those
            // same readings.
            if (CurrentXYPosition == 0)
            {
                BaseGain = JenoptikCamera.GenericCameraProperties.ActualVals.Gain;
                BaseExposure = JenoptikCamera.GenericCameraProperties.ActualVals.ExposureTime;
                BaseFocus = OptoFocus.Properties.CurrentPosition;
            }
            CurrentXYPosition++;
            // Uses the stage's reported position, not CurrentXYPosition. With maxPosition 4,
            // positions 0, 1 and 2 move on and position 3 records the last entry, giving 4 entries
            // in total.
            if (xyStage.MontageSequenceProperties.position < (XYPositionLimit - 1))
            {
                Console.WriteLine(BaseGain);
                // The exposure difference is divided by 1,000,000, the inverse of the scaling in
                // SetInputs, so 30000 over a base of 20000 gives 0.01.
                double exp = (JenoptikCamera.GenericCameraProperties.ActualVals.ExposureTime - BaseExposure) / 1000000;
                double gai = (JenoptikCamera.GenericCameraProperties.ActualVals.Gain - BaseGain);
                // Focus difference in OptoFocus position units, taken after the int cast.
                int foc = (int)AF.GetOptimalFocus() - BaseFocus;
                Properties.StitchingParameters stitchingParameters = new Properties.StitchingParameters();
                stitchingParameters.ExposureCompensation = exp;
                stitchingParameters.GainCompensation = gai;
                stitchingParameters.FocusCompensation = foc;
                this.stitchingParameters.Add(stitchingParameters);


                // Re-attached before the move so that arriving at the next position restarts the
                // chain.
                xyStage.XYinPosition += XyStage_XYinPosition;
                xyStage.SetMontagePosition(CurrentXYPosition);
            }
            else
            {
                double exp = (JenoptikCamera.GenericCameraProperties.ActualVals.ExposureTime - BaseExposure) / 1000000;
                double gai = (JenoptikCamera.GenericCameraProperties.ActualVals.Gain - BaseGain);
                int foc = (int)AF.GetOptimalFocus() - BaseFocus;
                Properties.StitchingParameters stitchingParameters = new Properties.StitchingParameters();
                stitchingParameters.ExposureCompensation = exp;
                stitchingParameters.GainCompensation = gai;
                stitchingParameters.FocusCompensation = foc;
                this.stitchingParameters.Add(stitchingParameters);

                // The last position ends the run through FastAbort with "Complete", the same path
                // used for errors, so listeners tell the two apart only by the message.
                FastAbort("Complete");
            }
        }



        private void AF_AutoFocusUpdate()
        {
            StitchingCompensationUpdateInvoke("XY Position " + (xyStage.MontageSequenceProperties.position + 1).ToString() + " is auto focusing frame " + AF.Frame.ToString());
        }

        /// <summary>
        /// Removing a handler that is not attached is a no-op in C#, so this can run from any point
        /// in the chain. It then stops a running autofocus and, if the camera is live, turns auto
        /// exposure off and stops the feed before raising StitchingCompensationComplete.
        /// </summary>
        public void FastAbort(string AbortString)
        {
            xyStage.XYinPosition -= XyStage_XYinPosition;
            xyStage.motorError -= XyStage_motorError;
            AF.AutoFocusUpdate -= AF_AutoFocusUpdate;
            AF.AutoFocusComplete -= AF_AutoFocusComplete;
            JenoptikCamera.Events.AECompleteEvent -= JenoptikCamera_AECompleteEvent;
            JenoptikCamera.Events.Error -= JenoptikCamera_CameraErrorEvent;
            if (AF.isRunning)
            {
                AF.ForceAbort();
            }
            if (JenoptikCamera.GenericCameraProperties.isLive)
            {
                JenoptikCamera.AutoExposureToggleOff();
                JenoptikCamera.AbortLiveFeed();
            }
            isRunning = false;
            StitchingCompensationCompleteInvoke(AbortString);
        }

        private void XyStage_motorError()
        {
            xyStage.motorError -= XyStage_motorError;
            FastAbort("X Stage error");
        }

        /// <summary>
        /// Returns false when the stage has no Properties or is not connected; only on success does
        /// it cache maxPosition into XYPositionLimit.
        /// </summary>
        bool CheckDevices()
        {
            bool isReady = false;
            if (xyStage.Properties != null)
            {
                isReady = xyStage.Properties.isConnected;
                if (isReady)
                {
                    XYPositionLimit = xyStage.MontageSequenceProperties.maxPosition;
                }
            }
            return isReady;
        }
    }
}
