/*
 * Drives one filter changer: a slider or a wheel through their serial driver classes, or a
 * simulation that needs no port. Init configures FilterPort for the chosen type, connects the
 * driver and subscribes to serial data. After that, Move sends commands and records the target in
 * properties.FilterPosition. Completion and faults arrive asynchronously. Incoming lines are
 * parsed per type and raise filterInPosition, or go through InvokeErrorFilter, which disconnects
 * the unit before raising filterError. A Move on a connected unit raises filterIsMoving, which is
 * later followed by an in-position or error event.
 */
using MiteRex.LowLevelDeviceControl;
using MiteRex.Properties;
using System;
using System.IO.Ports;
using System.Threading;

namespace MiteRex.HighLevelDeviceControl
{
    public class FilterHardware
    {
        public FilterProperties properties;
        
        public delegate void FilterError();

        public event FilterError filterError;

        public virtual void InvokeFilterErrorEvent()
        {
            if (this.filterError != null)
            {
                this.filterError();
            }
        }

        /// <summary>
        /// ErrorString is stored before the event so handlers can read it, and disconnect failures
        /// are swallowed so filterError is still raised.
        /// </summary>
        public void InvokeErrorFilter(string Error)
        {
            this.ErrorString = Error;
            try
            {
                String error = "";
                this.Disconnect(ref error);
            }
            catch { }
            this.InvokeFilterErrorEvent();
        }

        public delegate void FilterInPosition();

        public event FilterInPosition filterInPosition;

        public virtual void InvokefilterInPositionUpdateEvent()
        {
            if (this.filterInPosition != null)
            {
                this.filterInPosition();
            }
        }

        public void InvokeFilterInPosition()
        {
            this.isMoving = false;
            this.InvokefilterInPositionUpdateEvent();
        }

        public delegate void FilterMoving();

        public event FilterMoving filterIsMoving;

        public virtual void InvokeFilterMovingEvent()
        {
            if (this.filterIsMoving != null)
            {
                this.filterIsMoving();
            }
        }

        public void InvokeFilterIsMoving()
        {
            isMoving = true;
            this.InvokeFilterMovingEvent();
        }

        /// <summary>
        /// False until Init has created properties, and false again after Disconnect or any error
        /// path that disconnects.
        /// </summary>
        public bool CheckIfConnected()
        {
            bool isConnected = false;
            if(properties != null)
            {
                if(properties.isConnected)
                {
                    isConnected = true;
                }
            }
            return isConnected;
        }

        private System.Timers.Timer CallBackTimer = new System.Timers.Timer();

        private bool isMoving = false;

        public string ErrorString = "";

        /// <summary>
        /// Both drivers are created up front and share FilterPort, but only the one matching
        /// FilterControlType is called.
        /// </summary>
        private ThorlabsFilterSlider filterSlider = new ThorlabsFilterSlider();
        private ThorlabsFilterWheel filterWheel = new ThorlabsFilterWheel();
        public SerialPortSpecial FilterPort = new SerialPortSpecial();

        /// <summary>
        /// The declared order gives each name its numeric code: Ok is 0, Over_Current 13 and
        /// CouldNotConvert 14. LineRecieved maps parsed codes to names by that position, so
        /// reordering members changes the reported names.
        /// </summary>
        public enum FilterSliderErrors
        {
            Ok,
            Communication_Time_Out,
            Mechanical_Time_Out,
            Cmd_Err,
            Value_Out_Of_Range,
            Module_Isolated,
            Module_Out_Of_Isolation,
            Init_Error,
            Thermal_Error,
            Busy,
            Sensor_Error,
            Motor_Error,
            Out_Of_Range,
            Over_Current,
            CouldNotConvert
        }

        public enum FilterType
        {
            Slider,
            Simulation,
            Wheel
        }

        private MoveEnum filterStartPosition = MoveEnum.Filter1;

        private delegate void LineReceivedEvent(string line);

