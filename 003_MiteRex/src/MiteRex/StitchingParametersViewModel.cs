/*
 * Binds the three compensation values for one montage position; each setter stores the value and
 * raises PropertyChanged only when it changes.
 */
using System;

namespace MiteRex
{
    /// <summary>
    /// Exposure, gain and focus compensation for one montage position.
    /// </summary>
    public class StitchingParametersViewModel : ViewModelBase
    {
        private double exposureCompensation;
        private double gainCompensation;
        private int focusCompensation;

        public double ExposureCompensation
        {
            get { return this.exposureCompensation; }
            set
            {
                // double.Epsilon makes this a test for any difference at all: a change however
                // small notifies, and an equal value does not.
                if (Math.Abs(this.exposureCompensation - value) > double.Epsilon)
                {
                    this.exposureCompensation = value;
                    this.OnPropertyChanged("ExposureCompensation");
                }
            }
        }
        public double GainCompensation
        {
            get { return this.gainCompensation; }
            set
            {
                if (Math.Abs(this.gainCompensation - value) > double.Epsilon)
                {
                    this.gainCompensation = value;
                    this.OnPropertyChanged("GainCompensation");
                }
            }
        }
        public int FocusCompensation
        {
            get { return this.focusCompensation; }
            set
            {
                // The focus offset is an integer and is compared exactly, so setting the same
                // offset again raises nothing.
                if (this.focusCompensation != value)
                {
                    this.focusCompensation = value;
                    this.OnPropertyChanged("FocusCompensation");
                }
            }
        }
    }
}
