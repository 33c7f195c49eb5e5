using System.ComponentModel;
using System.Runtime.CompilerServices;
using CameraLib;

/// <summary>
/// WebcamViewModel provides property change notifications for a webcam view within a WPF application.
/// </summary>
public class WebcamViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Occurs when a property is changed within the WebcamViewModel, enabling UI updates.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Triggers the PropertyChanged event to support two-way binding and property change notifications.
    /// </summary>
    /// <param name="propertyName">The name of the property that changed.</param>
    protected virtual void OnPropertyChanged(string propertyName)
    {
        // This does nothing when no handler is attached. Call it after the backing field changes,
        // so bindings read the new value.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
