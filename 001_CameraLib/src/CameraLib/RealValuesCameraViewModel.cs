/*
 * A view model that raises PropertyChanged for a named property so bound views refresh; it defines
 * no properties of its own.
 */
using System.ComponentModel;

namespace CameraLib
{
    public class RealValuesCameraViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisedOnPropertyChanged(string _PropertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(_PropertyName));
            }
        }
    }
}