        /// <summary>
        /// Runs on the serial event thread for each line read, and lines arriving while the unit is
        /// not marked connected are ignored. Simulation has no case here because its completion
        /// comes from a timer.
        /// </summary>
        private void LineRecieved(String line)
        {
            if(properties.isConnected)
            {
                switch (this.FilterControlType)
                {
                    case FilterType.Slider:
                        if (line.Contains("0PO"))
                        {
                            this.InvokeFilterInPosition();
                        }else if(line.Contains("0GS"))
                {
                            int code = (int)FilterSliderErrors.CouldNotConvert;
                            try
                            {
                                // The code is the hex text after the first 'S'. Example: a line
                                // "0GS0C" gives "0C", which parses to 12 and is reported as
                                // Out_Of_Range. If nothing follows the S or it is not hex, the
                                // code stays CouldNotConvert, and a code with no matching member
                                // gives an empty name.
                                string errorString = line.Split('S')[1];
                                code = int.Parse(errorString, System.Globalization.NumberStyles.HexNumber);
                            }
                            catch
                            {

                            }
                            // Every such status line is reported as an error, code 0 included, and
                            // the report disconnects this unit.
                            this.InvokeErrorFilter("Error from filter wheel {" + line.Trim() + " ErrCode = " + Enum.GetName(typeof(FilterSliderErrors), code) + "}");
                        }
                        break;
                    case FilterType.Wheel:
                        // Whatever is already buffered is appended, and any '>' in the combined
                        // text is treated as completion.
                        line += FilterPort.ReadExisting();
                        if(line.Contains(">"))
                        {
                            InvokeFilterInPosition();
                        }
                        break;
                }
            }
        }
        public FilterType FilterControlType { get; internal set; }

