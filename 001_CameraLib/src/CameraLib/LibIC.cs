/*
 * Drives an IC Imaging Control camera behind the library's common Camera interface. Open picks the
 * device from a saved state file and installs a frame-notification sink. It then fills the mode
 * tables, limits and current values in that order, and the other methods rely on those tables and
 * on a valid device. Settings go straight to VCD properties on the control. Captures swap in a
 * snap sink for a moment, publish one RGB frame through Events, stop the stream and put the
 * original sink back. Selections are stored as indexes in GenericCameraProperties and turned into
 * video format strings only when streaming starts.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Timers;
using System.Windows.Forms;
using TIS.Imaging;
using Size = System.Drawing.Size;

namespace CameraLib
{
    public partial class ICCamera : Camera
    {       
        /// <summary>
        /// Status codes returned as ints through GetError; Open returns -1, matching
        /// NO_DEVICE_PRESENT, when no valid device is chosen.
        /// </summary>
        public enum ICERROR
        {
            OK = 0,
            NO_DEVICE_PRESENT = -1,
            IC_CONTROL_NULL = 2,
        }

        private Listener listener = new Listener();
        /// <summary>
        /// Every device call goes through this control, so it needs a valid device from Open before
        /// the other methods are used.
        /// </summary>
        public ICImagingControl icImagingControl1 = new ICImagingControl();
        public ICCamera()
        {
            GenericCameraProperties = new GenericCameraProperties();
        }

        #region Public Override Methods
        public override int Open()
        {
            // Replaces the properties object made by the constructor, so reopening discards
            // earlier channel, mode and limit values.
            GenericCameraProperties = new GenericCameraProperties();
            Console.WriteLine("[IC] Opening Camera...");
            ShotActive = false;
            LiveActive = false;
            int retval = -1;

            // The state file name is relative, so it is resolved against the process working
            // directory.
            icImagingControl1.LoadShowSaveDeviceState("lastSelectedDeviceState.xml");

            // With no valid device all setup is skipped and the method returns -1 after showing a
            // message box.
            if (!icImagingControl1.DeviceValid)
            {
                //Don't have to save anything if we don't have a device. 
                Console.WriteLine("[IC] Device invalid");
                MessageBox.Show("Device Invalid.", "Opening Camera", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {            
                // Invoke mode raises image events through the control's Invoke, on the thread that
                // owns the control.
                icImagingControl1.ImageAvailableExecutionMode = EventExecutionMode.Invoke;
                Console.WriteLine("[IC] Camera valid " + icImagingControl1.DeviceCurrent.Name);
                GenericCameraProperties.isInit = true;
                GenericCameraProperties.ID = icImagingControl1.DeviceCurrent.Name;
                GenericCameraProperties.Connected = true;
                Listener listener = new Listener();
                listener.FrameRecieved += Listener_FrameRecieved;
                listener.ICCamera = this;
                // This sink stays installed for plain live streaming; the capture helpers swap it
                // out and restore it. The listener's frame handler here only logs.
                var frameNotificationSink = new FrameNotificationSink(listener);
                icImagingControl1.Sink = frameNotificationSink;
                // Order matters: GetModes fills the tables that StartLiveFeed and the capture
                // helpers index. GetLimits and UpdateActualValues read contrast, exposure and gain
                // without null checks, so the device must expose all three.
                GetModes();
                GetLimits();
                UpdateActualValues();

                retval = GetError(ICERROR.OK);
            }
            return retval;
        }

        private void Listener_FrameRecieved(object sender, bool e)
        {
            Console.WriteLine("HI");
        }

        /// <summary>
        /// The simulation flag is ignored, and the real device is opened in every case.
        /// </summary>
        public override int Open(bool Sim)
        {
            return Open();
        }

        /// <summary>
        /// Returns OK and changes no camera state.
        /// </summary>
        public override int Disconnect()
        {
            return GetError(ICERROR.OK);
        }

        public override void SetChannel(int Channel)
        {
            GenericCameraProperties.Channel = Channel;
        }

        public override void SelectLiveResolution(int Index)
        {
            GenericCameraProperties.SelectedLiveMode = Index;
        }

        /// <summary>
        /// Looks up index directly; the loop's TryGetValue uses the same key on each pass, so it
        /// yields the same string.
        /// </summary>
        public string GetResFromIndexShot(int index)
        {
            string ret = ShotResolutions[(uint)index];
            foreach(uint i in ShotResolutions.Keys)
            {
                var a = (int)i;
                string res = "";
                if(ShotResolutions.TryGetValue((uint)index, out res))
                {
                    ret = res;
                }
            }
            return ret;
        }
        /// <summary>
        /// Reverse lookup: scans every key and returns the last one whose format string equals
        /// index. It returns 0 when none matches, which cannot be told apart from mode 0.
        /// </summary>
        public int GetResFromIndexShot(string index)
        {
            int ret = 0;
            foreach (uint i in ShotResolutions.Keys)
            {
                var a = (int)i;
                string res = "";
                if (ShotResolutions[(uint)a] == index)
                {
                    ret = a;
                }
            }
            return ret;
        }


        public override void SelectLiveResolution(string Index)
        {

            // Uses the shot table to find the index; GetModes stores the same strings under the
            // same keys in both tables, so the index also fits LiveResolutions.
            GenericCameraProperties.SelectedLiveMode = GetResFromIndexShot(Index);
        }

        public override void SelectMode(string Index)
        {
        }

        public override void SelectMode(int Index)
        {

        }
        public override void SelectShotResolution(int Index)
        {
            GenericCameraProperties.SelectedShotMode = Index;
        }

        public override void SelectShotResolution(string Index)
        {
            GenericCameraProperties.SelectedShotMode = GetResFromIndexShot(Index);
        }

        /// <summary>
        /// Each case finds its property on the device, and when the property is absent the call
        /// does nothing. Value is truncated to int, so 12.9 becomes 12. Parameters without a case
        /// are ignored.
        /// </summary>
        public override void SetParamter(Enums.Parameters parameters, double Value)
        {
            switch (parameters)
            {
                case Enums.Parameters.CONTRAST:
                    var contrast = icImagingControl1.VCDPropertyItems.Find<VCDRangeProperty>(VCDGUIDs.VCDID_Contrast, VCDGUIDs.VCDElement_Value);
                    if (contrast != null)
                    {
                        contrast.Value = (int)Value;
                    }
                    break;
                case Enums.Parameters.EXPOSURE:
                    var exposure = icImagingControl1.VCDPropertyItems.Find<VCDRangeProperty>(VCDGUIDs.VCDID_Exposure, VCDGUIDs.VCDElement_Value);
                    if (exposure != null)
                    {
                        exposure.Value = (int)Value;
                    }
                    break;
                case Enums.Parameters.GAIN:
                    var gain = icImagingControl1.VCDPropertyItems.Find<VCDRangeProperty>(VCDGUIDs.VCDID_Gain, VCDGUIDs.VCDElement_Value);
                    if (gain != null)
                    {                       
                        gain.Value = (int)Value;                        
                    }
                    break;
            }
        }

        /// <summary>
        /// Caches the three properties in fields shared with UpdateActualValues. Contrast records
        /// the current value, exposure stores [min, max], and gain stores its two ends separately.
        /// </summary>
        public void GetLimits()
        {
            _exposure = icImagingControl1.VCDPropertyItems.Find<VCDRangeProperty>(VCDGUIDs.VCDID_Exposure, VCDGUIDs.VCDElement_Value);
            _contrast = icImagingControl1.VCDPropertyItems.Find<VCDRangeProperty>(VCDGUIDs.VCDID_Contrast, VCDGUIDs.VCDElement_Value);
            _gain = icImagingControl1.VCDPropertyItems.Find<VCDRangeProperty>(VCDGUIDs.VCDID_Gain, VCDGUIDs.VCDElement_Value);
            GenericCameraProperties.Limits.Contrast = _contrast.Value;
            GenericCameraProperties.Limits.ExposureTime = new double[] { _exposure.RangeMin, _exposure.RangeMax };
            GenericCameraProperties.Limits.GainMax = _gain.RangeMax;
            GenericCameraProperties.Limits.GainMin = _gain.RangeMin;
        }
        /// <summary>
        /// Each video format gets its enumeration position as its key in both tables, so three
        /// formats become keys 0, 1 and 2 in each. Modes are not supported here, so AvaliableModes
        /// holds only the placeholder 0.
        /// </summary>
        private void GetModes()
        {
            int i = 0;
            LiveResolutions.Clear();
            ShotResolutions.Clear();
            foreach (var mode in icImagingControl1.VideoFormats)
            {
                Console.WriteLine("[IC] MODE FOUND -> " + mode.ToString());
                LiveResolutions.Add((uint)i, mode.ToString());               
                ShotResolutions.Add((uint)i, mode.ToString());
                i++;
            }
           
            AvaliableModes.Clear();
            AvaliableModes.Add(0, "N/A");
            GenericCameraProperties.CurrentMode = 0;
        }
        /// <summary>
        /// Reads the current values and image size from the device and publishes them through
        /// Events so listeners refresh.
        /// </summary>
        public void UpdateActualValues()
        {
            _exposure = icImagingControl1.VCDPropertyItems.Find<VCDRangeProperty>(VCDGUIDs.VCDID_Exposure, VCDGUIDs.VCDElement_Value);
            _contrast = icImagingControl1.VCDPropertyItems.Find<VCDRangeProperty>(VCDGUIDs.VCDID_Contrast, VCDGUIDs.VCDElement_Value);
            _gain = icImagingControl1.VCDPropertyItems.Find<VCDRangeProperty>(VCDGUIDs.VCDID_Gain, VCDGUIDs.VCDElement_Value);
            GenericCameraProperties.ActualVals.Contrast = _contrast.Value;
            GenericCameraProperties.ActualVals.ExposureTime = _exposure.Value;
            GenericCameraProperties.ActualVals.Gain = _gain.Value;
            GenericCameraProperties.CurrentResolution = new int[] { icImagingControl1.ImageWidth, icImagingControl1.ImageHeight };
            GenericCameraProperties.ActualVals.ImageHeight = icImagingControl1.ImageHeight;
            GenericCameraProperties.ActualVals.ImageWidth = icImagingControl1.ImageWidth;
            Events.CameraActualValuesInvoke(GenericCameraProperties.ActualVals);
        }

        /// <summary>
        /// Applies every saved setting to the device before capturing, then subscribes SaveShot so
        /// it is attached when the capture raises the image event.
        /// </summary>
        public override void ShotSaveWrap(ImageSaveCredentials ImageSaveCredentials)
        {
            imageSaveCredentials = ImageSaveCredentials;
            
            SetChannel((int)imageSaveCredentials.Channel);
            SelectShotResolution(imageSaveCredentials.Resolution);
            WhiteBalance(imageSaveCredentials.WBRed, imageSaveCredentials.WBGreen, imageSaveCredentials.WBBlue);
            SetParamter(Enums.Parameters.CONTRAST, ImageSaveCredentials.Contrast);
            SetParamter(Enums.Parameters.GAIN, ImageSaveCredentials.Gain);
            SetParamter(Enums.Parameters.EXPOSURE, ImageSaveCredentials.Exposure);
            SelectMode((int)ImageSaveCredentials.Mode);
            Events.CameraImageEvent += SaveShot;
            GetShot();
        }

        /// <summary>
        /// Only path and format change in the stored credentials, and no camera settings are
        /// applied before the shot.
        /// </summary>
        public override void ShotSaveWrap(string Path, Enums.SaveType SaveType = Enums.SaveType.jpeg)
        {
            imageSaveCredentials.SavePath = Path;
            imageSaveCredentials.FileFormat = SaveType;
            Events.CameraImageEvent += SaveShot;
            GetShot();
        }

        /// <summary>
        /// Turns the selected live index into a format string, which must exist in LiveResolutions,
        /// and streams into the sink installed by Open.
        /// </summary>
        public override int StartLiveFeed()
        {
            Console.WriteLine("[IC] Starting feed...");
            GenericCameraProperties.isLive = true;
            Events.CameraStatusChangeInvoke(Enums.CameraStatus.Live);
            icImagingControl1.VideoFormat = LiveResolutions[(uint)GenericCameraProperties.SelectedLiveMode];
            icImagingControl1.LiveStart();
            return GetError(ICERROR.OK);
        }

        /// <summary>
        /// Unlike the overload without arguments, this blocks until Frames frames arrive, publishes
        /// only the last one and leaves the camera stopped with status Still.
        /// </summary>
        public override int StartLiveFeed(int Frames)
        {
            Events.CameraStatusChangeInvoke(Enums.CameraStatus.Live);
            UpdateSinkForLiveFeed(Frames);
            return GetError(ICERROR.OK);
        }
        public override void WhiteBalance(double[] ROI)
        {

        }
        /// <summary>
        /// Each channel is set only if the device exposes it, and each value is truncated to int.
        /// </summary>
        public override void WhiteBalance(double R, double G, double B)
        {
            var whitebalanceRed = icImagingControl1.VCDPropertyItems.Find<VCDRangeProperty>(VCDGUIDs.VCDID_WhiteBalance, VCDGUIDs.VCDElement_WhiteBalanceRed);
            if (whitebalanceRed != null)
            {
                whitebalanceRed.Value = (int)R;               
            }

            var whitebalanceGreen = icImagingControl1.VCDPropertyItems.Find<VCDRangeProperty>(VCDGUIDs.VCDID_WhiteBalance, VCDGUIDs.VCDElement_WhiteBalanceGreen);
            if (whitebalanceGreen != null)
            {
                whitebalanceGreen.Value = (int)G;                
            }

            var whitebalanceBlue = icImagingControl1.VCDPropertyItems.Find<VCDRangeProperty>(VCDGUIDs.VCDID_WhiteBalance, VCDGUIDs.VCDElement_WhiteBalanceBlue);
            if (whitebalanceBlue != null)
            {
                whitebalanceBlue.Value = (int)B;                
            }
        }
        /// <summary>
        /// Pushing the one-push button asks the device for a single automatic white balance.
        /// </summary>
        public override void WhiteBalanceAuto()
        {
            var onePush = icImagingControl1.VCDPropertyItems.Find<VCDButtonProperty>(VCDGUIDs.VCDID_WhiteBalance, VCDGUIDs.VCDElement_OnePush);
            if (onePush != null)
            {
                onePush.Push();
            }
        }

        #endregion

        #region UNUSED METHODS
        private bool ShotActive = false;
        private bool LiveActive = false;
        public override void AbortAcquisition()
        {
            ShotActive = false;
            LiveActive = false;
        }

        /// <summary>
        /// Stops the stream, whereas AbortAcquisition only clears the flags and leaves the stream
        /// running.
        /// </summary>
        public override int AbortLiveFeed()
        {
            ShotActive = false;
            LiveActive = false;
            icImagingControl1.LiveStop();
            return GetError(ICERROR.OK);
        }
        #endregion

        #region IC Imaging Control Methods
        /// <summary>
        /// Swaps in a snap sink, captures a single frame as an Emgu image and restores the previous sink.
        /// </summary>
        private void UpdateSinkForShot()         
        {
            // Saved so the notification sink from Open can be put back after the snap.
            var oldsink = icImagingControl1.Sink;
            var snapSink = new FrameSnapSink();
            icImagingControl1.Sink = snapSink;
            icImagingControl1.VideoFormat = ShotResolutions[(uint)GenericCameraProperties.SelectedShotMode];
            icImagingControl1.LiveStart();
            // Waits up to 10 seconds for one frame in the selected shot format.
            var Frame = snapSink.SnapSingle(TimeSpan.FromSeconds(10));
            // The bitmap and the BGR image are disposed after the invoke; the RGB copy made by
            // Convert is not disposed here.
            using (var bmp = FrameExtensions.CreateBitmapCopy(Frame))
            using (var ret = bmp.ToImage<Bgr, byte>())
                Events.CameraImageEventInvoke(ret.Convert<Rgb, byte>(), 0, false);
            icImagingControl1.LiveStop();
            // Restored after LiveStop, which returns the control to the sink it had after Open.
            icImagingControl1.Sink = oldsink;
            Events.CameraStatusChangeInvoke(Enums.CameraStatus.Still);
            Console.WriteLine("[IC] Captured");

        }     

        private void UpdateSinkForLiveFeed(int Frames)         
        {
            var oldsink = icImagingControl1.Sink;
            var snapSink = new FrameSnapSink();
            icImagingControl1.Sink = snapSink;
            icImagingControl1.VideoFormat = LiveResolutions[(uint)GenericCameraProperties.SelectedLiveMode];
            icImagingControl1.LiveStart();
            // Frames must be at least 1 because the last frame is read at Frames-1; GrabLiveFrame
            // passes 1, which reads index 0.
            var Frame = snapSink.SnapSequence(Frames, TimeSpan.FromSeconds(10));
            using (var bmp = FrameExtensions.CreateBitmapCopy(Frame[Frames-1]))
            using (var ret = bmp.ToImage<Bgr, byte>())
                Events.CameraImageEventInvoke(ret.Convert<Rgb, byte>(), 0, false);
            icImagingControl1.LiveStop();
            icImagingControl1.Sink = oldsink;
            Events.CameraStatusChangeInvoke(Enums.CameraStatus.Still);
            Console.WriteLine("[IC] Captured");

        }

        
        public override void GetShot()
        {
            Events.CameraStatusChangeInvoke(Enums.CameraStatus.TakingShot);
            Console.WriteLine("[IC] Getting shot...");
            
            UpdateSinkForShot();
        }

        /// <summary>
        /// Removes itself on its first call, so it handles at most one image per subscription.
        /// </summary>
        private void Events_CameraImageEvent(object sender, IInputArray e)
        {
            Events.CameraImageEvent -= Events_CameraImageEvent;
            Console.WriteLine("[IC] Captured");
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Captures one frame through the blocking sequence path instead of starting a continuous
        /// stream.
        /// </summary>
        public override void GrabLiveFrame()
        {

            StartLiveFeed(1);
        }

        public int GetError(ICERROR Val)
        {
            return (int)Val;
        }

        /// <summary>
        /// A plain cast that accepts any int, so 5 yields an ICERROR with no named member.
        /// </summary>
        public ICERROR GetErrorEnum(int Val)
        {
            return (ICERROR)Val;
        }

        #endregion
    }
}
