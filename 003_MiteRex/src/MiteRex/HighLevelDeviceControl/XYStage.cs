/*
 * Controls a two-axis stage through one of two serial controllers or a simulation, and tracks when
 * each move has finished. Init opens the shared port and, on success, subscribes DataRecieved,
 * which reads one line per event and hands it to LineRecieved; for the CM type a 500 ms timer also
 * polls motor positions. Move converts positions to motor steps, records the target and starts the
 * move. Completion is reported through the XYinPosition event once replies show the target
 * reached. OriginSearch must complete before Move does anything, and stage errors disconnect the
 * port and raise motorError; montage, still and multi-position plans are kept in a Montager and
 * reached through Move.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Timers;
using System.Windows;

namespace MiteRex.HighLevelDeviceControl
{
    public class XYStage
    {

        public enum XYStageMode
        {
            Still,
            Scanning,
            Multi_Position
        }

        /// <summary>
        /// Chosen by Init and used by most methods to dispatch; methods with no case for the
        /// current type do nothing.
        /// </summary>
        public XYType XYControlType;

        private LowLevelDeviceControl.CoolMuscleMotors CM = new LowLevelDeviceControl.CoolMuscleMotors();

        private LowLevelDeviceControl.IndigoXYController IndigoXYController = new LowLevelDeviceControl.IndigoXYController();

        /// <summary>
        /// Each Init recreates this with the CoolMuscleMotorTwoAxis motor type, whatever control
        /// type is chosen. Many members read it without a null check and so need Init to have run
        /// first.
        /// </summary>
        public Properties.MotorProperties Properties;

        /// <summary>
        /// Move does nothing until this is true. It is set by the origin-search handlers, by
        /// InvokeOrigin, or directly for Simulation.
        /// </summary>
        public bool isOriginComplete = false;

        public bool isOriginSearching = false;

        /// <summary>
        /// Tracks the last Pressed or Released button message from the IndigoXY controller.
        /// </summary>
        public bool btnPressed = false;

        /// <summary>
        /// When true, the two axes are swapped between caller positions and controller axes, both
        /// in Move and in reported positions.
        /// </summary>
        public bool MotorsInverted = false;
        /// <summary>
        /// Acts only for the Simulation and IndigoXY types. If the port is closed, it is configured
        /// for 9600 baud with 5-second timeouts, opened just for the reset and closed again, so a
        /// reset can be sent without a session from Init.
        /// </summary>
        public void RESET(string COMPORT)
        {
            if (this.XYControlType == XYType.Simulation || this.XYControlType == XYType.IndigoXY)
            {
                try
                {
                    if (xyStagePort.IsOpen)
                    {

                        IndigoXYController.Reset(xyStagePort);
                    }
                    else
                    {
                        try
                        {
                            xyStagePort.SetSerialPortSpecial(COMPORT, 9600, Parity.None, 8, StopBits.One);
                        }
                        catch
                        {

                        }
                        xyStagePort.ReadTimeout = 5000;
                        xyStagePort.WriteTimeout = 5000;
                        xyStagePort.Open();
                        try
                        {
                            IndigoXYController.Reset(xyStagePort);
                        }
                        catch (Exception ex)
                        {
                            System.Windows.Forms.MessageBox.Show("Error attempting to reset XY : " + ex.ToString());
                            if (xyStagePort.IsOpen)
                            {
                                xyStagePort.Close();
                            }
                            return;
                        }
                        if (xyStagePort.IsOpen)
                        {
                            xyStagePort.Close();
                        }

                    }
                    // Shown after either path succeeds; the early return above skips it when the
                    // reset itself throws.
                    System.Windows.Forms.MessageBox.Show("Reset attempted please reload software, if errors continue reset XY by removing USB found on box.");
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show("Error attempting to reset XY : " + ex.ToString());

                }

            }
        }

        public bool CheckIfConnected()
        {
            bool ret = false;
            if (Properties != null)
            {
                if (Properties.isConnected)
                {
                    ret = true;
                }
            }
            return ret;
        }

        public void SetJoystickSpeed(int Speed)
        {
            switch (XYControlType)
            {
                case XYType.IndigoXY:
                    IndigoXYController.SetJoystickSpeed(Speed, xyStagePort);
                    break;
            }
        }

        /// <summary>
        /// Emergency stop for CM and Simulation only. The motors are stopped and freed, then
        /// XYStageError, while the port is open, disconnects and raises motorError, and Disconnect
        /// runs once more.
        /// </summary>
        public void STOP()
        {
            if (Properties != null)
            {
                if (this.Properties.isConnected)
                {
                    string err = "";
                    switch (XYControlType)
                    {
                        case XYType.CM:

                            CM.StopMotor(xyStagePort);
                            CM.FreeMotors(xyStagePort, true);
                            XYStageError("Fast abort called");
                            this.Disconnect(ref err);
                            break;

                        case XYType.Simulation:
                            XYStageError("Fast abort called");
                            Disconnect(ref err);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// CM gets the speed and a fixed origin torque of 100. IndigoXY gets the speed truncated to
        /// an integer, with a fixed second parameter of 20.
        /// </summary>
        public void SetOriginParams(double speed, int PositionOffset)
        {
            switch (this.XYControlType)
            {
                case XYType.CM:
                    CM.SetOriginSpeed(xyStagePort, speed);
                    CM.SetOriginTorque(xyStagePort, 100);
                    break;

                case XYType.IndigoXY:
                    IndigoXYController.SetOriginParameters((int)speed, 20, xyStagePort);
                    break;
            }
        }

        public void ResetController()
        {
            switch (XYControlType)
            {
                case XYType.IndigoXY:
                    IndigoXYController.Reset(xyStagePort);
                    break;
            }
        }

        /// <summary>
        /// Reports a hardware timeout only while a move is still flagged both on the stage and on
        /// at least one motor.
        /// </summary>
        private void TimeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if ((MovingMotor1 || MovingMotor2) && Properties.Moving)
            {
                XYStageError("Hardware has timed out");
            }
        }

        /// <summary>
        /// The values are stored and sent with each later CM Move. IndigoXY receives speed and
        /// acceleration at once, truncated to integers, and torque is not sent.
        /// </summary>
        public void SetMoveParameters(decimal speed, decimal acceleration, decimal torque)
        {
            Speed = speed;
            Acceleration = acceleration;
            Torque = torque;

            switch (XYControlType)
            {
                case XYType.IndigoXY:
                    IndigoXYController.SetNormalParameters((int)speed, (int)acceleration, xyStagePort);
                    break;
            }
        }
        /// <summary>
        /// Resets the origin and button state, so Move is blocked again until a new origin search.
        /// The position timer is replaced on each call, which drops handlers attached to the old
        /// one. Returns the low-level init code, where 0 means success.
        /// </summary>
        public int Init(ref string ID_ERROR, string COMPORT, decimal StepSize, XYType XYType = XYType.CM, bool SwapMotors = false)
        {
            isOriginComplete = false;
            isOriginSearching = false;
            MotorsInverted = SwapMotors;
            btnPressed = false;
            XYControlType = XYType;
            timerPosition.Dispose();
            timerPosition = new System.Timers.Timer();

            int Error = 0;

            Properties = new Properties.MotorProperties((int)MiteRex.Properties.MotorTypes.CoolMuscleMotorTwoAxis, COMPORT);
            switch (XYControlType)
            {
                case XYType.CM:
                    // An open CM port is disconnected and closed before it is reconfigured, so
                    // Init can be called again on a live stage.
                    if (xyStagePort.IsOpen)
                    {
                        string err = "";
                        Disconnect(ref err);
                    }
                    if (xyStagePort.IsOpen)
                    {
                        xyStagePort.Close();
                    }
                    if (!Properties.isConnected)
                    {
                        // CM uses 38400 baud with 300 ms timeouts, shorter than the 500 ms polling
                        // interval set below.
                        xyStagePort.SetSerialPortSpecial(COMPORT, 38400, Parity.None, 8, StopBits.One);
                        xyStagePort.ReadTimeout = 300;
                        xyStagePort.WriteTimeout = 300;


                        Error = CM.init(ref ID_ERROR, xyStagePort);
                        if (Error == 0)
                        {
                            isOriginSearching = false;

                            Properties.StepSize = StepSize;
                            Properties.isConnected = true;
                            // Replies to the position queries arrive through this handler; the
                            // timer below sends those queries every 500 ms.
                            xyStagePort.DataReceived += new SerialDataReceivedEventHandler(DataRecieved);
                            this.timerPosition.Interval = 500;
                            timerPosition.Elapsed += TimerPosition_Tick;
                            timerPosition.Enabled = true;

                            timerPosition.Start();
                            CM.FreeMotors(xyStagePort, false);
                            xyStagePort.WriteLine("K23.1=1\r");
                            xyStagePort.WriteLine("K23.2=1\r");
                            xyStagePort.WriteLine("K22.2=400\r");
                            xyStagePort.WriteLine("K22.1=400\r");
                        }
                        else
                        {
                            Properties.isConnected = false;
                        }


                    }
                    break;
                case XYType.Simulation:
                    ID_ERROR = "XY Simulator";
                    Properties.isConnected = true;
                    break;
                case XYType.IndigoXY:

                    // IndigoXY starts no polling timer; the controller's own messages drive
                    // LineRecieved.
                    if (!Properties.isConnected)
                    {
                        xyStagePort.SetSerialPortSpecial(COMPORT, 9600, Parity.None, 8, StopBits.One);
                        xyStagePort.ReadTimeout = 5000;
                        xyStagePort.WriteTimeout = 5000;

                        Error = IndigoXYController.Init(ref ID_ERROR, xyStagePort);
                        if (Error == 0)
                        {
                            Properties.StepSize = StepSize;
                            xyStagePort.DataReceived += new SerialDataReceivedEventHandler(DataRecieved);
                            Properties.isConnected = true;
                        }
                        else
                        {
                            Properties.isConnected = false;
                        }
                    }
                    break;


            }

            return Error;

        }

        /// <summary>
        /// Registers both image positions with the Montager and returns whatever the second
        /// registration computes.
        /// </summary>
        public decimal CalculateImagePoints(decimal[] Img1, decimal[] Img2)
        {
            MontageSequenceProperties.Image1PosAdd(Img1);
            return MontageSequenceProperties.Image2PosAdd(Img2);
        }
        /// <summary>
        /// Forces the origin state without a search. Both origin handlers are detached before
        /// XYinPosition is raised, so that raise does not run them and OriginSearchComplete fires
        /// once, from the final call.
        /// </summary>
        public void InvokeOrigin()
        {
            isOriginComplete = true;
            isOriginSearching = false;
            MovingMotor1 = false;
            MovingMotor2 = false;
            XYinPosition -= new XYInPosition(XYStage_XinPosition);
            XYinPosition -= new XYInPosition(XYStage_XYinPosition);
            XYInPositionInvoke();
            InvokeOriginComplete();
        }

        /// <summary>
        /// Returns 1 without moving when not connected, otherwise 0. Completion is reported later
        /// through the XYinPosition handlers that raise OriginSearchComplete.
        /// </summary>
        public int OriginSearch()
        {
            int Error = 0;

            if (Properties.isConnected)
            {
                InvokeMovingXY();
                Properties.Moving = true;
                switch (XYControlType)
                {
                    case XYType.CM:
                        // This handler fires on the next in-position event, which LineRecieved
                        // raises once both motors report stopped at the 0, 0 target set below.
                        XYinPosition += new XYInPosition(XYStage_XinPosition);
                        MovingMotor1 = MovingMotor2 = true;

                        isOriginSearching = true;
                        XYMovingInvoke();
                        Properties.Moving = true;
                        // Set before the command is sent, so the position replies are compared
                        // against the origin rather than a previous target.
                        DesiredPositions = new decimal[2] { 0, 0 };
                        CM.OriginSearch(xyStagePort);

                        break;
                    case XYType.Simulation:
                        // Simulation marks the origin complete at once; the delayed in-position
                        // event then clears the moving flags.
                        isOriginComplete = true;
                        InvokeInPositionDelay();
                        break;
                    case XYType.IndigoXY:
                        // LineRecieved detects IndigoXY completion and raises XYinPosition on an
                        // origin-search OK line or any in-position line.
                        XYinPosition += new XYInPosition(XYStage_XYinPosition);
                        IndigoXYController.OriginSearch(xyStagePort);
                        break;
                }
                // Position is reset to the origin as soon as the command is issued, before the
                // stage has arrived.
                Properties.Position = new decimal[2] { 0, 0 };
            }
            else
            {
                Error = 1;
            }

            return Error;
        }

        /// <summary>
        /// One-shot handler for the CM origin search. It detaches both origin handlers so later
        /// ordinary moves do not signal origin completion again.
        /// </summary>
        private void XYStage_XinPosition()
        {
            isOriginComplete = true;
            isOriginSearching = false;
            MovingMotor1 = false;
            MovingMotor2 = false;
            XYinPosition -= new XYInPosition(XYStage_XinPosition);
            XYinPosition -= new XYInPosition(XYStage_XYinPosition);
            InvokeOriginComplete();
        }

        /// <summary>
        /// IndigoXY counterpart of the handler above; it detaches only itself.
        /// </summary>
        private void XYStage_XYinPosition()
        {
            isOriginComplete = true;
            isOriginSearching = false;
            MovingMotor1 = false;
            MovingMotor2 = false;
            XYinPosition -= new XYInPosition(XYStage_XYinPosition);
            InvokeOriginComplete();
        }

 

        /// <summary>
        /// Works only for a connected IndigoXY. The four values come back asynchronously as EEPROM
        /// lines, which LineRecieved turns into EEPROMUPDATED events.
        /// </summary>
        public void GetEEPROM()
        {
            switch (XYControlType)
            {
                case XYType.IndigoXY:
                    if (Properties.isConnected)
                    {
                        try
                        {
                            IndigoXYController.ReadEEPROM_AlarmMode(xyStagePort);
                            IndigoXYController.ReadEEPROM_AxisMode(xyStagePort);
                            IndigoXYController.ReadEEPROM_RestrictedMode(xyStagePort);
                            IndigoXYController.ReadEEPROM_ZMode(xyStagePort);

                        }
                        catch
                        {

                        }
                    }
                    break;

            }
        }

        /// <summary>
        /// Works only for a connected IndigoXY. EEPROMTYPE.NONE matches no case and sends nothing.
        /// </summary>
        public void WriteEEPROM(EEPROMTYPE eEPROMTYPE, int Status)
        {
            if (Properties.isConnected)
            {
                switch (XYControlType)
                {
                    case XYType.IndigoXY:

                        try
                        {
                            switch (eEPROMTYPE)
                            {
                                case EEPROMTYPE.ALARM:
                                    IndigoXYController.WriteEEPROM_AlarmMode(xyStagePort, Status);
                                    break;
                                case EEPROMTYPE.ZMODE:
                                    IndigoXYController.WriteEEPROM_ZMode(xyStagePort, Status);
                                    break;

                                case EEPROMTYPE.RESTRICTED:
                                    IndigoXYController.WriteEEPROM_RestrictedMode(xyStagePort, Status);
                                    break;

                                case EEPROMTYPE.AXIS:
                                    IndigoXYController.WriteEEPROM_AxisMode(xyStagePort, Status);
                                    break;

                            }

                        }
                        catch
                        {

                        }

                        break;
                }
            }
        }
        public event EventHandler<bool> OriginSearchComplete;

        public virtual void InvokeOriginComplete()
        {
            // The event argument is always false.
            OriginSearchComplete?.Invoke(this, false);
        }

        public event EventHandler<string> ButtonChange;

        public virtual void BtnChangeUpdateRequired(string change)
        {
            ButtonChange?.Invoke(this, change);
        }

        /// <summary>
        /// Forwards any button or lock message to ButtonChange, then updates btnPressed from the
        /// words Pressed or Released. A message with neither word leaves btnPressed unchanged.
        /// </summary>
        public void CheckIndigoController(string Input)
        {
            if (Input.Contains("btn") || Input.Contains("Lock") || Input.Contains("Unlock"))
            {

                BtnChangeUpdateRequired(Input);
                if (Input.Contains("Pressed"))
                {
                    btnPressed = true;
                }
                else if (Input.Contains("Released"))
                {
                    btnPressed = false;
                }

            }
        }

        /// <summary>
        /// Simulation uses this in place of a controller reply. Each call creates a new one-shot
        /// 300 ms timer, after which Timer_Elapsed clears the moving flags and raises XYinPosition.
        /// </summary>
        public void InvokeInPositionDelay()
        {
            Timer timeoutTimer = new Timer();
            timeoutTimer.AutoReset = false;
            timeoutTimer.Interval = 300;
            timeoutTimer.Elapsed += Timer_Elapsed;
            timeoutTimer.Enabled = true;
            timeoutTimer.Start();
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Properties.Moving = false;
            MovingMotor1 = false;
            MovingMotor2 = false;
            XYInPositionInvoke();
        }
        /// <summary>
        /// Acts only while connected with the port open, so once the first error has disconnected
        /// the stage, further errors are dropped. The error text is kept in ErrorString, and
        /// MotorErrorInvoke disconnects once more before raising motorError.
        /// </summary>
        private void XYStageError(string Error)
        {
            if (this.Properties.isConnected)
            {
                if (xyStagePort.IsOpen)
                {
                    ErrorString = Error;
                    string err = "";
                    try
                    {
                        Disconnect(ref err);
                    }
                    catch
                    {

                    }
                    MotorErrorInvoke();
                    System.Console.WriteLine("XY Stage Error " + Error.ToString());
                }

            }
        }

        /// <summary>
        /// Polls both CM motors synchronously. DataRecieved is detached first so the reply is read
        /// here rather than by the event handler, and it is reattached afterwards.
        /// </summary>
        private void CheckDevice()
        {
            xyStagePort.DataReceived -= DataRecieved;
            try
            {
                switch (this.Properties.MotorType)
                {
                    case MiteRex.Properties.MotorTypes.CoolMuscleMotorTwoAxis:
                        if (CM != null)
                        {
                            if (Properties != null)
                            {
                                if (Properties.isConnected)
                                {
                                    // The same two status values TimerPosition_Tick accepts before
                                    // it sends a query.
                                    if (this.Properties.MotorStatus == 0 || this.Properties.MotorStatus == 8)
                                    {

                                        xyStagePort.WriteLineWithEvent("?99.1\r");
                                        xyStagePort.WriteLineWithEvent("?99.2\r");


                                    }
                                }
                            }
                        }
                        break;
                }
                xyStagePort.ReadLineWithEvent();
                xyStagePort.DataReceived += new SerialDataReceivedEventHandler(DataRecieved);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Ignored until the origin search has completed. Positions are in stage units and are
        /// converted to motor steps by multiplying by StepSize. Each position must lie between 0
        /// and its MaxPositions entry, or no move is made; exceptions are written to the console,
        /// not thrown.
        /// </summary>
        public void Move(decimal[] Position)
        {
            try
            {
                if (Properties != null)
                {

                    if (isOriginComplete)
                    {
                        decimal[] MotorsPositions = new decimal[Position.Length];

                        bool InArea = false;
                       
                        bool valid = true;
                        int index = 0;
                        int i = 0;
                        foreach (decimal d in MotorsPositions)
                        {
                            // For example, Position {10, 20} with StepSize 100 gives motor targets
                            // {1000, 2000}.
                            MotorsPositions[i] = Position[i] * Properties.StepSize;
                            if (Position[i] > Properties.MaxPositions[i] || Position[i] < 0)
                            {                               
                                valid = false;
                                index = i;
                            }
                            i++;
                        }
                        // DesiredPositions is kept in controller-axis order, reversed when
                        // MotorsInverted, and rounded to whole steps, because LineRecieved
                        // compares it exactly with the reported step counts. It is updated even
                        // when the position is rejected below.
                        DesiredPositions = (MotorsInverted ? Enumerable.Reverse(MotorsPositions) : MotorsPositions).Select(p => Math.Round(p)).ToArray();
                        if (valid)
                        {


                            // This compares array references, not contents. Only the same array
                            // last stored in Properties.Position counts as already there, and then
                            // XYinPosition is raised at once.
                            if (Position != Properties.Position)
                            {
                                XYMovingInvoke();
                                Properties.Moving = true;
                                MovingMotor1 = true;
                                MovingMotor2 = true;

                                switch (XYControlType)
                                {
                                    case XYType.CM:
                                        if (this.Properties.isConnected)
                                        {

                                            // The unreversed step values go to the driver together
                                            // with MotorsInverted. Speed, acceleration and torque
                                            // come from SetMoveParameters or the field defaults.
                                            CM.Move(MotorsPositions, this.Speed, this.Acceleration, this.Torque, xyStagePort, MotorsInverted);

                                            Properties.Moving = true;

                                            Properties.Position = Position;
                                            // The -1 sentinel cannot equal a validated,
                                            // non-negative target, so LineRecieved cannot report
                                            // arrival from readings taken before this move.
                                            RealMotorPositions = new decimal[]
                                            {
                                                -1, -1
                                            };
                                        }
                                        else
                                        {
                                            XYStageError("Not Connected");
                                        }
                                        break;
                                    case XYType.Simulation:
                                        Properties.Position = Position;
                                        InvokeInPositionDelay();
                                        break;
                                    case XYType.IndigoXY:
                                        if (this.Properties.isConnected)
                                        {
                                            Properties.Position = Position;
                                            Properties.Moving = true;
                                            // Steps are truncated to int here, while
                                            // DesiredPositions holds rounded values.
                                            IndigoXYController.MoveMotorXY((int)MotorsPositions[0], (int)MotorsPositions[1], xyStagePort, MotorsInverted);
                                          
                                        }
                                        else
                                        {
                                            XYStageError("Not Connected");
                                        }
                                        break;
                                }
                            }
                            else
                            {
                                XYInPositionInvoke();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

        }

        /// <summary>
        /// Runs every 500 ms on a thread-pool thread for CM. With status 0 or 8 it sends a position
        /// query, and the reply returns through DataRecieved. Any other status raises a stage
        /// error, which disconnects and stops this timer.
        /// </summary>
        private void TimerPosition_Tick(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (this.Properties.MotorStatus == 0 || this.Properties.MotorStatus == 8)
                {
                    try
                    {
                        CM.QueryPosition(xyStagePort);
                    }
                    catch
                    {

                    }
                }
                else
                {
                    XYStageError("Motor has returned error code: " + this.Properties.MotorStatus.ToString());
                }
            }
            catch
            {

            }
        }




        public event MotorError motorError;

        /// <summary>
        /// Disconnects before notifying, so handlers see the stage already disconnected.
        /// </summary>
        public virtual void MotorErrorInvoke()
        {
            string err = "";
            this.Disconnect(ref err);
            motorError?.Invoke();
        }

        public delegate void MotorError();
        public enum XYType
        {
            CM,
            Simulation,
            IndigoXY
        }

        public event XYMoving XYmoving;

        public virtual void InvokeMovingXY()
        {
            XYmoving?.Invoke();
        }

        public void XYMovingInvoke()
        {
            InvokeMovingXY();
        }
        public delegate void XYMoving();



        /// <summary>
        /// Raised when a move or origin search is judged complete. The origin-search handlers are
        /// attached to it and detached from it temporarily.
        /// </summary>
        public event XYInPosition XYinPosition;

        public virtual void XYInPositionInvoke()
        {
            XYinPosition?.Invoke();
        }
        public delegate void XYInPosition();

        private System.Timers.Timer timerPosition = new System.Timers.Timer();

        /// <summary>
        /// The single port shared by both controller types; Init configures it and DataRecieved
        /// reads from it.
        /// </summary>
        public SerialPortSpecial xyStagePort = new SerialPortSpecial();

        /// <summary>
        /// Holds the montage and multi-position sequences; their positions are reached through
        /// Move.
        /// </summary>
        public Properties.Montager MontageSequenceProperties = new Properties.Montager();
        /// <summary>
        /// Both overloads switch the plan to Montage and leave building the position grid to the
        /// Montager; the second also passes the magnification as a decimal.
        /// </summary>
        public void CalculateMontagePositions(decimal[] HomePosition, int xImages, int yImages, decimal[] distance)
        {
            XyMode = MiteRex.Properties.ExperimentProperties.Experiment.XYMode.Montage;
            MontageSequenceProperties.CalculatePositions(xImages, yImages, distance, HomePosition);
        }

        public void CalculateMontagePositions(decimal[] HomePosition, int xImages, int yImages, decimal[] distance, double Magnification)
        {
            XyMode = MiteRex.Properties.ExperimentProperties.Experiment.XYMode.Montage;
            MontageSequenceProperties.CalculatePositions(xImages, yImages, distance, HomePosition,(decimal)Magnification);
        }

        public int[] CalculateImagesNeeded(decimal[] Home, decimal[] Spacing, decimal[] End)
        {
            return MontageSequenceProperties.CalculateImageCount(Spacing, Home, End);
        }

        /// <summary>
        /// Only records the position and mode; it does not move the stage.
        /// </summary>
        public void SetStillPositon(decimal[] XYPosition)
        {
            StillPositon = XYPosition;
            XyMode = MiteRex.Properties.ExperimentProperties.Experiment.XYMode.Still;
        }
        public void SetMultiPositions(List<decimal[]> Positions)
        {
            MontageSequenceProperties.AddSequencePositions(Positions);
            XyMode = MiteRex.Properties.ExperimentProperties.Experiment.XYMode.MultiPosition;
        }


        /// <summary>
        /// Selects the given montage index in the Montager, then moves to its points. The move is
        /// skipped without error when the origin search is incomplete.
        /// </summary>
        public void SetMontagePosition(int Position)
        {
            if (MontageSequenceProperties.dict != new Dictionary<decimal, decimal[]>())
            {
                MontageSequenceProperties.SetPosition(Position);
                decimal[] pos = MontageSequenceProperties.GetPositionPoints(Position);
                Move(pos);

            }
            else
            {
                throw new Exception("Montage positions not initialised");
            }
        }

        /// <summary>
        /// Advances the Montager's sequence and moves there; MovePreviousMontagePosition does the
        /// same in reverse.
        /// </summary>
        public void MoveNextMontagePosition()
        {
            if (MontageSequenceProperties.dict != new Dictionary<decimal, decimal[]>())
            {
                decimal[] pos = MontageSequenceProperties.PositionNext();
                Move(pos);
            }
            else
            {
                throw new Exception("Montage positions not initialised");
            }
        }

        public void Lock(bool isLocked)
        {
            switch (XYControlType)
            {
                case XYType.IndigoXY:
                    IndigoXYController.Lock(isLocked, xyStagePort);
                    break;
            }
        }

        public void MovePreviousMontagePosition()
        {
            if (MontageSequenceProperties.dict != new Dictionary<decimal, decimal[]>())
            {
                decimal[] pos = MontageSequenceProperties.PositionPrevious();
                Move(pos);
            }
            else
            {
                throw new Exception("Montage positions not initialised");
            }
        }


        public bool Error = false;

        public string ErrorString = "";

        /// <summary>
        /// Per-motor moving flags. Move and OriginSearch set them; controller replies, timers and
        /// origin handlers clear them. CM arrival needs both to be false.
        /// </summary>
        public bool MovingMotor1 = false;
        public bool MovingMotor2 = false;

        /// <summary>
        /// Defaults used by CM moves until SetMoveParameters replaces them.
        /// </summary>
        private decimal Speed = 50;
        private decimal Acceleration = 30;
        private decimal Torque = 30;

        System.Timers.Timer timeoutTimer = new System.Timers.Timer();

        /// <summary>
        /// For CM, each shutdown step has its own try block. A failure stopping the timer, freeing
        /// or stopping the motors, or closing the session does not prevent the later steps or
        /// closing the port. Returns the CloseSession code for CM and 0 otherwise; isConnected is
        /// cleared for every type, including Simulation, where nothing else is done.
        /// </summary>
        public int Disconnect(ref string ERROR)
        {

            int Error = 0;
            switch (XYControlType)
            {
                case XYType.CM:
                    try
                    {
                        timerPosition.Stop();
                        timerPosition.Enabled = false;
                        xyStagePort.DataReceived -= new SerialDataReceivedEventHandler(DataRecieved);

                        timerPosition.Elapsed -= new ElapsedEventHandler(TimerPosition_Tick);
                    }
                    catch (Exception te)
                    {
                        Console.WriteLine("XY Stage Error:" + te);
                    }
                    try
                    {
                        CM.FreeMotors(xyStagePort, true);
                    }
                    catch (Exception fme)
                    {
                        Console.WriteLine("XY Stage Error:" + fme);
                        xyStagePort.ReadExistingWithEvent();
                    }
                    try
                    {
                      CM.StopMotor(xyStagePort);
                    }
                    catch (Exception sme)
                    {
                        Console.WriteLine("XY Stage Error:" + sme);
                        xyStagePort.ReadExistingWithEvent();
                    }
                    try
                    {
                        Error = CM.CloseSession(xyStagePort, ref ERROR);
                    }
                    catch(Exception cse)
                    {
                        Console.WriteLine("XY Stage Error:" + cse);
                    }
                    if (xyStagePort.IsOpen)
                    {
                        try
                        {
                            xyStagePort.Close();
                        }
                        catch
                        {

                        }
                    }

                    break;
                case XYType.IndigoXY:
                    xyStagePort.DataReceived -= DataRecieved;
                    if (xyStagePort.IsOpen)
                    {
                        try
                        {
                            xyStagePort.Close();
                        }
                        catch
                        {

                        }
                    }
                    break;

            }
            if (Properties != null)
            {
                Properties.isConnected = false;

            }
            Console.WriteLine("Closed XY Stage");
            return (Error);
        }

        public decimal[] StillPositon = new decimal[] { 0, 0 };

        public Properties.ExperimentProperties.Experiment.XYMode XyMode = MiteRex.Properties.ExperimentProperties.Experiment.XYMode.NotInUse;
        private delegate void LineReceivedEvent(string line);

        /// <summary>
        /// Target in controller steps and axis order; Move and OriginSearch write it and
        /// LineRecieved compares against it.
        /// </summary>
        public decimal[] DesiredPositions = new decimal[2] { 0, 0 };

        /// <summary>
        /// Last step counts reported by CM; Move resets both to -1.
        /// </summary>
        public decimal[] RealMotorPositions = new decimal[2] { 0, 0 };

        /// <summary>
        /// Payload of EEPROMUPDATED: which EEPROM setting was reported and its raw status text,
        /// with NONE and "-" as the defaults.
        /// </summary>
        public class EEPROMUpdate
        {
            public EEPROMTYPE EEPROMTYPE = EEPROMTYPE.NONE;
            public string STATUS = "-";
        }
        public enum EEPROMTYPE
        {
            ALARM = 0,
            AXIS = 1,
            RESTRICTED = 2,
            ZMODE = 3,
            NONE = 4,
        }

        public event EventHandler<EEPROMUpdate> EEPROMUPDATED;

        public virtual void InvokeEEPROMUPDATE(EEPROMUpdate eEPROMUpdate)
        {
            EEPROMUPDATED?.Invoke(this, eEPROMUpdate);
        }


        /// <summary>
        /// Reads one line per DataReceived event. Only a timeout becomes a stage error, which
        /// disconnects; other read failures are ignored.
        /// </summary>
        private void DataRecieved(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                LineRecieved(xyStagePort.ReadLineWithEvent());
            }
            catch (Exception E)
            {
                if (E.GetType() == typeof(TimeoutException))
                {
                    XYStageError("Timed out");
                }
            }
        }


        private void LineRecieved(string line)
        {
            switch (XYControlType)
            {
                case XYType.CM:
                    // CM replies are split at '='. A key containing Ux.n carries that motor's
                    // status, and one containing Px.n carries its position in steps.
                    string[] splitLine = line.Split('=');
                    if (splitLine[0].Contains("Ux.1"))
                    {
                        // Values are tested with Contains, and 8 is checked first. So Ux.1=8 marks
                        // motor 1 stopped, a value with 0 marks it moving, and anything else is a
                        // stage error.
                        if (splitLine[1].Contains("8"))
                        {
                            MovingMotor1 = false;
                        }
                        else if (splitLine[1].Contains("0"))
                        {
                            MovingMotor1 = true;
                        }
                        else
                        {
                            XYStageError("Error checking status: " + splitLine[0] + splitLine[1]);
                        }
                    }
                    else if (splitLine[0].Contains("Ux.2"))
                    {
                        if (splitLine[1].Contains("8"))
                            MovingMotor2 = false;
                        else if (splitLine[1].Contains("0"))
                        {
                            MovingMotor2 = true;
                        }
                        else
                        {
                            XYStageError("Error checking status: " + splitLine[0] + splitLine[1]);
                        }
                    }
                    else if (splitLine[0].Contains("Px.1"))
                    {
                        // An unparsable position is ignored, keeping the previous reading.
                        if (decimal.TryParse(splitLine[1], out decimal result))
                        {
                            RealMotorPositions[0] = result;
                        }
                    }
                    else if (splitLine[0].Contains("Px.2"))
                    {
                        if (decimal.TryParse(splitLine[1], out decimal result))
                        {
                            RealMotorPositions[1] = result;
                        }
                    }
                    // Arrival needs both reported positions to equal the rounded targets and both
                    // motors to be flagged stopped. For example, target {1000, 2000} completes
                    // only once Px.1=1000, Px.2=2000 and an 8 status for each motor have all been
                    // seen.
                    if (Properties.Moving)
                    {
                        if (RealMotorPositions[0] == DesiredPositions[0] && RealMotorPositions[1] == DesiredPositions[1] && MovingMotor1 == false && MovingMotor2 == false)
                        {
                            Properties.Moving = false;
                            MovingMotor1 = MovingMotor2 = false;
                            XYInPositionInvoke();
                        }
                    }
                    break;
                case XYType.IndigoXY:
                    // Branch order matters. Any line containing both Pos and OK is taken as move
                    // completion here, before the OS, Moving and InPos checks below.
                    if ((line.Contains("Pos.X") && line.Contains("OK")) || (line.Contains("Pos.Y") && line.Contains("OK")) || (line.Contains("Pos") && line.Contains("OK")))
                    {
                        Properties.Moving = false;
                        XYInPositionInvoke();
                    }
                    else if (line.Contains("OS") && line.Contains("OK"))
                    {
                        Properties.Moving = false;
                        XYInPositionInvoke();
                    }
                    else if (line.Contains("Moving"))
                    {
                        Properties.Moving = true;
                        XYMovingInvoke();
                    }
                    else if (line.Contains("InPos"))
                    {
                        Properties.Moving = false;
                        // Fields 1 and 3 of the '*'-separated line are taken as the two step
                        // counts, swapped when MotorsInverted and divided by StepSize back to
                        // stage units; 1000 and 2000 with StepSize 100 give {10, 20}.
                        if (MotorsInverted == false)
                        {
                            Properties.Position = new decimal[2] { decimal.Parse(line.Split('*')[1]) / Properties.StepSize, decimal.Parse(line.Split('*')[3]) / Properties.StepSize };
                        }
                        else
                        {
                            Properties.Position = new decimal[2] { decimal.Parse(line.Split('*')[3]) / Properties.StepSize, decimal.Parse(line.Split('*')[1]) / Properties.StepSize };

                        }
                        XYInPositionInvoke();
                    }
                    else if (line.Contains("ERR:"))
                    {
                        // The error text is the part between the first and second colon;
                        // XYStageError then disconnects the stage.
                        string errorResult = line.Split(':')[1];
                     
                        XYStageError("Error from XY :" + errorResult + ". To attempt to rectify this error, turn off the XY box and wait 10 seconds, come out of acquire and start again. Using the origin search switch.");
                    }
                    else if (line.Contains("EEPROM"))
                    {
                        try
                        {
                            // The parameter name is the text between the first and second dot and
                            // must match one of the four names exactly. The status is the text
                            // between the first and second equals sign. Unmatched names raise
                            // nothing, and lines that fail to split are ignored.
                            string EEPROMPARAM = line.Split('.')[1];
                            string EEStatus = line.Split('=')[1];
                            if (EEPROMPARAM == "RESTRICTED")
                            {
                                InvokeEEPROMUPDATE(new EEPROMUpdate() { STATUS = EEStatus, EEPROMTYPE = EEPROMTYPE.RESTRICTED });

                            }
                            else if (EEPROMPARAM == "AXIS")
                            {
                               InvokeEEPROMUPDATE(new EEPROMUpdate() { STATUS = EEStatus, EEPROMTYPE = EEPROMTYPE.AXIS });

                            }
                            else if (EEPROMPARAM == "ALARM")
                            {
                                InvokeEEPROMUPDATE(new EEPROMUpdate() { STATUS = EEStatus, EEPROMTYPE = EEPROMTYPE.ALARM });

                            }
                            else if (EEPROMPARAM == "ZMODE")
                            {
                                InvokeEEPROMUPDATE(new EEPROMUpdate() { STATUS = EEStatus, EEPROMTYPE = EEPROMTYPE.ZMODE });
                            }
                        }
                        catch
                        {

                        }
                    }
                    else
                    {
                        // Any other line is checked for button and lock messages.
                        CheckIndigoController(line);
                    }
                    break;
            }
        }
    }
}
