/*
 * Wraps a Prepare settings object's step size and section count as bindable properties, copying
 * both through the setters so each one notifies if it differs from zero.
 */
namespace MiteRex
{
    public class PrepareViewModel : ViewModelBase
    {
        private double prepareStepSize;
        private double prepareSections;

        public PrepareViewModel(Properties.Prepare prepare)
        {
            this.PrepareStepSize = prepare.PrepareStepSize;
            this.PrepareSections = prepare.PrepareSections;
        }

        public double PrepareStepSize
        {
            get { return prepareStepSize; }
            set
            {
                // Exact != on doubles, unlike the epsilon test in ExperimentViewModel; because NaN
                // != NaN is true, assigning NaN notifies every time.
                if (prepareStepSize != value)
                {
                    prepareStepSize = value;
                    OnPropertyChanged("PrepareStepSize");
                }
            }
        }

        public double PrepareSections
        {
            get { return prepareSections; }
            set
            {
                if (prepareSections != value)
                {
                    prepareSections = value;
                    OnPropertyChanged("PrepareSections");
                }
            }
        }
    }
}
