/*
 * Holds one experiment's acquisition settings as bindable properties, copied once from a
 * Properties.Experiment in the constructor. Each setter stores the value and calls
 * OnPropertyChanged with the property's name only when the value actually changes, so bound views
 * refresh without redundant notifications. Doubles are compared by their absolute difference
 * against double.Epsilon and other types by !=, and the stitching list is the one property that
 * notifies on every assignment. Nothing here writes values back to the source Experiment.
 */
using MiteRex.Properties;
using System;
using System.Collections.Generic;
using MiteRex;

namespace MiteRex
{
    public class ExperimentViewModel : ViewModelBase
    {
        /// <summary>
        /// Backing fields start at their type defaults (null, 0, false), and these are what the
        /// setters compare against while the constructor runs.
        /// </summary>
        private ExperimentProperties.Experiment.XYMode xyMode;
        private string path;
        private string experimentName;
        private FileFormat fileFormat;
        private double experimentStepSize;
        private double experimentSections;
        private double sampleHeight;
        private string imageNotes;
        private bool isMultiImage;
        private bool displayGraticule;
        private double xySettleTime;
        private bool useAE;
        private int sectionsPerAE;
        private int framesPerAE;
        private double maxAEExposure;
        private double maxAEGainExposure;
        private double maxZVariance;
        private bool useAutoPause;
        private double autoPauseValue;
        private int useAutoPauseOnce;
        private int autoPauseValueOnce;
        private bool useSingleAutoExposure;
        private int singleAutoExposureSection;
        private int singleAutoExposureFrames;
        private bool useMaxVariance;
        private List<StitchingParametersViewModel> stitchingParameters;
        private bool checkFilterDuringRun;

        /// <summary>
        /// Assigns through the setters rather than the fields, so each copied value that differs
        /// from its field default calls OnPropertyChanged, while a value equal to the default, such
        /// as a zero step size or a false flag, calls nothing. StitchingParameters is not copied
        /// and stays null until assigned. Some source names differ: isMultiImage, displayGraticule,
        /// UseAutoPause_Once and AutoPauseValue_Once feed IsMultiImage, DisplayGraticule,
        /// UseAutoPauseOnce and AutoPauseValueOnce.
        /// </summary>
        public ExperimentViewModel(Properties.Experiment experiment)
        {
            this.XYMode = experiment.XYMode;
            this.Path = experiment.Path;
            this.ExperimentName = experiment.ExperimentName;
            this.FileFormat = experiment.FileFormat;
            this.ExperimentStepSize = experiment.ExperimentStepSize;
            this.ExperimentSections = experiment.ExperimentSections;
            this.SampleHeight = experiment.SampleHeight;
            this.ImageNotes = experiment.ImageNotes;
            this.IsMultiImage = experiment.isMultiImage;
            this.DisplayGraticule = experiment.displayGraticule;
            this.XYSettleTime = experiment.XYSettleTime;
            this.UseAE = experiment.UseAE;
            this.SectionsPerAE = experiment.SectionsPerAE;
            this.FramesPerAE = experiment.FramesPerAE;
            this.MaxAEExposure = experiment.MaxAEExposure;
            this.MaxAEGainExposure = experiment.MaxAEGainExposure;
            this.MaxZVariance = experiment.MaxZVariance;
            this.UseAutoPause = experiment.UseAutoPause;
            this.AutoPauseValue = experiment.AutoPauseValue;
            this.UseAutoPauseOnce = experiment.UseAutoPause_Once;
            this.AutoPauseValueOnce = experiment.AutoPauseValue_Once;
            this.UseSingleAutoExposure = experiment.UseSingleAutoExposure;
            this.SingleAutoExposureSection = experiment.SingleAutoExposureSection;
            this.SingleAutoExposureFrames = experiment.SingleAutoExposureFrames;
            this.UseMaxVariance = experiment.UseMaxVariance;
            CheckFilterDuringRun = experiment.CheckFilterDuringRun;
            
        }

        /// <summary>
        /// The enum is compared by value, so assigning the current mode again does nothing.
        /// </summary>
        public ExperimentProperties.Experiment.XYMode XYMode
        {
            get { return xyMode; }
            set
            {
                if (xyMode != value)
                {
                    xyMode = value;
                    OnPropertyChanged("XYMode");
                }
            }
        }

