/*
 * Connects to a temperature controller over a serial port, asks it for readings on a one-second
 * timer and turns the replies into bindable sensor values. Init configures the port, lets
 * IndigoTController open the session, sends a first request, starts the timer and hooks
 * DataReceived. Timer_Tick and LineRecieved share the ReadingTemp flag, so a new request goes out
 * only after the previous one was answered or after a whole tick passed with no answer. A read or
 * write exception disconnects and raises Error with the exception text.
 */
using MiteRex.LowLevelDeviceControl;
using MiteRex.Properties;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Forms;

namespace MiteRex.HighLevelDeviceControl
{
    public class CryoSystem
    {


        /// <summary>
        /// Raised by Timer_Tick and DataRecieved only after Disconnect has run, so handlers already
        /// see isConnected as false.
        /// </summary>
        public event EventHandler<string> Error;
        public SensorViewModel sensorViewModel = new SensorViewModel();
        /// <summary>
        /// Holds the result of the last IndigoTController.Init. Init returns it, so a call made
        /// while the port is already open returns the previous result unchanged.
        /// </summary>
        private int error = 0;
        /// <summary>
        /// Set when a temperature request is sent and cleared by any received line or by the
        /// following tick. If no replies come, requests go out on every second tick.
        /// </summary>
        private bool ReadingTemp = false;
        private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        private IndigoTController IndigoTController = new IndigoTController();
        public SerialPortSpecial CryoPort = new SerialPortSpecial();
        public CryoProperties properties = new CryoProperties();

        /// <summary>
        /// Holds one logged sample: three temperatures and the time they were read. The setters
        /// raise PropertyChanged only when the value really changes.
        /// </summary>
        public class LoggerViewModel : INotifyPropertyChanged
        {


            private float sensor1Temp;

            public float Sensor1Temp
            {
                get { return sensor1Temp; }
                set
                {
                    if (sensor1Temp != value)
                    {
                        sensor1Temp = value;
                        OnPropertyChanged(nameof(Sensor1Temp));
                    }
                }
            }

            private float sensor2Temp;

            public float Sensor2Temp
            {
                get { return sensor2Temp; }
                set
                {
                    if (sensor2Temp != value)
                    {
                        sensor2Temp = value;
                        OnPropertyChanged(nameof(Sensor2Temp));
                    }
                }
            }

            private float sensor3Temp;

            public float Sensor3Temp
            {
                get { return sensor3Temp; }
                set
                {
                    if (sensor3Temp != value)
                    {
                        sensor3Temp = value;
                        OnPropertyChanged(nameof(Sensor3Temp));
                    }
                }
            }


            private DateTime currentDateTime;
            public DateTime CurrentDateTime
            {
                get { return currentDateTime; }
                set
                {
                    if (currentDateTime != value)
                    {
                        currentDateTime = value;
                        OnPropertyChanged(nameof(CurrentDateTime));
                    }
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            protected virtual void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Holds the live values bound by the UI. Unlike LoggerViewModel, each setter raises
        /// PropertyChanged on every assignment, even for an equal value, so a repeated reading
        /// still notifies.
        /// </summary>
        public class SensorViewModel : INotifyPropertyChanged
        {
            private ObservableCollection<LoggerViewModel> _OutputLogger = new ObservableCollection<LoggerViewModel>();
            public ObservableCollection<LoggerViewModel> OutputLogger
            {
                get { return _OutputLogger; }
                set
                {
                    _OutputLogger = value;
                    OnPropertyChanged(nameof(OutputLogger));
                }
            }

            private float _sensorValue1;
            private float _sensorValue2;
            private float _sensorValue3;
            private float _sensorValue4;

            public float SensorValue1
            {
                get { return _sensorValue1; }
                set
                {
                    _sensorValue1 = value;
                    OnPropertyChanged("SensorValue1");
                }
            }

            public float SensorValue2
            {
                get { return _sensorValue2; }
                set
                {
                    _sensorValue2 = value;
                    OnPropertyChanged("SensorValue2");
                }
            }

            public float SensorValue3
            {
                get { return _sensorValue3; }
                set
                {
                    _sensorValue3 = value;
                    OnPropertyChanged("SensorValue3");
                }
            }
            public float SensorValue4
            {
                get { return _sensorValue4; }
                set
                {
                    _sensorValue4 = value;
                    OnPropertyChanged("SensorValue4");
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            public void OnPropertyChanged(string _PropertyName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(_PropertyName));
                }
            }

        }

        public virtual void InvokeError(string Errors)
        {
            Error?.Invoke(this, Errors);
        }
        /// <summary>
        /// Set by SetLogger and checked on each parsed reply to decide whether a row is appended to
        /// OutputLogger.
        /// </summary>
        bool Log = false;

        /// <summary>
        /// Returns 0 on success or the controller's error code, and IndigoTController.Init fills
        /// ID_ERROR. If the port is already open, nothing is done. The port runs at 9600 baud with
        /// 8 data bits, no parity and one stop bit, and has 2-second read and write timeouts.
        /// </summary>
        public int Init(ref string ID_ERROR, string COMPORT)
        {
            ReadingTemp = false;
            if (!CryoPort.IsOpen)
            {
                CryoPort.SetSerialPortSpecial(COMPORT, 9600, Parity.None, 8, StopBits.One);
                CryoPort.ReadTimeout = 2000;
                CryoPort.WriteTimeout = 2000;

                error = IndigoTController.Init(ref ID_ERROR, CryoPort);

                if (error == 0)
                {
                    properties.isConnected = true;

                    // Sends the first request at once instead of waiting a second for the first
                    // tick. ReadingTemp is still false, so the first tick sends another request.
                    IndigoTController.AskForTemperature(CryoPort);
                    Start();
                    CryoPort.DataReceived -= DataRecieved; // once, however often Init runs
                    CryoPort.DataReceived += DataRecieved;
                }
                else
                {
                    try
                    {
                        // Closes a failed session so the next Init finds the port shut and tries
                        // again. Any exception from closing is ignored.
                        Disconnect();
                    }
                    catch { }
                }

                // The values are zeroed after both success and failure, so the UI never shows a
                // reading from an earlier session.
                sensorViewModel.SensorValue1 = 0;
                sensorViewModel.SensorValue2 = 0;
                sensorViewModel.SensorValue3 = 0;
                sensorViewModel.SensorValue4 = 0;
            }
            return error;
        }

        /// <summary>
        /// Each call creates a new 1000 ms timer, which replaces any interval set earlier with
        /// SetCallerTime.
        /// </summary>
        private void Start()
        {
            timer = new System.Windows.Forms.Timer
            {
                Interval = 1000
            };
            timer.Tick += Timer_Tick;
            timer.Start();
            timer.Enabled = true;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (properties.isConnected)
                {
                    if (!ReadingTemp)
                    {
                        ReadingTemp = true;
                    Console.WriteLine("Asking for temp...");

                        IndigoTController.AskForTemperature(CryoPort);
                    }
                    else
                    {
                        ReadingTemp = false; // no answer for a whole tick: ask again on the next
                    }
                }
            }
            catch (Exception f)
            {
                Disconnect();
                InvokeError("Failure to write to device " + f.ToString());
            }
        }

        /// <summary>
        /// Stops polling before closing the port. Errors from either step are swallowed, and
        /// isConnected is cleared in every case, so later ticks and received data are ignored.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                timer.Stop();
                timer = new System.Windows.Forms.Timer();
                CryoPort.Close();
            }
            catch
            { }
            properties.isConnected = false;
        }

