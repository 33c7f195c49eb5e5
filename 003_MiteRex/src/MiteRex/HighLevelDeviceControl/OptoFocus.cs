/*
 * Drives a focus lens through one of three back ends: two serial-port drivers, and a simulation
 * that only records values. Init picks the back end, configures the shared serial port and sets
 * Properties.isConnected when the driver's init returns 0. Move and Disconnect do nothing unless
 * that flag is set, and they dispatch on the type chosen at Init. Driver failures during Move are
 * not thrown to the caller; they raise FocusErrorInvoked, with the exception text left in Error.
 */
using AForge.Video.DirectShow;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using MiteRex.LowLevelDeviceControl;
using System;
using System.IO.Ports;

namespace MiteRex.HighLevelDeviceControl
{
    public class OptoFocus
    {





        public delegate void FocusError();
        public enum FocusType
        {
            Optotune,
            Simulation,
            OptoEngineering
        }

        /// <summary>
        /// Init sets this on every call, even when the device is already connected and no new
        /// session is opened.
        /// </summary>
        public FocusType FocusControlType { get; internal set; }

        private LowLevelDeviceControl.Optotune optotune = new LowLevelDeviceControl.Optotune();

        private OptoEngineeringAOL OptoEngineeringAOL = new OptoEngineeringAOL();

        public Properties.FocusProperties Properties = new Properties.FocusProperties();

        /// <summary>
        /// Move raises this when a driver call throws; handlers can read Error for the exception
        /// text.
        /// </summary>
        public event FocusError FocusErrorInvoked;

        public virtual void InvokeFocusError()
        {
            FocusErrorInvoked?.Invoke();
        }


        /// <summary>
        /// Returns false when Properties is null as well as when the flag is unset, so callers need
        /// no null check of their own.
        /// </summary>
        public bool CheckIfConnected()
        {
            bool status = false;
            if (Properties != null)
            {
                if (Properties.isConnected)
                {
                    status = true;
                }
            }


            return status;
        }


        /// <summary>
        /// One port object serves both hardware back ends; Init reconfigures it, and Move and
        /// Disconnect pass it to whichever driver Init selected.
        /// </summary>
        public SerialPortSpecial OptoPort = new SerialPortSpecial();


        public string Error = "";
        /// <summary>
        /// Returns the driver's init code, where 0 means success. It also returns 0 when already
        /// connected, without touching the port, and for Simulation. ID_ERROR is cleared first,
        /// then filled by the driver or with the simulator label.
        /// </summary>
        public int Init(ref string ID_ERROR, string COMPORT, FocusType focusType = FocusType.Optotune)
        {
            int ret = 0;
            ID_ERROR = "";
            FocusControlType = focusType;
            if (!Properties.isConnected)
            {
                switch (FocusControlType)
                {
                    case FocusType.Optotune:
                        Error = "";
                        // Both hardware back ends use the same settings: 115200 baud, 8 data bits,
                        // no parity, one stop bit and 2-second timeouts.
                        OptoPort.SetSerialPortSpecial(COMPORT, 115200, Parity.None, 8, StopBits.One);
                        OptoPort.ReadTimeout = 2000;
                        OptoPort.WriteTimeout = 2000;
                        ret = optotune.init(ref ID_ERROR, OptoPort);

                        if (ret == 0)
                        {
                            Properties.isConnected = true;
                        }
                        else
                        {
                            Properties.isConnected = false;
                        }
                        break;
                    case FocusType.Simulation:
                        // Simulation opens no port, so Disconnect later has no session to close.
                        Properties.isConnected = true;
                        ID_ERROR = "Focus Simulator";
                        break;
                    case FocusType.OptoEngineering:
                        Error = "";
                        OptoPort.SetSerialPortSpecial(COMPORT, 115200, Parity.None, 8, StopBits.One);
                        OptoPort.ReadTimeout = 2000;
                        OptoPort.WriteTimeout = 2000;
                        ret = OptoEngineeringAOL.init(ref ID_ERROR, OptoPort);

                        if (ret == 0)
                        {
                            Properties.isConnected = true;
                        }
                        else
                        {
                            Properties.isConnected = false;
                        }
                        break;
                }
            }
            return ret;
        }

        public void Move(int Position)
        {
            if (Properties.isConnected)
            {
                switch (FocusControlType)
                {
                    case FocusType.Optotune:
                        try
                        {
                            optotune.Move(Position, OptoPort);
                            // The position is recorded only after the driver call returns, so a
                            // failed move leaves CurrentPosition at the last value that succeeded.
                            Properties.CurrentPosition = Position;
                        }
                        catch (Exception E)
                        {
                            Error = E.ToString();
                            InvokeFocusError();
                        }
                        break;
                    case FocusType.Simulation:
                        Properties.CurrentPosition = Position;
                        break;
                    case FocusType.OptoEngineering:
                        try
                        {
                            OptoEngineeringAOL.Move(Position, OptoPort);
                            Properties.CurrentPosition = Position;
                        }
                        catch (Exception E)
                        {
                            Error = E.ToString();
                            InvokeFocusError();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the driver's close code, or 0 for Simulation or when not connected.
        /// </summary>
        public int Disconnect(ref string ID_ERROR)
        {
            int Completed = 0;
            if (Properties.isConnected)
            {
                switch (FocusControlType)
                {
                    case FocusType.Optotune:
                        Completed = optotune.CloseSession(ref ID_ERROR, OptoPort);
                        break;
                    case FocusType.OptoEngineering:
                        Completed = OptoEngineeringAOL.CloseSession(ref ID_ERROR, OptoPort);
                        break;
                }

            }
            // Cleared on every path, so even a failed close leaves the object ready for a fresh
            // Init.
            Properties.isConnected = false;
            return Completed;
        }
    }
}
