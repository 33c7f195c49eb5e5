/*
 * Holds a set of camera setting values (exposure, gain, contrast, HDR effect, per-channel white
 * balance, auto-exposure state, image size, black point, sharpness and noise reduction) as
 * properties that report their own changes. Each setter compares the incoming value with its
 * backing field, and only when they differ does it store the value and call OnPropertyChanged with
 * the property's name. That call raises PropertyChanged to any subscribers. Assigning a value a
 * property already holds is silent, so listeners get one notification per real change.
 */
using System.ComponentModel;

namespace CameraLib
{
    public class ActualVals : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// A fresh instance starts with exposure 100, all three white balance channels at 1, auto
        /// exposure off and every other value at 0. Setting these defaults raises no event.
        /// </summary>
        private double exposureTime = 100;
        private double gain = 0;
        private double contrast = 0;
        private int hdrEffect = 0;
        private double whiteBalanceR = 1;
        private double whiteBalanceG = 1;
        private double whiteBalanceB = 1;
        private bool autoExposureOn = false;
        private int imageWidth = 0;
        private int imageHeight = 0;
        private double blackPoint = 0;
        private double sharpness = 0;
        private double noiseReduction = 0;

        public double ExposureTime
        {
            get => exposureTime;
            set
            {
                // This guard suppresses redundant notifications and is repeated in every setter.
                // The comparison on doubles is exact, so a tiny rounding difference still counts
                // as a change. NaN never equals itself, so assigning NaN notifies every time.
                if (exposureTime != value)
                {
                    // The field is written before the event fires so that handlers reading the
                    // property inside PropertyChanged see the new value, not the old one.
                    exposureTime = value;
                    // Using nameof keeps the reported property name in step with the property if
                    // it is renamed; every setter here does the same.
                    OnPropertyChanged(nameof(ExposureTime));
                }
            }
        }

        public double Gain
        {
            get => gain;
            set
            {
                if (gain != value)
                {
                    gain = value;
                    OnPropertyChanged(nameof(Gain));
                }
            }
        }

        public double Contrast
        {
            get => contrast;
            set
            {
                if (contrast != value)
                {
                    contrast = value;
                    OnPropertyChanged(nameof(Contrast));
                }
            }
        }

        public int HDREffect
        {
            get => hdrEffect;
            set
            {
                if (hdrEffect != value)
                {
                    hdrEffect = value;
                    OnPropertyChanged(nameof(HDREffect));
                }
            }
        }

        public double WhiteBalanceR
        {
            get => whiteBalanceR;
            set
            {
                if (whiteBalanceR != value)
                {
                    whiteBalanceR = value;
                    OnPropertyChanged(nameof(WhiteBalanceR));
                }
            }
        }

        public double WhiteBalanceG
        {
            get => whiteBalanceG;
            set
            {
                if (whiteBalanceG != value)
                {
                    whiteBalanceG = value;
                    OnPropertyChanged(nameof(WhiteBalanceG));
                }
            }
        }

        public double WhiteBalanceB
        {
            get => whiteBalanceB;
            set
            {
                if (whiteBalanceB != value)
                {
                    whiteBalanceB = value;
                    OnPropertyChanged(nameof(WhiteBalanceB));
                }
            }
        }

        /// <summary>
        /// Because this is a bool, it notifies only when the value actually flips between on and
        /// off.
        /// </summary>
        public bool AutoExposureOn
        {
            get => autoExposureOn;
            set
            {
                if (autoExposureOn != value)
                {
                    autoExposureOn = value;
                    OnPropertyChanged(nameof(AutoExposureOn));
                }
            }
        }

        /// <summary>
        /// A width and height both at 0 are the starting state, so a first real size produces a
        /// change event for each of the two properties separately.
        /// </summary>
        public int ImageWidth
        {
            get => imageWidth;
            set
            {
                if (imageWidth != value)
                {
                    imageWidth = value;
                    OnPropertyChanged(nameof(ImageWidth));
                }
            }
        }

        public int ImageHeight
        {
            get => imageHeight;
            set
            {
                if (imageHeight != value)
                {
                    imageHeight = value;
                    OnPropertyChanged(nameof(ImageHeight));
                }
            }
        }

        public double BlackPoint
        {
            get => blackPoint;
            set
            {
                if (blackPoint != value)
                {
                    blackPoint = value;
                    OnPropertyChanged(nameof(BlackPoint));
                }
            }
        }

        public double Sharpness
        {
            get => sharpness;
            set
            {
                if (sharpness != value)
                {
                    sharpness = value;
                    OnPropertyChanged(nameof(Sharpness));
                }
            }
        }

        public double NoiseReduction
        {
            get => noiseReduction;
            set
            {
                if (noiseReduction != value)
                {
                    noiseReduction = value;
                    OnPropertyChanged(nameof(NoiseReduction));
                }
            }
        }

        /// <summary>
        /// This stays null until someone subscribes. Raising it with no subscribers does nothing
        /// because of the null-conditional call below.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// This is virtual so a derived class can extend notification. Handlers run synchronously
        /// on whichever thread called the setter, before that setter returns.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
