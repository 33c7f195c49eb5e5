/*
 * Binding source for the main window's settings, status and sensor data. Most settable properties
 * write their new value into the user settings store and raise PropertyChanged. Only ComPort and
 * Opacity also save the store at once; the rest reach disk when the window closes. Double
 * properties are stored as int, so any fraction is dropped. Once SetModel has handed over a
 * CryoSystem, changes to the refresh rate and the logging flag are also pushed to that object.
 */
using MiteRex.HighLevelDeviceControl;
using OxyPlot;
using OxyPlot.Series;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;


namespace Cryo_Data_Monitor
{
    public class MainViewModel : INotifyPropertyChanged
    {

        private double _sensor1Target;
        public double Sensor1Target
        {
            get { return _sensor1Target; }
            set
            {
                _sensor1Target = value;
                // Stored as int: setting 12.7 keeps 12.7 in the field while the settings hold 12.
                Properties.Settings.Default.Sensor1Target = (int)value;
                OnPropertyChanged("Sensor1Target");
            }
        }

        private double _sensor2Target;
        public double Sensor2Target
        {
            get { return _sensor2Target; }
            set
            {
                _sensor2Target = value;
                Properties.Settings.Default.Sensor2Target = (int)value;
                OnPropertyChanged("Sensor2Target");
            }
        }
        private double _sensor3Target;
        public double Sensor3Target
        {
            get { return _sensor3Target; }
            set
            {
                _sensor3Target = value;
                Properties.Settings.Default.Sensor3Target = (int)value;
                OnPropertyChanged("Sensor3Target");
            }
        }

        private double _minTemperature;
        public double MinTemperature
        {
            get { return _minTemperature; }
            set
            {
                _minTemperature = value;
                Properties.Settings.Default.MinTemp = (int)value;
                OnPropertyChanged("MinTemperature");
            }
        }

        private double _maxTemperature;
        public double MaxTemperature
        {
            get { return _maxTemperature; }
            set { 
                _maxTemperature = value;
                Properties.Settings.Default.MaxTemp = (int)value;
                OnPropertyChanged("MaxTemperature"); 
            }
        }

        /// <summary>
        /// Starts at 5000 ms, the same as the settings default, until the window's constructor
        /// loads the saved Iterationsms.
        /// </summary>
        private double _controllerRefreshRate = 5000;
        public double ControllerRefreshRate
        {
            get { return _controllerRefreshRate; }
            set { 
                _controllerRefreshRate = value;
                Properties.Settings.Default.Iterationsms = (int)value;
                // Both checks skip the push until SetModel has supplied a system with properties.
                // The window's constructor sets this value before any connection, and Connect
                // applies the saved rate itself after a successful Init.
                if (CryoSystem != null)
                {
                   if (CryoSystem.properties != null)
                    {
                        CryoSystem.SetCallerTime((int)value);
                    }
                }
                OnPropertyChanged("ControllerRefreshRate"); }
        }

        private bool _enableAutoScroll = true;
        public bool EnableAutoScroll
        {
            get { return _enableAutoScroll; }
            set
            {
                _enableAutoScroll = value;
                Properties.Settings.Default.AutoScroll = value;
                OnPropertyChanged("EnableAutoScroll");
            }
        }

        private bool _enableLogging = true;
        public bool EnableLogging
        {
            get { return _enableLogging; }
            set
            {
                _enableLogging = value;
                Properties.Settings.Default.EnableLogging = value;
                // Same guard as the refresh rate: before a connection only the setting changes,
                // and Connect later passes the saved flag to SetLogger.
                if (CryoSystem != null)
                {
                    if (CryoSystem.properties != null)
                    {
                        CryoSystem.SetLogger(value);
                    }
                }
                OnPropertyChanged("EnableLogging");
            }
        }

