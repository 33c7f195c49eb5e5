/*
 * Moves a three-position turret, either through an IndigoTurretController on turretPort or by a
 * one-second simulated move, and reports progress through MovingInvoked, InPositionInvoked and
 * ErrorInvoked. Init must run first, because it creates Properties, and MovePos and the invoke
 * methods dereference it. MovePos stores the target in Properties.CurrentPosition. Completion
 * comes from an "INPOS" line from the device or from the simulation timer, and InPositionInvoked
 * then reports that stored target. Each invoke method updates isMoving before raising its event,
 * so handlers already see the new state.
 */
using MiteRex.LowLevelDeviceControl;
using MiteRex.Properties;
using System;
using System.Dynamic;
using System.IO.Ports;

namespace MiteRex.HighLevelDeviceControl
{

    public class TurretChanger
    {
        public enum ChangerType
        {
            INDIGO,
            SIMULATION
        };
        public ChangerType changerType = ChangerType.INDIGO;

        private delegate void LineReceivedEvent(string line);

        public SerialPortSpecial turretPort = new SerialPortSpecial();
        public TurretChangerProperties Properties;

        IndigoTurretController IndigoTurretController = new IndigoTurretController();

        // All events 
        public event EventHandler<string> ErrorInvoked;
        /// <summary>
        /// Clears isMoving so a failed move does not leave the turret shown as moving.
        /// </summary>
        public virtual void InvokeError(string Data)
        {
            Properties.isMoving = false;
            ErrorInvoked?.Invoke(this, Data);
        }

        public event EventHandler<TurretChangerPositions> MovingInvoked;
        public virtual void InvokeMoving(TurretChangerPositions Data)
        {
            Properties.isMoving = true;
            MovingInvoked?.Invoke(this, Data);
        }

        public event EventHandler<TurretChangerPositions> InPositionInvoked;
        public virtual void InvokeInPosition(TurretChangerPositions Data)
        {
            Properties.isMoving = false;
            InPositionInvoked?.Invoke(this, Data);
        }

        /// <summary>
        /// Returns 0 on success, when already connected, and for SIMULATION. Otherwise it returns
        /// the controller's error code, with ID_ERROR filled by it. changerType is stored even when
        /// already connected.
        /// </summary>
        public int Init(ref string ID_ERROR, string COMPORT, ChangerType changerType = ChangerType.INDIGO, int StartPosition = -1)
        {
            Properties = Properties ?? new TurretChangerProperties();

            this.changerType = changerType;

            int ERROR = 0;

            if (!Properties.isConnected)
            {
                switch (changerType)
                {
                    case ChangerType.INDIGO:



                        turretPort.SetSerialPortSpecial(COMPORT, 115200, Parity.None, 8, StopBits.One);
                        // On the INDIGO path, Properties is replaced with a fresh instance, so
                        // CurrentPosition and other earlier state reset on each connect.
                        // SIMULATION keeps the existing object.
                        Properties = new TurretChangerProperties();
                        turretPort.ReadTimeout = 1000;
                        turretPort.WriteTimeout = 1000;
                       
                        Properties.isMoving = false;

                        ERROR = IndigoTurretController.Init(ref ID_ERROR, turretPort);
                        if (ERROR == 0)
                        {
                            turretPort.DataReceived -= DataRecieved; // once, however often Init runs
                            turretPort.DataReceived += DataRecieved;
                            Properties.isConnected = true;
                        }
                        else
                        {
                            Properties.isConnected = false;
                        }

                        break;

                    case ChangerType.SIMULATION:
                        Properties.isMoving = false;
                        Properties.isConnected = true;

                        break;

                }
            }
            return ERROR;
        }

        public TurretChanger()
        {

        }

        /// <summary>
        /// Raises MovingInvoked before any command is sent. POS1, POS2 and POS3 map to controller
        /// indices 0, 1 and 2. Exceptions from MoveSetPosition reach the caller with isMoving
        /// already true.
        /// </summary>
        public void MovePos(TurretChangerPositions turretChangerPosition)
        {
            InvokeMoving(turretChangerPosition);

            switch (changerType)
            {
                case ChangerType.INDIGO:
                    Properties.CurrentPosition = turretChangerPosition;
                    switch (turretChangerPosition)
                    {
                        case TurretChangerPositions.POS1:
                            IndigoTurretController.MoveSetPosition(0, turretPort);
                            break;

                        case TurretChangerPositions.POS2:
                            IndigoTurretController.MoveSetPosition(1, turretPort);
                            break;

                        case TurretChangerPositions.POS3:
                            IndigoTurretController.MoveSetPosition(2, turretPort);
                            break;

                        // UNDEFINED sends no command and reports InPosition at once.
                        case TurretChangerPositions.UNDEFINED:
                            InvokeInPosition(TurretChangerPositions.UNDEFINED);
                            break;
                    }
                    break;

                case ChangerType.SIMULATION:

                    Properties.CurrentPosition = turretChangerPosition;

                    // Creates a one-shot timer for each move, which fires once after 1000 ms on a
                    // thread-pool thread, so InPositionInvoked handlers may run off the UI thread.
                    // Timer_Elapsed reads CurrentPosition when it fires, so moving to POS2 and
                    // then POS3 within a second gives two POS3 reports.
                    System.Timers.Timer t = new System.Timers.Timer();
                    t.Interval = 1000;
                    t.AutoReset = false;
                    t.Enabled = true;
                    t.Elapsed += Timer_Elapsed;
                    t.Start();
                    break;
            }



        }
        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Properties.isMoving = false;
            InvokeInPosition(Properties.CurrentPosition);
        }


        /// <summary>
        /// Ignores data unless connected with an open port. A read failure goes to InvokeError,
        /// which also clears isMoving.
        /// </summary>
        private void DataRecieved(object sender, SerialDataReceivedEventArgs e)
        {
            if (Properties.isConnected)
            {
                if (turretPort.IsOpen)
                {
                    try
                    {
                        LineRecieved(turretPort.ReadLineWithEvent());
                    }
                    catch (Exception r)
                    {
                        InvokeError("Error reading serial commands:\r\n \t" + r.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Any INDIGO line containing "INPOS" completes the move, and the reported position is the
        /// stored target, not one read from the line.
        /// </summary>
        private void LineRecieved(string line)
        {
            if (Properties.isConnected)
            {
                switch (changerType)
                {
                    case ChangerType.INDIGO:

                        if (line.Contains("INPOS"))
                        {
                            InvokeInPosition(Properties.CurrentPosition);
                        }


                        break;
                }
            }
        }

        /// <summary>
        /// Port errors during disconnect are swallowed. The flags are cleared whenever Properties
        /// exists, so a later Init connects again.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                switch (changerType)
                {
                    case ChangerType.INDIGO:
                        IndigoTurretController.Disconnect(turretPort);
                        break;

                    case ChangerType.SIMULATION:

                        break;
                }

            }
            catch
            { }

            if (Properties != null)
            {
                Properties.isMoving = false;
                Properties.isConnected = false;
            }
        }

        public bool CheckIfConnected()
        {
            bool is_connected = false;

            if (Properties != null)
            {
                if (Properties.isConnected)
                {
                    is_connected = true;
                }
            }
            return is_connected;
        }
    }
}
