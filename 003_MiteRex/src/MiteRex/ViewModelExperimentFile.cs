using System.Collections.ObjectModel;
using MiteRex;

namespace MiteRex
{
    /// <summary>
    /// Main View Model containing all data for saving and loading an experiment file.
    /// </summary>

    public class ViewModelExperimentFile : ViewModelBase
    {
        private PrepareViewModel prepare;
        private ExperimentViewModel experiment;
        private ObservableCollection<ImagePropertiesViewModel> ImagePropertiesViews = new ObservableCollection<ImagePropertiesViewModel>();
        /// <summary>
        /// Constructor using <see cref="MiteRex.Properties.imgProps"/>.
        /// </summary>
        /// <param name="imgProps"></param>
        public ViewModelExperimentFile(MiteRex.Properties.imgProps imgProps)
        {
            // Both go through their setters, so PropertyChanged is raised once for each during
            // construction.
            Prepare = new PrepareViewModel(imgProps.AppSetup.Prepare);
            Experiment = new ExperimentViewModel(imgProps.AppSetup.Experiment);
            // One view model per entry of imgProps.ImageProperties, in the same order; an empty
            // list leaves the collection empty.
            foreach (MiteRex.Properties.ImageProperties imageProperties in imgProps.ImageProperties)
            {
                ImagePropertiesViews.Add(new ImagePropertiesViewModel(imageProperties));
            }
        }
        /// <summary>
        /// Sample holder data.
        /// </summary>
        public PrepareViewModel Prepare
        {
            get { return this.prepare; }
            set
            {
                // Assigning an equal value raises no notification.
                if (this.prepare != value)
                {
                    this.prepare = value;
                    this.OnPropertyChanged("Prepare");
                }
            }
        }
        /// <summary>
        /// List of imaging targets and their data.
        /// </summary>
        public ExperimentViewModel Experiment
        {
            get { return this.experiment; }
            set
            {
                if (this.experiment != value)
                {
                    this.experiment = value;
                    this.OnPropertyChanged("Experiment");
                }
            }
        }
    }
}
