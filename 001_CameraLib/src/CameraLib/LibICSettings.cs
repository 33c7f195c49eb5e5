/*
 * Maps auto exposure, gain, white balance and brightness controls onto the camera's VCD
 * properties. A lookup may return null when the device lacks the property, and the setter then
 * does nothing. AutoExposeWrap runs a full sequence: it switches auto exposure and gain on and
 * streams a number of frames so the device can adjust. It then switches auto off to hold the
 * reached values, reads them back and signals completion.
 */
namespace CameraLib
{
    using Emgu.CV;
    using Emgu.CV.Structure;
    using TIS.Imaging;

    public partial class ICCamera
    {
        #region Private Vars
       
        
        private TIS.Imaging.VCDRangeProperty _whitebalanceBlueRange;
        private TIS.Imaging.VCDRangeProperty _whitebalanceRedRange;
        private TIS.Imaging.VCDRangeProperty _whitebalanceGreenRange;
        /// <summary>
        /// Cached by GetLimits and UpdateActualValues, and fetched again on every call of either.
        /// </summary>
        private TIS.Imaging.VCDRangeProperty _exposure;
        private TIS.Imaging.VCDRangeProperty _gain;
        private TIS.Imaging.VCDRangeProperty _contrast;
        #endregion

        System.Drawing.Bitmap bitmap = null;

        /// <summary>
        /// Forwards to ImageSaveCredentials, so both names share one stored value.
        /// </summary>
        ImageSaveCredentials imageSaveCredentials { get => ImageSaveCredentials; set => ImageSaveCredentials = value; }

        public override void SetTrigger(int T)
        {
            
        }

        public override void UpdateCameraActualValues()
        {
            UpdateActualValues();
        }

        public void OpenSettings()
        {
            icImagingControl1.ShowPropertyDialog();
        }

     
        #region Set Parameters

        public override void SetParamter(Enums.Parameters parameters, bool Value)
        {
            
        }

        public override void SetHDRFilter(bool HDRFilter)
        {
            
        }

        #endregion Set Parameters

        #region Auto Exposure And Balance
        /// <summary>
        /// Sets the target and limits first, then runs the capture sequence.
        /// </summary>
        public override void AutoExposeWrap(int Frames, uint Percentage, uint exposureLimit, double GainLimit)
        {
            AutoExposureToggle(true, Percentage, exposureLimit, GainLimit);
            AutoExposeWrap(Frames);
        }

        public override void AutoExposeWrap(int Frames)
        {
            SetAuto(VCDGUIDs.VCDID_Exposure, true);
            SetAuto(VCDGUIDs.VCDID_Gain, true);
            StartLiveFeed(Frames);
            AutoExposureToggleOff();
            UpdateActualValues();
            Events.AECompleteInvoke(true);
        }

        /// <summary>
        /// When on is false the limit arguments are ignored, and the previous reference and maxima
        /// stay on the device.
        /// </summary>
        public override void AutoExposureToggle(bool on, uint Percentage, uint exposureLimit, double GainLimit)
        {
            SetAuto(VCDGUIDs.VCDID_Exposure, on);
            SetAuto(VCDGUIDs.VCDID_Gain, on);
            if (on)
            {
                AutoExposureAlteration(Percentage, exposureLimit, GainLimit);
            }
        }

        public override void AutoExposureAlteration(uint Percentage, uint exposureLimit, double GainLimit)
        {
            var reference = icImagingControl1.VCDPropertyItems.Find<VCDRangeProperty>(VCDGUIDs.VCDID_Exposure, VCDGUIDs.VCDElement_AutoReference);
            if (reference != null)
            {
                // Percentage is capped at 99 and passed with the 0..100 scale and the property's
                // own range to Remap, so 150 is treated as 99. The result is truncated to int.
                reference.Value = (int)Remap(System.Math.Min(Percentage, 99), 0, 100, reference.RangeMin, reference.RangeMax);
            }
            var exposureMax = icImagingControl1.VCDPropertyItems.Find<VCDRangeProperty>(VCDGUIDs.VCDID_Exposure, VCDGUIDs.VCDElement_AutoMaxValue);
            if (exposureMax != null)
            {
                exposureMax.Value = (int)exposureLimit;
            }
            var gainMax = icImagingControl1.VCDPropertyItems.Find<VCDRangeProperty>(VCDGUIDs.VCDID_Gain, VCDGUIDs.VCDElement_AutoMaxValue);
            if (gainMax != null)
            {
                gainMax.Value = (int)GainLimit;
            }
        }

        public override void AutoExposureToggleOff()
        {
            AutoExposureToggle(false, 0, 0, 0);
        }

        public override void BlackShade(double Value)
        {
            var brightness = icImagingControl1.VCDPropertyItems.Find<VCDRangeProperty>(VCDGUIDs.VCDID_Brightness, VCDGUIDs.VCDElement_Value);
            if (brightness != null)
            {
                brightness.Value = (int)Value;
            }
        }

        /// <summary>
        /// Copies brightness into BlackBalance; when the device has no brightness property the old
        /// value stays.
        /// </summary>
        public override void UpdateBlackBalance()
        {
            var brightness = icImagingControl1.VCDPropertyItems.Find<VCDRangeProperty>(VCDGUIDs.VCDID_Brightness, VCDGUIDs.VCDElement_Value);
            if (brightness != null)
            {
                GenericCameraProperties.BlackBalance = brightness.Value;
            }
        }

        public override void StopAutoWhiteBalance()
        {
            SetAuto(VCDGUIDs.VCDID_WhiteBalance, false);
        }

        /// <summary>
        /// Toggles the Auto switch element of the given property; properties without one are
        /// skipped.
        /// </summary>
        private void SetAuto(System.Guid item, bool on)
        {
            var auto = icImagingControl1.VCDPropertyItems.Find<VCDSwitchProperty>(item, VCDGUIDs.VCDElement_Auto);
            if (auto != null)
            {
                auto.Switch = on;
            }
        }
        #endregion
    }
}