        /// <summary>
        /// String != compares contents, so an equal string from elsewhere raises nothing; null and
        /// empty still count as different and do notify.
        /// </summary>
        public string Path
        {
            get { return path; }
            set
            {
                if (path != value)
                {
                    path = value;
                    OnPropertyChanged("Path");
                }
            }
        }

        public string ExperimentName
        {
            get { return experimentName; }
            set
            {
                if (experimentName != value)
                {
                    experimentName = value;
                    OnPropertyChanged("ExperimentName");
                }
            }
        }

        public FileFormat FileFormat
        {
            get { return fileFormat; }
            set
            {
                if (fileFormat != value)
                {
                    fileFormat = value;
                    OnPropertyChanged("FileFormat");
                }
            }
        }

        /// <summary>
        /// double.Epsilon is the smallest positive double, so this test fires on almost any
        /// difference: 0.1 to 0.1000000001 notifies, and rounding noise is not absorbed. If either
        /// side is NaN, the difference is NaN and the comparison is false, so the value is neither
        /// stored nor notified.
        /// </summary>
        public double ExperimentStepSize
        {
            get { return experimentStepSize; }
            set
            {
                if (Math.Abs(experimentStepSize - value) > double.Epsilon)
                {
                    experimentStepSize = value;
                    OnPropertyChanged("ExperimentStepSize");
                }
            }
        }

        /// <summary>
        /// Same change test as ExperimentStepSize, with no rounding or range check; a fractional,
        /// zero or negative value is stored as given.
        /// </summary>
        public double ExperimentSections
        {
            get { return experimentSections; }
            set
            {
                if (Math.Abs(experimentSections - value) > double.Epsilon)
                {
                    experimentSections = value;
                    OnPropertyChanged("ExperimentSections");
                }
            }
        }

        public double SampleHeight
        {
            get { return sampleHeight; }
            set
            {
                if (Math.Abs(sampleHeight - value) > double.Epsilon)
                {
                    sampleHeight = value;
                    OnPropertyChanged("SampleHeight");
                }
            }
        }

        public string ImageNotes
        {
            get { return imageNotes; }
            set
            {
                if (imageNotes != value)
                {
                    imageNotes = value;
                    OnPropertyChanged("ImageNotes");
                }
            }
        }

        public bool IsMultiImage
        {
            get { return isMultiImage; }
            set
            {
                if (isMultiImage != value)
                {
                    isMultiImage = value;
                    OnPropertyChanged("IsMultiImage");
                }
            }
        }

        public bool DisplayGraticule
        {
            get { return displayGraticule; }
            set
            {
                if (displayGraticule != value)
                {
                    displayGraticule = value;
                    OnPropertyChanged("DisplayGraticule");
                }
            }
        }

        /// <summary>
        /// Stored as given with no unit conversion or lower bound, so a negative value is accepted.
        /// </summary>
        public double XYSettleTime
        {
            get { return xySettleTime; }
            set
            {
                if (Math.Abs(xySettleTime - value) > double.Epsilon)
                {
                    xySettleTime = value;
                    OnPropertyChanged("XYSettleTime");
                }
            }
        }

        /// <summary>
        /// Bool flags notify only on a real flip, so setting true twice gives one notification.
        /// </summary>
        public bool UseAE
        {
            get { return useAE; }
            set
            {
                if (useAE != value)
                {
                    useAE = value;
                    OnPropertyChanged("UseAE");
                }
            }
        }

        /// <summary>
        /// Integer counts use plain !=, and zero or negative values are accepted unchanged.
        /// </summary>
        public int SectionsPerAE
        {
            get { return sectionsPerAE; }
            set
            {
                if (sectionsPerAE != value)
                {
                    sectionsPerAE = value;
                    OnPropertyChanged("SectionsPerAE");
                }
            }
        }

        public int FramesPerAE
        {
            get { return framesPerAE; }
            set
            {
                if (framesPerAE != value)
                {
                    framesPerAE = value;
                    OnPropertyChanged("FramesPerAE");
                }
            }
        }

        /// <summary>
        /// Not checked against MaxAEGainExposure or any other field; each limit is stored
        /// independently.
        /// </summary>
        public double MaxAEExposure
        {
            get { return maxAEExposure; }
            set
            {
                if (Math.Abs(maxAEExposure - value) > double.Epsilon)
                {
                    maxAEExposure = value;
                    OnPropertyChanged("MaxAEExposure");
                }
            }
        }

