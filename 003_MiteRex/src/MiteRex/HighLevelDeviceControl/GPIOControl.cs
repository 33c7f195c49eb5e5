/*
 * Switches the lines of a light/GPIO output board through one of four back ends chosen at Init.
 * DevTech, IndigoGPIO and Cooled controllers use the shared GPIOPort, while Simulation opens no
 * port. Init stores the choice in GPIOControlType, and TogglePorts, TogglePortsOff, SetFan,
 * Disconnect and the received-data handler all switch on it. A successful switch raises
 * GPIOStatusChange with eight flags, one per line. An exception during toggling raises GPIOError
 * and disconnects. IndigoGPIO and Cooled also subscribe to DataReceived, and IndigoGPIO text
 * containing "BT" is forwarded through ControllerBTInput.
 */
using MiteRex.LowLevelDeviceControl;
using MiteRex.Properties;
using System;
using System.IO.Ports;
using System.Security.AccessControl;
using System.Windows.Forms;

namespace MiteRex.HighLevelDeviceControl
{

    public class GPIOControl
    {

        public enum GPIOType
        {
            DevTech,
            Simulation,
            IndigoGPIO, 
            Cooled
        }

        DevTech DevLight = new DevTech();
        IndigoGPIOController IndigoGPIOController = new IndigoGPIOController();
        Cooled cooLed = new Cooled();

        public SerialPortSpecial GPIOPort = new SerialPortSpecial();



        public DevProperties properties = new DevProperties();

        public GPIOType GPIOControlType { get; internal set; }

        bool[] Status = new bool[3];
        int[] LightStatus = new int[8];

        /// <summary>
        /// Holds the last state sent with SetFan. It changes only after ToggleRelay returns without
        /// throwing.
        /// </summary>
        public bool FanState = false;

        public event EventHandler<string> GPIOError;

        /// <summary>
        /// Carries the eight line states after a switch; TogglePortsOff sends all false.
        /// </summary>
        public event EventHandler<bool[]> GPIOStatusChange;

        /// <summary>
        /// Raised with the raw received text when an IndigoGPIO controller sends anything
        /// containing "BT".
        /// </summary>
        public event EventHandler<string> ControllerBTInput;
        /// <summary>
        /// Toggle failures and IndigoGPIO read timeouts land here. Handlers are told first, then
        /// the connection for the current type is closed, and the error text from Disconnect is
        /// dropped.
        /// </summary>
        public virtual void InvokeLightError(string Event)
        {
            GPIOError?.Invoke(this, Event);

            string Err = "";
            Disconnect(ref Err);
        }

        public virtual void InvokeGPIOStatusChange(bool[] Status)
        {
            GPIOStatusChange?.Invoke(this, Status);
        }

        public virtual void InvokeBTEvent(string Status)
        {
            ControllerBTInput?.Invoke(this, Status);
        }

        /// <summary>
        /// Returns false both when properties is null and when it reports no connection.
        /// </summary>
        public bool CheckIfConnected()
        {
            bool is_connected = false;

            if (properties != null)
            {
                if (properties.isConnected)
                {
                    is_connected = true;
                }
            }
            return is_connected;
        }

        /// <summary>
        /// Reads whatever text is waiting. Only a TimeoutException of exactly that type, on an
        /// IndigoGPIO controller, is reported and disconnects. Every other exception is dropped and
        /// the connection flag is left unchanged.
        /// </summary>
        private void DataRecieved(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                LineRecieved(GPIOPort.ReadExistingWithEvent());


            }
            catch (Exception err)
            {
                if (err.GetType() == typeof(TimeoutException) && GPIOControlType == GPIOType.IndigoGPIO)
                {
                    InvokeLightError("Timed out");

                }
            }

        }

        /// <summary>
        /// For IndigoGPIO, the whole chunk is forwarded when "BT" appears anywhere in it. For the
        /// other types the text has no effect.
        /// </summary>
        private void LineRecieved(string line)
        {
            switch (GPIOControlType)
            {

                case GPIOType.IndigoGPIO:


                    if (line.Contains("BT"))
                    {
                        InvokeBTEvent(line);
                    }
                    break;

                case GPIOType.Cooled:


                    break;
            }




        }

