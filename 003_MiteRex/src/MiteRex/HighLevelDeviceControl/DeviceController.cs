/*
 * Wraps a serial-attached microcontroller board as a polled device. Init opens the handshake
 * through the low-level board and, only on success, marks the controller connected and subscribes
 * to incoming lines. Each received line is parsed into EventFlags or Properties.JoystickValues;
 * callers read those and clear them with ResetFlags. ChangeReadType, AllowFeedback and Calibrate
 * forward commands to the board and throw when not connected. Disconnect detaches the line handler
 * before closing the session.
 */
using MiteRex.LowLevelDeviceControl;
using System;
using System.IO.Ports;
using System.Timers;

namespace MiteRex.HighLevelDeviceControl
{
    public class DeviceController
    {
        public Properties.ControllerProperties Properties=new Properties.ControllerProperties();
        public flags EventFlags=new flags();
        private MicroControllerControlBoard controlBoard=new MicroControllerControlBoard();
        private SerialPortSpecial MicroController = new SerialPortSpecial();
        private Timer timerFlags=new Timer();
        /// <summary>
        /// Returns 0 on success and the board's code on failure, with ID_ERROR filled by the board.
        /// Returns 1 if already connected, leaving the port untouched. The handler is attached only
        /// after a successful handshake, so a failed Init leaves no listener.
        /// </summary>
        public int Init(ref String ID_ERROR, String COMPORT)
        {
            int e = 0;
            if (!Properties.isConnected)
            {
                MicroController.SetSerialPortSpecial(COMPORT, 9600, Parity.None, 8, StopBits.One);
                MicroController.ReadTimeout = 5000;
                timerFlags.Interval = 100;
                e = controlBoard.Init(ref ID_ERROR, MicroController);
                if (e == 0)
                {
                    Properties.isConnected = true;
                    timerFlags.Enabled = true;
                    timerFlags.Start();
                    MicroController.DataReceived += MicroController_DataReceived;
                }
                else
                {
                    Properties.isConnected = false;
                }
            }
            else
            {
                e = 1;
            }
            return e;
        }
        /// <summary>
        /// The receive handler only sets these fields to true and never clears them. A consumer
        /// must call ResetFlags after handling an event, or the same event will be seen again.
        /// </summary>
        public class flags
        {
            public bool modeChange = false;
            public bool joyPress = false;
            public bool axisChange = false;
            public Properties.ControllerReadType readType=MiteRex.Properties.ControllerReadType.XY_Stage;
            public bool Error = false;
        }
        /// <summary>
        /// Clears the four event booleans. The last reported readType is kept.
        /// </summary>
        public void ResetFlags()
        {
            if (EventFlags.axisChange) { EventFlags.axisChange = false; }
            if (EventFlags.joyPress) { EventFlags.joyPress = false; }
            if (EventFlags.modeChange) { EventFlags.modeChange = false; }
            if (EventFlags.Error) { EventFlags.Error = false; }
        }
        #region Serial Port Method
        /// <summary>
        /// Reads one line per DataReceived event. A read timeout (5000 ms) or a line missing an
        /// expected '|' or ':' field throws. That exception is caught here and reported through
        /// EventFlags.Error, not raised to the caller.
        /// </summary>
        private void MicroController_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (Properties.isConnected)
                {
                    string data = MicroController.ReadLine();
                    if (data.Contains("JoyPressed"))
                    {
                        EventFlags.joyPress = true;
                    }
                    else if (data.Contains("ModeChange"))
                    {
                        EventFlags.modeChange = true;
                        // The second '|' field holds the mode. "XS" is tested before "XY". An
                        // unmatched field still sets modeChange but leaves readType unchanged.
                        string PortType = data.Split('|')[1];
                        if (PortType.Contains("XS")) { EventFlags.readType = MiteRex.Properties.ControllerReadType.X_Stage; }
                        else if (PortType.Contains("XY")) { EventFlags.readType = MiteRex.Properties.ControllerReadType.XY_Stage; }
                        else if (PortType.Contains("ZS")) { EventFlags.readType = MiteRex.Properties.ControllerReadType.Z_Stage; }
                    }
                    else if (data.Contains("Reading"))
                    {
                        string aux = data.Split('|')[1];
                        aux = aux.Remove(aux.Length - 1);
                        int X_temp=0;
                        int Y_temp=0;
                        // Example: "Reading|a|X:12|Y:-5" gives X_temp 12 and Y_temp -5.
                        // JoystickValues is replaced only when both values parse. axisChange is
                        // raised even when parsing fails.
                        if(data.Split('|')[2].Contains("X"))
                        {
                            string X_aux = data.Split('|')[2].Split(':')[1];
                            bool readParse = int.TryParse(X_aux, out X_temp);
                            string Y_aux = data.Split('|')[3].Split(':')[1];
                            readParse &= int.TryParse(Y_aux, out Y_temp);
                            if (readParse)
                            {
                                Properties.JoystickValues = new int[] { X_temp, Y_temp };
                            }
                            EventFlags.axisChange = true;
                        }
                        else
                        {
                            // A Reading line without an X field resets the values to zero and does
                            // not raise axisChange.
                            X_temp = 0;
                            Y_temp = 0;
                            Properties.JoystickValues = new int[] { X_temp, Y_temp };
                        }
                       
                    }
                    else
                    {
                        // Any unrecognised line also zeroes the joystick values, with no flag
                        // raised.
                        int X_temp = 0;
                        int Y_temp = 0;
                        Properties.JoystickValues = new int[] { X_temp, Y_temp };
                    }
                }
            }
            catch
            {
                EventFlags.Error = true;
            }
        }
        #endregion

        public void ChangeReadType(Properties.ControllerReadType readType)
        {
            if (Properties.isConnected)
            {
                controlBoard.SetReadMode(MicroController, readType);
            }
            else
            {
                throw new Exception("Controller not connected");
            }
        }
        public void AllowFeedback(bool Active)
        {
            if (Properties.isConnected)
            {
                controlBoard.Feedback(Active, MicroController);
            }
            else
            {
                throw new Exception("Controller not connected");
            }
        }
        /// <summary>
        /// The handler is detached during calibration so that the board's calibration exchange can
        /// read its own replies from the port without the handler consuming them.
        /// </summary>
        public void Calibrate()
        {
            if (Properties.isConnected)
            {
                MicroController.DataReceived -= MicroController_DataReceived;
                controlBoard.Calibrate(MicroController);
                MicroController.DataReceived += MicroController_DataReceived;
            }
            else
            {
                throw new Exception("Controller not connected");
            }
        }
        /// <summary>
        /// Returns 0 when already disconnected. If CloseSession fails, isConnected stays true, but
        /// the handler has already been removed, so no further events are parsed.
        /// </summary>
        public int Disconnect(ref String ERROR)
        {
            int e = 0;
            if (Properties.isConnected)
            {
                MicroController.DataReceived -= MicroController_DataReceived;
                e = controlBoard.CloseSession(MicroController, ref ERROR);
                if (e == 0)
                {
                    Properties.isConnected = false;
                }
                else
                {
                    Properties.isConnected = true;
                }
            }
            else
            {
                Properties.isConnected = false;
            }
            return e;
        }
    }
}
