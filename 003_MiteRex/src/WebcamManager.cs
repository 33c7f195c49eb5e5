using AForge.Video.DirectShow;
using AForge.Video;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows;

/// <summary>
/// WebcamManager is designed for managing access to and interaction with a 
/// webcam or other video capture devices within your application.
/// </summary>
public class WebcamManager : INotifyPropertyChanged
{

    /// <summary>
    /// This is enumerated once, in the constructor. Devices attached later aren't listed until a
    /// new manager is created.
    /// </summary>
    private FilterInfoCollection videoDevices;
    private VideoCaptureDevice videoSource;

    private string connectionStatus;

    public event EventHandler<NewFrameEventArgs> NewFrameReceived;
    public event PropertyChangedEventHandler PropertyChanged;

    private bool isConnected;
    private bool isLive;
    private ImageSource liveImage;

    // Control State

    private bool isStartButtonEnabled;
    private bool isStopButtonEnabled;
    private bool isConnectButtonEnabled;
    private bool isDisconnectButtonEnabled;

    /// <summary>
    /// Determines if the Start Button is enabled or disabled.
    /// </summary>
    public bool IsStartButtonEnabled
    {
        get => isStartButtonEnabled;
        set
        {
            if (value != isStartButtonEnabled)
            {
                isStartButtonEnabled = value;
                OnPropertyChanged(nameof(IsStartButtonEnabled));
            }
        }
    }

    /// <summary>
    /// Determines if the Stop Button is enabled or disabled.
    /// </summary>
    public bool IsStopButtonEnabled
    {
        get => isStopButtonEnabled;
        set
        {
            if (value != isStopButtonEnabled)
            {
                isStopButtonEnabled = value;
                OnPropertyChanged(nameof(IsStopButtonEnabled));
            }
        }
    }

    /// <summary>
    /// Determines if the Connect Button is enabled or disabled.
    /// </summary>
    public bool IsConnectButtonEnabled
    {
        get => isConnectButtonEnabled;
        set
        {
            if (value != isConnectButtonEnabled)
            {
                isConnectButtonEnabled = value;
                OnPropertyChanged(nameof(IsConnectButtonEnabled));
            }
        }
    }

    /// <summary>
    /// Determines if the Disconnect Button is enabled or disabled.
    /// </summary>
    public bool IsDisconnectButtonEnabled
    {
        get => isDisconnectButtonEnabled;
        set
        {
            if (value != isDisconnectButtonEnabled)
            {
                isDisconnectButtonEnabled = value;
                OnPropertyChanged(nameof(IsDisconnectButtonEnabled));
            }
        }
    }


    /// <summary>
    /// Gets or sets the current connection status of the webcam.
    /// </summary>
    public string ConnectionStatus
    {
        get => connectionStatus;
        set
        {
            // String comparison is by value, so setting the same text again raises no event.
            if (value != connectionStatus)
            {
                connectionStatus = value;
                OnPropertyChanged(nameof(ConnectionStatus));
            }
        }
    }

    /// <summary>
    /// Is The Camera Connected to the application.
    /// </summary>
    public bool IsConnected
    {
        get => isConnected;
        set
        {
            if (value != isConnected)
            {
                isConnected = value;
                OnPropertyChanged(nameof(IsConnected));
            }
        }
    }

    /// <summary>
    /// This is true after StartStreaming and false after StopStreaming, a disconnect, a failed
    /// connect or a source error.
    /// </summary>
    public bool IsLive
    {
        get => isLive;
        set
        {
            if (value != isLive)
            {
                isLive = value;
                OnPropertyChanged(nameof(IsLive));
            }
        }
    }

    public ImageSource LiveImage
    {
        get => liveImage;
        set
        {
            // This compares by reference, so assigning a new ImageSource always notifies, even
            // with identical pixels.
            if (value != liveImage)
            {
                liveImage = value;
                OnPropertyChanged(nameof(LiveImage));
            }
        }
    }

    /// <summary>
    /// Triggers the PropertyChanged event to support two-way binding and property change notifications.
    /// </summary>
    /// <param name="propertyName">The name of the property that changed.</param>
    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// <para>Initializes a new instance of the WebcamManager class.</para>
    /// </summary>
    public WebcamManager()
    {
        Initialize();
    }

    private void Initialize()
    {
        // Device enumeration logic
        videoDevices = new FilterInfoCollection(FilterCategory.VideoInputDevice);

        // Only the status changes here. The button flags keep their default of false, so every
        // button starts disabled.
        if (videoDevices.Count == 0)
        {
            // Handle no devices found scenario
            ConnectionStatus = "No Devices Found";
        }
    }

    /// <summary>
    /// Gets A List of available web cams.
    /// </summary>
    /// <returns>A List Of Strings of Web cams names.</returns>
    public List<string> GetAvailableWebcams()
    {
        List<string> webcams = new List<string>();
        foreach (FilterInfo device in videoDevices)
        {
            Console.WriteLine(device.Name);
            webcams.Add(device.Name);
        }

        return webcams;
    }