        /// <summary>
        /// GPIOControlType is overwritten before the connection check, so calling Init while
        /// connected changes which back end later calls use, without opening anything. Returns 0 on
        /// success, when already connected, and for Simulation. Otherwise it returns the
        /// controller's code, with ID_ERROR filled by it.
        /// </summary>
        public int Init(ref string ID_ERROR, string COMPORT, GPIOType gpioType = GPIOType.DevTech)
        {
            int error = 0;

            GPIOControlType = gpioType;

            if (!properties.isConnected)
            {
                switch (gpioType)
                {
                    case GPIOType.DevTech:
                        // DevTech and Cooled use 9600 baud and IndigoGPIO uses 115200. All use 8
                        // data bits, no parity and one stop bit, with 500 ms timeouts.
                        GPIOPort.SetSerialPortSpecial(COMPORT, 9600, Parity.None, 8, StopBits.One);
                        GPIOPort.ReadTimeout = 500;
                        GPIOPort.WriteTimeout = 500;

                        error = DevLight.init(ref ID_ERROR, GPIOPort);

                        // DevTech never subscribes to DataReceived, so its replies do not reach
                        // LineRecieved.
                        if (error == 0)
                        {
                            properties.isConnected = true;
                        }
                        else
                        {
                            properties.isConnected = false;
                        }
                        break;

                    case GPIOType.Simulation:
                        properties.isConnected = true;
                        // Simulation fills ID_ERROR with a fixed label and reports a connection
                        // without touching GPIOPort.
                        ID_ERROR = "Light Control Simulator";
                        break;

                    case GPIOType.IndigoGPIO:
                        GPIOPort.SetSerialPortSpecial(COMPORT, 115200, Parity.None, 8, StopBits.One);
                        GPIOPort.ReadTimeout = 500;
                        GPIOPort.WriteTimeout = 500;

                        error = IndigoGPIOController.Init(ref ID_ERROR, GPIOPort);

                        if (error == 0)
                        {
                            properties.isConnected = true;
                            // Subscribes only after a successful session; Disconnect removes the
                            // handler again.
                            GPIOPort.DataReceived += DataRecieved;
                        }
                        else
                        {
                            properties.isConnected = false;
                        }
                        break;

                    case GPIOType.Cooled:
                        GPIOPort.SetSerialPortSpecial(COMPORT, 9600, Parity.None, 8, StopBits.One);
                        GPIOPort.ReadTimeout = 500;
                        GPIOPort.WriteTimeout = 500;

                        error = cooLed.Init(ref ID_ERROR, GPIOPort);

                        if (error == 0)
                        {
                            properties.isConnected = true;
                            GPIOPort.DataReceived += DataRecieved;
                        }
                        else
                        {
                            properties.isConnected = false;
                        }
                        break;

                }
            }

            return error;
        }

        /// <summary>
        /// Turns every line off for the current type and reports errors through GPIOError instead
        /// of a return value. When not connected, nothing is sent and no status event is raised,
        /// except for Simulation, which always reports all lines off.
        /// </summary>
        public void TogglePortsOff()
        {
            switch(GPIOControlType)
            {
                case GPIOType.DevTech:
                    try
                    {
                        if (properties.isConnected)
                        {
                            // DevTech takes three line flags, yet the event still reports eight
                            // falses.
                            DevLight.setLight(false, false, false, GPIOPort, Status);
                            InvokeGPIOStatusChange(new bool[8]);
                        }
                        else
                        {

                        }
                    }
                    catch (Exception f)
                    {
                        InvokeLightError("Error toggling light ports: " + f.ToString());
                    }

                    break;

                case GPIOType.Simulation:
                    InvokeGPIOStatusChange(new bool[8]);
                    break;

                case GPIOType.IndigoGPIO:
                
                    try
                    {
                        if (properties.isConnected)
                        {
                            // IndigoGPIO is given six line flags, all false.
                            IndigoGPIOController.ToggleBNC(false, false, false, false, false, false, GPIOPort);
                            InvokeGPIOStatusChange(new bool[8]);
                        }
                        else
                        {

                        }
                    }
                    catch (Exception f)
                    {
                        InvokeLightError("Error toggling light ports: " + f.ToString());
                    }

                    break;

                case GPIOType.Cooled:

                    try
                    {
                        if (properties.isConnected)
                        {
                            cooLed.ToggleOff(GPIOPort);
                            InvokeGPIOStatusChange(new bool[8]);
                        }
                        else
                        {

                        }
                    }
                    catch (Exception f)
                    {
                        InvokeLightError("Error toggling light ports: " + f.ToString());
                    }

                    break;
            }
        }

