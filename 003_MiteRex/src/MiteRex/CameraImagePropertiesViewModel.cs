/*
 * Holds one imaging target's camera settings for data binding. The constructor copies each value
 * out of a Properties.CameraImageProperties, and every property setter stores the new value and
 * raises PropertyChanged through ViewModelBase.OnPropertyChanged. Scalar and string setters raise
 * the event only when the value differs, so a binding that writes back an unchanged value produces
 * no notification. The array and dictionary setters skip that check and notify on every
 * assignment, including when the same reference is assigned again. Nothing here validates ranges
 * or nulls; whatever the source holds is taken as is.
 */
using System;
using System.Collections.Generic;

namespace MiteRex
{
    /// <summary>
    /// Contains data for jenoptik level camera settings.
    /// </summary>
    public class CameraImagePropertiesViewModel : ViewModelBase
    {
        /// <summary>
        /// Starts at the enum's default value until the constructor assigns it, so a source filter
        /// equal to that default raises no change event during construction.
        /// </summary>
        private Properties.Channel cameraFilter;
        /// <summary>
        /// Index values are stored unchecked; a negative or out-of-range index is kept exactly as
        /// given, and nothing ties ResolutionIndexShot to ResolutionIndexLive.
        /// </summary>
        private int resolutionIndexShot;
        private int resolutionIndexLive;
        private double cameraExposureTime;
        private double cameraContrast;
        private double cameraSharpness;
        private int invertImage;
        private double cameraGain;
        private bool autoExposure;
        private double autoExpBrightness;
        private int modeIndex;
        private double blackBalance;
        /// <summary>
        /// Holds whatever array reference is assigned; writing into its elements changes what this
        /// property returns without raising any PropertyChanged event.
        /// </summary>
        private double[] whiteBalanceRGB;
        private string shotResolution;
        /// <summary>
        /// Like whiteBalanceRGB, the dictionary reference itself is kept, so adding or changing
        /// entries raises nothing; only assigning through CalibratedResolutionIndex notifies.
        /// </summary>
        private Dictionary<string, double> calibratedResolutionIndex;

