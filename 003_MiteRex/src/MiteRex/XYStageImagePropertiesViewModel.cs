using Newtonsoft.Json;
using System.Collections.Generic;

namespace MiteRex
{
    /// <summary>
    /// Data model for stage positions for a given imaging target.
    /// </summary>
    public class XYStageImagePropertiesViewModel : ViewModelBase
    {

        private decimal[] positions;
        /// <summary>
        /// Copies the stored stage settings. The array references it receives are kept, not
        /// duplicated. A null argument throws on the first read.
        /// </summary>
        public XYStageImagePropertiesViewModel(Properties.XYStageImageProperties xyStageImageProperties) 
        { 
            Positions = xyStageImageProperties.Positions;
            StepSizeX= xyStageImageProperties.StepSizeX;
            StepSizeY = xyStageImageProperties.StepSizeY;
            XImages = xyStageImageProperties.XImages;
            YImages = xyStageImageProperties.YImages;
            StartPosition = xyStageImageProperties.StartPostion;
            IsStepSizeLocked = xyStageImageProperties.isStepSizeLocked;
        }
        /// <summary>
        /// List of all positions to be visited for montaging of the target
        /// </summary>
        public decimal[] Positions
        {
            get { return this.positions; }
            // Raises on every assignment without comparing, so re-setting the same array still
            // notifies, while element edits never do.
            set
            {
                this.positions = value;
                this.OnPropertyChanged("Positions");
            }
        }
        private decimal stepSizeX;
        /// <summary>
        /// Step size used for montaging in x if used.
        /// </summary>
        public decimal StepSizeX
        {
            get { return this.stepSizeX; }
            set
            {
                // Decimal equality compares value and ignores trailing zeros. For example, 1.0 and
                // 1.00 count as equal and raise nothing.
                if (this.stepSizeX != value)
                {
                    this.stepSizeX = value;
                    this.OnPropertyChanged("StepSizeX");
                }
            }
        }
        private decimal stepSizeY;

        /// <summary>
        /// Step size used for montaging in y if used.
        /// </summary>
        public decimal StepSizeY
        {
            get { return this.stepSizeY; }
            set
            {
                if (this.stepSizeY != value)
                {
                    this.stepSizeY = value;
                    this.OnPropertyChanged("StepSizeY");
                }
            }
        }

        private decimal xImages;
        /// <summary>
        /// Number of positions to be visited along the X axis (columns).
        /// </summary>
        public decimal XImages
        {
            get { return this.xImages; }
            set
            {
                // The count is a decimal, so a fractional value such as 2.5 is accepted here, and
                // nothing rounds it.
                if (this.xImages != value)
                {
                    this.xImages = value;
                    this.OnPropertyChanged("XImages");
                }
            }
        }
        private decimal yImages;
        /// <summary>
        /// Number of positions to be visited along the Y axis (rows).
        /// </summary>
        public decimal YImages
        {
            get { return this.yImages; }
            set
            {
                if (this.yImages != value)
                {
                    this.yImages = value;
                    this.OnPropertyChanged("YImages");
                }
            }
        }
        private decimal[] startPosition;
        /// <summary>
        /// Stage start position for the imaging target.
        /// </summary>
        public decimal[] StartPosition
        {
            get { return this.startPosition; }
            set
            {
                // Like Positions, this always raises and keeps the array by reference.
                this.startPosition = value;
                this.OnPropertyChanged("StartPosition");
            }
        }
        private bool isStepSizeLocked;
        /// <summary>
        /// Current <see cref="XImages"/> and <see cref="YImages"/> are locked.
        /// </summary>
        public bool IsStepSizeLocked
        {
            get { return this.isStepSizeLocked; }
            set
            {
                if (this.isStepSizeLocked != value)
                {
                    this.isStepSizeLocked = value;
                    this.OnPropertyChanged("IsStepSizeLocked");
                }
            }
        }

    }
}
