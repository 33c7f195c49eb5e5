using System.ComponentModel;

namespace MiteRex
{
    /// <summary>
    /// Base of View Model class that implements <see cref="INotifyPropertyChanged"/>
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // The delegate is read once, so a handler removed on another thread cannot cause a
            // null call.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

}