        /// <summary>
        /// Every assignment goes through the property setters rather than the fields, so each value
        /// passes the same change check; no handler can be attached yet, so those events reach no
        /// one. A null cameraProperties throws NullReferenceException on the first read.
        /// </summary>
        public CameraImagePropertiesViewModel(Properties.CameraImageProperties cameraProperties) 
        { 
            CameraFilter = cameraProperties.CameraFilter;
            ResolutionIndexShot = cameraProperties.ResolutionIndexShot;
            ResolutionIndexLive = cameraProperties.ResolutionIndexLive;
            CameraExposureTime = cameraProperties.CameraExposureTime;
            CameraContrast = cameraProperties.CameraContrast;
            CameraSharpness= cameraProperties.CameraSharpness;
            InvertImage = cameraProperties.InvertImage;
            CameraGain = cameraProperties.CameraGain;
            AutoExposure = cameraProperties.AutoExposure;
            AutoExpBrightness = cameraProperties.AutoExpBrightness;
            ModeIndex = cameraProperties.ModeIndex;
            BlackBalance = cameraProperties.BlackBalance;
            WhiteBalanceRGB = cameraProperties.WhiteBalanceRGB;
            ShotResolution = cameraProperties.ShotResolution;
            CalibratedResolutionIndex = cameraProperties.CalibratedResolutionIndex;
        }
        /// <summary>
        /// Current camera filter for this image.
        /// </summary>
        public Properties.Channel CameraFilter
        {
            get { return this.cameraFilter; }
            set
            {
                // Enums compare by value, so assigning the current filter again is a no-op.
                if (this.cameraFilter != value)
                {
                    this.cameraFilter = value;
                    this.OnPropertyChanged("CameraFilter");
                }
            }
        }
        /// <summary>
        /// Normal resolution index for still image capture.
        /// </summary>
        public int ResolutionIndexShot
        {
            get { return this.resolutionIndexShot; }
            set
            {
                if (this.resolutionIndexShot != value)
                {
                    this.resolutionIndexShot = value;
                    this.OnPropertyChanged("ResolutionIndexShot");
                }
            }
        }
        /// <summary>
        /// Low resolution index for live video.
        /// </summary>
        public int ResolutionIndexLive
        {
            get { return this.resolutionIndexLive; }
            set
            {
                if (this.resolutionIndexLive != value)
                {
                    this.resolutionIndexLive = value;
                    this.OnPropertyChanged("ResolutionIndexLive");
                }
            }
        }
        /// <summary>
        /// Exposure time in seconds.
        /// </summary>
        public double CameraExposureTime
        {
            get { return this.cameraExposureTime; }
            set
            {
                // double.Epsilon is the smallest positive double, so any nonzero difference counts
                // as a change: 0.010 to 0.0100000001 notifies, while 0.010 to 0.010 does not.
                if (Math.Abs(this.cameraExposureTime - value) > double.Epsilon)
                {
                    this.cameraExposureTime = value;
                    this.OnPropertyChanged("CameraExposureTime");
                }
            }
        }
        public double CameraContrast
        {
            get { return this.cameraContrast; }
            set
            {
                if (Math.Abs(this.cameraContrast - value) > double.Epsilon)
                {
                    this.cameraContrast = value;
                    this.OnPropertyChanged("CameraContrast");
                }
            }
        }
        public double CameraSharpness
        {
            get { return this.cameraSharpness; }
            set
            {
                if (Math.Abs(this.cameraSharpness - value) > double.Epsilon)
                {
                    this.cameraSharpness = value;
                    this.OnPropertyChanged("CameraSharpness");
                }
            }
        }
        /// <summary>
        /// Kept as a plain int with no range check; any value other than the stored one replaces it
        /// and notifies.
        /// </summary>
        public int InvertImage
        {
            get { return this.invertImage; }
            set
            {
                if (this.invertImage != value)
                {
                    this.invertImage = value;
                    this.OnPropertyChanged("InvertImage");
                }
            }
        }
        public double CameraGain
        {
            get { return this.cameraGain; }
            set
            {
                if (Math.Abs(this.cameraGain - value) > double.Epsilon)
                {
                    this.cameraGain = value;
                    this.OnPropertyChanged("CameraGain");
                }
            }
        }
        /// <summary>
        /// Only a true/false flip raises AutoExposure; AutoExpBrightness below is stored and
        /// notified independently, whatever this flag holds.
        /// </summary>
        public bool AutoExposure
        {
            get { return this.autoExposure; }
            set
            {
                if (this.autoExposure != value)
                {
                    this.autoExposure = value;
                    this.OnPropertyChanged("AutoExposure");
                }
            }
        }
        public double AutoExpBrightness
        {
            get { return this.autoExpBrightness; }
            set
            {
                if (Math.Abs(this.autoExpBrightness - value) > double.Epsilon)
                {
                    this.autoExpBrightness = value;
                    this.OnPropertyChanged("AutoExpBrightness");
                }
            }
        }
        public int ModeIndex
        {
            get { return this.modeIndex; }
            set
            {
                if (this.modeIndex != value)
                {
                    this.modeIndex = value;
                    this.OnPropertyChanged("ModeIndex");
                }
            }
        }
        public double BlackBalance
        {
            get { return this.blackBalance; }
            set
            {
                if (Math.Abs(this.blackBalance - value) > double.Epsilon)
                {
                    this.blackBalance = value;
                    this.OnPropertyChanged("BlackBalance");
                }
            }
        }
        public double[] WhiteBalanceRGB
        {
            get { return this.whiteBalanceRGB; }
            set
            {
                // No equality check here: every assignment notifies, even re-assigning the same
                // array, which is the only way an in-place edit of the elements reaches bound
                // views.
                this.whiteBalanceRGB = value;
                this.OnPropertyChanged("WhiteBalanceRGB");
            }
        }
        public string ShotResolution
        {
            get { return this.shotResolution; }
            set
            {
                // String != compares contents, so a different string instance with the same text
                // raises nothing, while going from null to "" counts as a change.
                if (this.shotResolution != value)
                {
                    this.shotResolution = value;
                    this.OnPropertyChanged("ShotResolution");
                }
            }
        }
        public Dictionary<string, double> CalibratedResolutionIndex
        {
            get { return this.calibratedResolutionIndex; }
            set
            {
                // Stores the reference and notifies on every assignment, the same rule as
                // WhiteBalanceRGB.
                this.calibratedResolutionIndex = value;
                this.OnPropertyChanged("CalibratedResolutionIndex");
            }
        }
    }
}