        /// <summary>
        /// line1 to line8 are on/off states, and Line1Int to Line8Int are passed only to the Cooled
        /// controller. When not connected, nothing is sent, no event is raised and 0 is returned.
        /// Exceptions from a controller go to InvokeLightError and do not change the result.
        /// </summary>
        public int TogglePorts(bool line1, bool line2, bool line3, bool line4, bool line5, bool line6, bool line7, bool line8,
            int Line1Int,
          int Line2Int,
          int Line3Int,
          int Line4Int,
          int Line5Int,
          int Line6Int,
          int Line7Int,
          int Line8Int)
        {
            int ERROR = 0;

            if (properties.isConnected)
            {
                switch (GPIOControlType)
                {
         
                    case GPIOType.DevTech:
                        try
                        {
                            if (properties.isConnected)
                            {
                                DevLight.setLight(line1, line2, line3, GPIOPort, Status);
                                InvokeGPIOStatusChange(new bool[] { line1, line2, line3, false, false, false, false, false });
                            }
                            else
                            {
                                ERROR = 1;
                            }
                        }
                        catch (Exception f)
                        {
                            InvokeLightError("Error toggling light ports: " + f.ToString());
                        }

                        break;

                    case GPIOType.Simulation:
                        InvokeGPIOStatusChange(new bool[] { line1, line2, line3, line4, line5, line6, line7, line8 });
                        break; 

                    case GPIOType.IndigoGPIO:
                    
                        try
                        {
                            if (properties.isConnected)
                            {
     
                                // ToggleBNC receives line1 to line6, while the event echoes all
                                // eight inputs, line7 and line8 included.
                                IndigoGPIOController.ToggleBNC(line1, line2, line3, line4, line5, line6, GPIOPort);
                                InvokeGPIOStatusChange(new bool[] { line1, line2, line3, line4, line5, line6, line7, line8 });
                            }
                            else
                            {
                                ERROR = 1;
                            }
                        }
                        catch (Exception f)
                        {
                            InvokeLightError("Error toggling light ports: " + f.ToString());
                        }

                        break;

                    case GPIOType.Cooled:

                        try
                        {
                            if (properties.isConnected)
                            {

                                // Cooled is the only back end given all eight flags plus the eight
                                // Line*Int values.
                                cooLed.ToggleLights(line1, line2, line3, line4, line5, line6, line7, line8,
                                    Line1Int,
                                    Line2Int,
                                    Line3Int,
                                    Line4Int,
                                    Line5Int,
                                    Line6Int,
                                    Line7Int,
                                    Line8Int,
                                    GPIOPort);
                                InvokeGPIOStatusChange(new bool[] { line1, line2, line3, line4, line5, line6, line7, line8 });
                            }
                            else
                            {
                                ERROR = 1;
                            }
                        }
                        catch (Exception f)
                        {
                            InvokeLightError("Error toggling light ports: " + f.ToString());
                        }

                        break;
                }
            }
            return ERROR;
        }

        /// <summary>
        /// Acts only for a connected IndigoGPIO controller; for any other type the call is ignored.
        /// There is no catch here, so an exception from ToggleRelay reaches the caller and FanState
        /// keeps its old value.
        /// </summary>
        public void SetFan(bool Fan)
        {
            if (GPIOControlType == GPIOType.IndigoGPIO)
            {
                if (properties.isConnected)
                {
                    IndigoGPIOController.ToggleRelay(Fan, GPIOPort);
                    FanState = Fan;
                }
            }
        }

        /// <summary>
        /// Returns 0 on success. For IndigoGPIO or Cooled, if the disconnect throws, it returns 1
        /// with the exception text in ERROR and leaves isConnected true. DevTech returns
        /// CloseSession's code and clears the connection only when that code is 0; an exception
        /// there is swallowed and 0 is returned.
        /// </summary>
        public int Disconnect(ref string ERROR)
        {
            int Error = 0;

            switch(GPIOControlType)
            {
                case GPIOType.DevTech:
                    try
                    {
                        Error = DevLight.CloseSession(GPIOPort, ref ERROR);
                        if (Error == 0)
                        {
                            GPIOPort.DataReceived -= DataRecieved;
                            properties.isConnected = false;
                        }
                    }
                    catch
                    { }
                    break;

                case GPIOType.Simulation:
                    properties.isConnected = false;
                    break;

                case GPIOType.IndigoGPIO:
                    try
                    {
                        IndigoGPIOController.Disconnect(GPIOPort);
                        GPIOPort.DataReceived -= DataRecieved;
                        properties.isConnected = false;
                    }
                    catch (Exception ex)
                    {
                        ERROR = ex.ToString();
                        Error = 1;
                    }
                    break;

                case GPIOType.Cooled:
                    try
                    {
                        cooLed.Disconnect(GPIOPort);
                        GPIOPort.DataReceived -= DataRecieved;
                        properties.isConnected = false;
                    }
                    catch (Exception ex)
                    {
                        ERROR = ex.ToString();
                        Error = 1;
                    }

                    break;
            }

            return Error;

        }
    }


}