        private string _tempSensor1String;
        public string TempSensor1String { 
            get { return _tempSensor1String; }
            set { 
                _tempSensor1String = value;
                Properties.Settings.Default.Sensor1Name = value;
                OnPropertyChanged("TempSensor1String");
            }
        }
        private string _tempSensor2String;
        public string TempSensor2String
        {
            get { return _tempSensor2String; }
            set
            {
                _tempSensor2String = value;
                Properties.Settings.Default.Sensor2Name = value;
                OnPropertyChanged("TempSensor2String");
            }
        }
        private string _tempSensor3String;
        public string TempSensor3String
        {
            get { return _tempSensor3String; }
            set {
                _tempSensor3String = value;
                Properties.Settings.Default.Sensor3Name = value;
                OnPropertyChanged("TempSensor3String");
            }
        }
        /// <summary>
        /// Not persisted; the window fills it with connection results and with error text raised by
        /// the CryoSystem.
        /// </summary>
        private string _status;
        public string Status
        {
            get { return _status; }
            set
            {
                _status = value;
                OnPropertyChanged("Status");

            }
        }

        private string _comport;
        public string ComPort
        {
            get { return _comport; }
            set
            {
                _comport = value;
                Properties.Settings.Default.Comport = value;
                // Saved at once rather than on close, so the chosen port is on disk even if the
                // window's Closing handler never runs; Connect reads the port from settings, not
                // from this property.
                Properties.Settings.Default.Save();
                OnPropertyChanged("ComPort");
            }
        }

        private double _opacity;
        public double Opacity
        {
            get { return _opacity; }
            set
            {
                _opacity = value;
                // The window reads this setting back on MouseLeave, so a new value shows the next
                // time the pointer leaves the window.
                Properties.Settings.Default.Opacity =  value;
                Properties.Settings.Default.Save();
                OnPropertyChanged("Opacity");
            }

        }

        /// <summary>
        /// Both fields are null until SetModel is called, which is why the setters above test
        /// CryoSystem first.
        /// </summary>
        private CryoSystem.SensorViewModel _sensorViewModel;
        private CryoSystem CryoSystem;

        /// <summary>
        /// Sets SensorViewModel first, which notifies bindings, then keeps CS so later refresh-rate
        /// and logging changes reach it. The window calls this after every Connect attempt,
        /// successful or not, replacing the earlier system.
        /// </summary>
        public void SetModel(CryoSystem CS)
        {
            SensorViewModel = CS.sensorViewModel;
            CryoSystem = CS;
        }

        public CryoSystem.SensorViewModel SensorViewModel
        {
            get { return _sensorViewModel; }
            set
            {
                // Reassigning the same instance raises no notification, so bindings refresh only
                // when a new system brings a new sensor view model.
                if (_sensorViewModel != value)
                {
                    _sensorViewModel = value;
                    OnPropertyChanged("SensorViewModel");
                }
            }
        }


        private LineSeries CreateLineSeries(string title, List<DataPoint> dataPoints)
        {
            var series = new LineSeries
            {
                Title = title,
                ItemsSource = dataPoints,
                DataFieldX = "XValue",
                DataFieldY = "YValue"
            };

            return series;
        }
        private List<DataPoint> GenerateDataPoints()
        {
            return new List<DataPoint>
    {
        new DataPoint(1, 2),
        new DataPoint(2, 3),
        new DataPoint(3, 1)
    };
        }

        private PlotModel _plotModel;
        /// <summary>
        /// Unlike SensorViewModel, this setter notifies on every assignment, even when the same
        /// PlotModel is set again.
        /// </summary>
        public PlotModel Model
        {
            get { return _plotModel; }
            set
            {
                _plotModel = value;
                OnPropertyChanged("Model");
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Does nothing while no binding has subscribed, as when the window's constructor sets
        /// properties before assigning DataContext.
        /// </summary>
        public void OnPropertyChanged(string _PropertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(_PropertyName));
        }

        public void UpdateModel()
        {
        }
    }
}