        /// <summary>
        /// Reads one line for each DataReceived event. Data that arrives while disconnected is not
        /// read by this handler.
        /// </summary>
        private void DataRecieved(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (properties.isConnected)
                {
                    LineRecieved(CryoPort.ReadLineWithEvent());
                }
                else
                {
                }
            }
            catch (Exception f)
            {
                Disconnect();
                InvokeError("Error reading data " + f);
            }
        }

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Float, so "12.5", "-3.0" and "1.5e2"
        /// (giving 150) are accepted. Text that fails to parse gives 0 instead of an exception.
        /// </summary>
        public float GetValue(string Val)
        {
            float Out = 0;

            float.TryParse(Val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out Out); // the device's decimal point

            return Out;
        }

        public void SetLogger(bool Logger)
        {
            Log = Logger;
        }

        /// <summary>
        /// Changes only the current timer. Init and Disconnect each replace that timer, so call
        /// this after Init if the new interval should last.
        /// </summary>
        public void SetCallerTime(int ms)
        {
            timer.Interval = ms;
        }

        /// <summary>
        /// For a line such as "TEMP(12.5)(-3.0)(4.2)", splitting on '(' gives four parts, which
        /// passes the greater-than-3 test. Parts 1 to 3 are cut at ')' into "12.5", "-3.0" and
        /// "4.2" and go into SensorValue1 to SensorValue3. Lines without "TEMP", or with fewer than
        /// three '(', change nothing, and any exception in this block is ignored.
        /// </summary>
        private void LineRecieved(string line)
        {
            try { 
            if (line.Contains("TEMP"))
            {
                if (line.Split(new[] { '(' }).Count() > 3)
                {
                    string temp1 = line.Split(new[] { '(' })[1].Split(new[] { ')' })[0];

                    sensorViewModel.SensorValue1 = GetValue(temp1);

                    string temp2 = line.Split(new[] { '(' })[2].Split(new[] { ')' })[0];

                    sensorViewModel.SensorValue2 = GetValue(temp2);

                    string temp3 = line.Split(new[] { '(' })[3].Split(new[] { ')' })[0];

                    sensorViewModel.SensorValue3 = GetValue(temp3);

                    if (Log )
                    {
                        sensorViewModel.OutputLogger.Add(new LoggerViewModel() { CurrentDateTime = DateTime.Now, Sensor1Temp = sensorViewModel.SensorValue1,  Sensor2Temp = sensorViewModel.SensorValue2, Sensor3Temp = sensorViewModel.SensorValue3});
                    }
                }
                    
                


            }

        }
            catch { 
            }


            // Any received line, TEMP or not, counts as the answer and lets the next tick send a
            // new request.
            ReadingTemp = false;
}
    }
}