        /// <summary>
        /// Returns 0 on success, otherwise the driver's code, or 1 if the follow-up step throws.
        /// properties is replaced on every call, so any earlier FilterPosition is lost.
        /// </summary>
        public int Init(ref String ID_ERROR, String COMPORT, FilterType type = FilterType.Slider, MoveEnum startPosition = MoveEnum.Filter1)
        {
            int retVal = 0;
            this.properties = new FilterProperties();
            this.FilterControlType = type;
            this.filterStartPosition = startPosition;
            if (!this.properties.isConnected)
            {
                switch (type)
                {
                    case FilterType.Slider:
                        this.FilterPort.SetSerialPortSpecial(COMPORT, 9600, Parity.None, 8, StopBits.One);
                        this.FilterPort.ReadTimeout = 1000;
                        this.FilterPort.WriteTimeout = 1000;
                        retVal = filterSlider.Init(ref ID_ERROR, FilterPort);
                        filterInPosition -= OriginComplete; // once, however often Init runs
                        filterInPosition += OriginComplete;
                        if (retVal == 0)
                        {
                            try
                            {
                                // The handler is attached before homing is sent. isConnected is
                                // set only once Home returns without throwing, and LineRecieved
                                // ignores lines until then.
                                this.FilterPort.DataReceived += new SerialDataReceivedEventHandler(this.DataRecieved);
                                this.filterSlider.Home(this.FilterPort);

                                this.properties.isConnected = true;
                            }
                            catch
                            {
                                String Error = "";
                                Disconnect(ref Error);
                                ID_ERROR = "Error occured homing, device has been removed";
                                this.properties.isConnected = false;

                                retVal = 1;
                            }
                        }
                        else
                        {
                            this.properties.isConnected = false;
                        }
                        break;
                    case FilterType.Simulation:
                        // No port is needed; marking connected first lets Move run, and its timer
                        // reports the start position one second later.
                        this.properties.isConnected = true;
                        ID_ERROR = "Filter Changer Simulator";
                        this.Move(filterStartPosition);
                        break;

                    case FilterType.Wheel:
                        // Unlike the slider, the wheel is not homed at start-up; once connected it
                        // is moved straight to the start position.
                        this.FilterPort.SetSerialPortSpecial(COMPORT, 115200, Parity.None, 8, StopBits.One);
                        this.FilterPort.ReadTimeout = 1000;
                        this.FilterPort.WriteTimeout = 1000;
                        retVal = filterWheel.Init(ref ID_ERROR, FilterPort);

                        if(retVal == 0)
                        {
                            try
                            {
                                this.FilterPort.DataReceived += new SerialDataReceivedEventHandler(this.DataRecieved);
                                this.properties.isConnected = true;
                                this.Move(filterStartPosition);
                            }
                            catch
                            {
                                String Error = "";
                                Disconnect(ref Error);
                                ID_ERROR = "Error occured homing, device has been removed";
                                this.properties.isConnected = false;

                                retVal = 1;
                            }
                        }
                        else
                        {
                            this.properties.isConnected = false;
                        }

                        break;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Removes itself first, so only the in-position that ends start-up homing triggers the
        /// move to the start position, and later in-position events pass through untouched.
        /// </summary>
        private void OriginComplete()
        {
            filterInPosition -= OriginComplete;
            this.Move(filterStartPosition);
        }

        /// <summary>
        /// For every type except the wheel, any read failure is reported as a timeout and
        /// disconnects the unit; wheel read failures are ignored.
        /// </summary>
        private void DataRecieved(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                LineRecieved(FilterPort.ReadLineWithEvent());
            }
            catch (Exception error)
            {
                if (this.FilterControlType != FilterType.Wheel)
                {               
                    this.InvokeErrorFilter("Timeout while reading {" + error.ToString() + "}");
                }
            }
        }

        public void Home()
        {
            this.Move(MoveEnum.Home);
        }
        /// <summary>
        /// Requires Init to have run, since properties is read without a null check. FilterPosition
        /// is updated before the command is sent, even if sending then fails: Filter3 stores 2, and
        /// Home stores 0, the same as Filter1.
        /// </summary>
        public void Move(MoveEnum moveEnum)
        {
            if (properties.isConnected)
            {
                this.properties.FilterPosition = (int)moveEnum;

                if (moveEnum == MoveEnum.Home)
                {
                    this.properties.FilterPosition = 0;
                }
                
                switch (this.FilterControlType)
                {
                    // For the slider, the moving event follows a command sent without error; a
                    // throw goes straight to InvokeErrorFilter, which disconnects the unit.
                    case FilterType.Slider:
                        try
                        {
                            if (moveEnum != MoveEnum.Home)
                            {
                                this.filterSlider.MovePosition(this.FilterPort, (int)moveEnum);
                            }
                            else
                            {
                                filterSlider.Home(this.FilterPort);
                            }
                            this.InvokeFilterIsMoving();
                        }
                        catch (Exception E)
                        {
                            this.InvokeErrorFilter("Failed to home {" + E.ToString() + "}");
                        }
                        break;
                    case FilterType.Simulation:
                        {
                            this.InvokeFilterIsMoving();
                            // Each simulated move gets its own one-shot 1000 ms timer, whose
                            // Elapsed handler runs on a thread-pool thread and raises the
                            // in-position event.
                            var timer = new System.Timers.Timer();
                            timer.AutoReset = false;
                            timer.Interval = 1000;
                            timer.Elapsed += SimFilterInPosition;
                            timer.Enabled = true;
                            timer.Start();
                        }
                        break;
                    case FilterType.Wheel:
                        try
                        {
                            // The wheel raises the moving event before sending, so listeners'
                            // moving flags are already set whenever the reply arrives.
                            this.InvokeFilterIsMoving();
                            if (moveEnum != MoveEnum.Home)
                            {
                                this.filterWheel.MovePosition(this.FilterPort, (int)moveEnum);
                            }
                            else
                            {
                                filterWheel.Home(this.FilterPort);
                            }
                        }
                        catch (Exception E)
                        {
                            this.InvokeErrorFilter("Failed to home {" + E.ToString() + "}");
                        }
                        break;
                }
            }
        }

        private void SimFilterInPosition(object sender, System.Timers.ElapsedEventArgs e)
        {
            this.InvokeFilterInPosition();
        }

        /// <summary>
        /// ERROR is never written here. The serial handler is removed using a new delegate
        /// instance, which works because delegates for the same method and target compare equal.
        /// Before Init, FilterControlType still holds its default, Slider.
        /// </summary>
        public void Disconnect(ref String ERROR)
        {
            switch (this.FilterControlType)
            {
                case FilterType.Slider:
                    try
                    {
                        this.FilterPort.DataReceived -= new SerialDataReceivedEventHandler(this.DataRecieved);
                        if (this.properties != null)
                        {
                            this.properties.isConnected = false;
                        }
                        this.filterSlider.Disconnect(this.FilterPort);
                    }
                    catch
                    {
                        this.properties.isConnected = false;
                    }
                    break;
                case FilterType.Simulation:
                    {
                        this.properties.isConnected = false;
                    }
                    break;
                case FilterType.Wheel:
                    try
                    {
                        this.FilterPort.DataReceived -= new SerialDataReceivedEventHandler(this.DataRecieved);
                        if (this.properties != null)
                        {
                            this.properties.isConnected = false;
                        }
                        this.filterWheel.Disconnect(this.FilterPort);
                    }
                    catch
                    {
                        this.properties.isConnected = false;
                    }
                    break;

            }
        }

        /// <summary>
        /// Members are cast to int as the drivers' position index and stored as FilterPosition, so
        /// Filter1 to Filter6 map to 0 to 5; Move handles Home separately.
        /// </summary>
        public enum MoveEnum
        {
            Filter1,
            Filter2,
            Filter3,
            Filter4,
            Filter5,
            Filter6,
            Home,
            UNDEF
        }
    }
}
