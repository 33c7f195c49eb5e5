/*
 * Groups the settings for one imaging target. The constructor wraps the camera, light and stage
 * parts of a Properties.ImageProperties in their own view models and copies the filter, name,
 * focus and step values. Each setter stores the value and raises PropertyChanged only when it
 * differs from the current one. The child view models raise their own PropertyChanged events, so a
 * change inside CamProperties, LightProperties or XYStageImageProperties is not reported by this
 * object; only replacing a whole child is.
 */
namespace MiteRex
{
    /// <summary>
    /// Contains camera, lighting, stage and focus data for one imaging target.
    /// </summary>
    public class ImagePropertiesViewModel : ViewModelBase
    {
        /// <summary>
        /// Created once by the constructor; assigning a different instance swaps the reference and
        /// raises CamProperties, but edits made through the old instance no longer reach this
        /// object.
        /// </summary>
        private CameraImagePropertiesViewModel camProperties;
        private LightImagePropertiesViewModel lightProperties;
        private XYStageImagePropertiesViewModel xyStageImageProperties;
        private int filterIndex;
        private int filterIndex2;
        private string imgName;
        private int focusValue;
        private bool autoFocus;
        private int[] autoFocusRange;
        private int step;

        /// <summary>
        /// Builds the three child view models first, each copying from its matching part of
        /// imageProperties; a null part throws inside that child's constructor before any of the
        /// later values are set.
        /// </summary>
        public ImagePropertiesViewModel(Properties.ImageProperties imageProperties)
        {
            CamProperties = new CameraImagePropertiesViewModel(imageProperties.camProperties);
            LightProperties = new LightImagePropertiesViewModel(imageProperties.lightProperties);
            XYStageImageProperties = new XYStageImagePropertiesViewModel(imageProperties.XYStageImageProperties);
            FilterIndex = imageProperties.filterIndex;
            FilterIndex2 = imageProperties.filterIndex2;
            ImgName = imageProperties.imgName;
            FocusValue = imageProperties.FocusValue;
            this.AutoFocus = imageProperties.AutoFocus;
            AutoFocusRange = imageProperties.AutoFocusRange;
            Step = imageProperties.Step;
        }
        public CameraImagePropertiesViewModel CamProperties
        {
            get { return this.camProperties; }
            set
            {
                // Reference comparison: neither ViewModelBase nor the child classes define
                // equality, so only a different instance passes, even if all its values match the
                // current one.
                if (this.camProperties != value)
                {
                    this.camProperties = value;
                    this.OnPropertyChanged("CamProperties");
                }
            }
        }
        public LightImagePropertiesViewModel LightProperties
        {
            get { return this.lightProperties; }
            set
            {
                if (this.lightProperties != value)
                {
                    this.lightProperties = value;
                    this.OnPropertyChanged("LightProperties");
                }
            }
        }
        public XYStageImagePropertiesViewModel XYStageImageProperties
        {
            get { return this.xyStageImageProperties; }
            set
            {
                if (this.xyStageImageProperties != value)
                {
                    this.xyStageImageProperties = value;
                    this.OnPropertyChanged("XYStageImageProperties");
                }
            }
        }
        /// <summary>
        /// FilterIndex and FilterIndex2 are independent; neither setter checks or adjusts the
        /// other.
        /// </summary>
        public int FilterIndex
        {
            get { return this.filterIndex; }
            set
            {
                if (this.filterIndex != value)
                {
                    this.filterIndex = value;
                    this.OnPropertyChanged("FilterIndex");
                }
            }
        }
        public int FilterIndex2
        {
            get { return this.filterIndex2; }
            set
            {
                if (this.filterIndex2 != value)
                {
                    this.filterIndex2 = value;
                    this.OnPropertyChanged("FilterIndex2");
                }
            }
        }
        public string ImgName
        {
            get { return this.imgName; }
            set
            {
                if (this.imgName != value)
                {
                    this.imgName = value;
                    this.OnPropertyChanged("ImgName");
                }
            }
        }
        public int FocusValue
        {
            get { return this.focusValue; }
            set
            {
                if (this.focusValue != value)
                {
                    this.focusValue = value;
                    this.OnPropertyChanged("FocusValue");
                }
            }
        }
        public bool AutoFocus
        {
            get { return this.autoFocus; }
            set
            {
                if (this.autoFocus != value)
                {
                    this.autoFocus = value;
                    this.OnPropertyChanged("AutoFocus");
                }
            }
        }
        public int[] AutoFocusRange
        {
            get { return this.autoFocusRange; }
            set
            {
                // Compares array references: assigning a new array with equal contents still
                // notifies, while changing elements of the current array raises nothing.
                if (this.autoFocusRange != value)
                {
                    this.autoFocusRange = value;
                    this.OnPropertyChanged("AutoFocusRange");
                }
            }
        }
        /// <summary>
        /// Stored as given; no check here ties Step to AutoFocusRange or FocusValue.
        /// </summary>
        public int Step
        {
            get { return this.step; }
            set
            {
                if (this.step != value)
                {
                    this.step = value;
                    this.OnPropertyChanged("Step");
                }
            }
        }
    }
}