        public double MaxAEGainExposure
        {
            get { return maxAEGainExposure; }
            set
            {
                if (Math.Abs(maxAEGainExposure - value) > double.Epsilon)
                {
                    maxAEGainExposure = value;
                    OnPropertyChanged("MaxAEGainExposure");
                }
            }
        }

        /// <summary>
        /// Kept even when UseMaxVariance is false; the flag and the value are separate properties,
        /// and neither setter touches the other.
        /// </summary>
        public double MaxZVariance
        {
            get { return maxZVariance; }
            set
            {
                if (Math.Abs(maxZVariance - value) > double.Epsilon)
                {
                    maxZVariance = value;
                    OnPropertyChanged("MaxZVariance");
                }
            }
        }

        /// <summary>
        /// Changing this flag leaves AutoPauseValue as it is.
        /// </summary>
        public bool UseAutoPause
        {
            get { return useAutoPause; }
            set
            {
                if (useAutoPause != value)
                {
                    useAutoPause = value;
                    OnPropertyChanged("UseAutoPause");
                }
            }
        }

        public double AutoPauseValue
        {
            get { return autoPauseValue; }
            set
            {
                if (Math.Abs(autoPauseValue - value) > double.Epsilon)
                {
                    autoPauseValue = value;
                    OnPropertyChanged("AutoPauseValue");
                }
            }
        }

        /// <summary>
        /// An int, unlike the bool UseAutoPause, so it can hold values other than 0 and 1, and each
        /// distinct value notifies.
        /// </summary>
        public int UseAutoPauseOnce
        {
            get { return useAutoPauseOnce; }
            set
            {
                if (useAutoPauseOnce != value)
                {
                    useAutoPauseOnce = value;
                    OnPropertyChanged("UseAutoPauseOnce");
                }
            }
        }

        /// <summary>
        /// An int, while AutoPauseValue is a double, so a fractional value cannot be held here.
        /// </summary>
        public int AutoPauseValueOnce
        {
            get { return autoPauseValueOnce; }
            set
            {
                if (autoPauseValueOnce != value)
                {
                    autoPauseValueOnce = value;
                    OnPropertyChanged("AutoPauseValueOnce");
                }
            }
        }

        /// <summary>
        /// Independent of UseAE; nothing here stops both flags being true at once.
        /// </summary>
        public bool UseSingleAutoExposure
        {
            get { return useSingleAutoExposure; }
            set
            {
                if (useSingleAutoExposure != value)
                {
                    useSingleAutoExposure = value;
                    OnPropertyChanged("UseSingleAutoExposure");
                }
            }
        }

        public int SingleAutoExposureSection
        {
            get { return singleAutoExposureSection; }
            set
            {
                if (singleAutoExposureSection != value)
                {
                    singleAutoExposureSection = value;
                    OnPropertyChanged("SingleAutoExposureSection");
                }
            }
        }

        public int SingleAutoExposureFrames
        {
            get { return singleAutoExposureFrames; }
            set
            {
                if (singleAutoExposureFrames != value)
                {
                    singleAutoExposureFrames = value;
                    OnPropertyChanged("SingleAutoExposureFrames");
                }
            }
        }

        public bool UseMaxVariance
        {
            get { return useMaxVariance; }
            set
            {
                if (useMaxVariance != value)
                {
                    useMaxVariance = value;
                    OnPropertyChanged("UseMaxVariance");
                }
            }
        }

        /// <summary>
        /// Notifies on every assignment, even of the same list reference, because there is no
        /// equality check. Adding or removing items in the list raises nothing, since List&lt;T&gt;
        /// has no change events; only replacing the whole list does.
        /// </summary>
        public List<StitchingParametersViewModel> StitchingParameters
        {
            get
            {
                return stitchingParameters;
            }
            set
            {
                stitchingParameters = value;
                OnPropertyChanged("StitchingParameters");
            }
        }

        /// <summary>
        /// The constructor assigns this without the this. prefix, but the assignment still goes
        /// through this setter.
        /// </summary>
        public bool CheckFilterDuringRun
        {
            get { return checkFilterDuringRun; }
            set
            {
                if (checkFilterDuringRun != value)
                {
                    checkFilterDuringRun = value;
                    OnPropertyChanged("CheckFilterDuringRun");
                }
            }
        }
    }
}