    /// <summary>
    /// Attempts to get a Web Cam By its name.
    /// </summary>
    /// <param name="webCamName">The name of the web cam to get.</param>
    /// <returns>The wecbam that matches the name. Otherwise null.</returns>
    public FilterInfo GetAvailableWebcams(string webCamName)
    {
        // The first exact, case-sensitive name match wins. With duplicate names, later devices
        // can't be chosen.
        for (int i = 0; i < videoDevices.Count; i++)
        {
            if (videoDevices[i].Name == webCamName)
            {
                return (videoDevices[i]);
            }
        }

        return null;
    }

    /// <summary>
    /// The Application Connects to a webcam to get its data.
    /// </summary>
    /// <param name="webcamName">The name of the webcam the app will connect with.</param>
    public void ConnectToWebcam(string webcamName)
    {
        FilterInfo deviceToConnect = GetAvailableWebcams(webcamName);
        if (deviceToConnect != null)
        {
            // Webcam found, start using it
            videoSource = new VideoCaptureDevice(deviceToConnect.MonikerString);
            IsLive = false;
            this.IsConnected = true;
            // Handlers are attached before Start can run, so the first frame and early errors
            // reach this manager.
            videoSource.NewFrame += VideoSource_NewFrame;
            videoSource.VideoSourceError += VideoSource_VideoSourceError;
            ConnectionStatus = "Still";

            //  Start Connect Enable Dissconect Disable
            IsStartButtonEnabled = true;
            IsStopButtonEnabled = false;
            IsConnectButtonEnabled = false;
            IsDisconnectButtonEnabled = true;
        }
        else
        {
            // Webcam not found, handle this scenario
            ConnectionStatus = $"Webcam '{webcamName}' not found.";
            IsLive = false;
            IsConnected = false;

            //  Start Connect Enable Dissconect Disable
            IsStartButtonEnabled = false;
            IsStopButtonEnabled = false;
            IsConnectButtonEnabled = true;
            IsDisconnectButtonEnabled = false;

        }
    }

    /// <summary>
    /// The Program Says Goodbye To the Camera and kills connection.
    /// </summary>
    public void DisonnectFromWebcam()
    {
        // With no source, nothing changes: status and button flags stay as they were.
        if (videoSource != null)
        {
            // Capture is stopped before the handlers are detached. Clearing videoSource then makes
            // StartStreaming and StopStreaming do nothing until the next connect.
            videoSource.Stop();
            videoSource.NewFrame -= VideoSource_NewFrame;
            videoSource.VideoSourceError -= VideoSource_VideoSourceError;

            videoSource = null;

            ConnectionStatus = "Disconnected";
            IsLive = false;
            IsConnected = false;

            //  Start Connect Enable Dissconect Disable
            IsStartButtonEnabled = false;
            IsStopButtonEnabled = false;
            IsConnectButtonEnabled = true;
            IsDisconnectButtonEnabled = false;
        }
    }

    /// <summary>
    /// This runs on the capture thread, so the PropertyChanged events raised here come from that
    /// thread as well. videoSource is kept, so DisonnectFromWebcam can still release it.
    /// </summary>
    private void VideoSource_VideoSourceError(object sender, VideoSourceErrorEventArgs eventArgs)
    {
        IsLive = false;
        IsConnected = false;
        ConnectionStatus = $"Error: {eventArgs.Description}";
    }

    private void VideoSource_NewFrame(object sender, NewFrameEventArgs eventArgs)
    {
        // Frames arrive on the capture thread, not the UI thread. Subscribers must marshal before
        // touching WPF objects. The event args are passed on unchanged, with this manager as
        // sender.
        NewFrameReceived?.Invoke(this, eventArgs);
    }

    /// <summary>
    /// The program kindly asks the webcam to start sharing telemetry
    /// </summary>
    public void StartStreaming()
    {
        if (videoSource != null)
        {
            // Start returns before any frame arrives, so IsLive is true ahead of the first
            // NewFrameReceived.
            videoSource.Start();
            this.IsLive = true;
            this.ConnectionStatus = "Live";

            //  Start Connect Enable Dissconect Disable
            IsStartButtonEnabled = false;
            IsStopButtonEnabled = true;
            IsConnectButtonEnabled = false;
            IsDisconnectButtonEnabled = true;
        }
    }

    /// <summary>
    /// The program kindly asks the webcam to stall share telemetry
    /// </summary>
    public void StopStreaming()
    {
        if (videoSource != null)
        {
            // SignalToStop returns without waiting for the capture thread. A frame may still
            // arrive after IsLive becomes false.
            videoSource.SignalToStop();
            this.IsLive = false;
            this.ConnectionStatus = "Still";

            //  Start Connect Enable Dissconect Disable
            IsStartButtonEnabled = true;
            IsStopButtonEnabled = false;
            IsConnectButtonEnabled = false;
            IsDisconnectButtonEnabled = true;
        }
    }
}
