using MiteRex.Properties;
using System;
using System.Linq;
using System.Timers;

namespace MiteRex.HighLevelDeviceControl
{
    /// <summary>
    /// This represents a Z Stage and all movement that is related to the Z stage.
    /// </summary>
    public class ZStage
    {
        /// <summary>
        /// This creates the Z stage and adds the callback timer to the event so that if the mechanical device is not responding then it will call the error event that we will pick up to handle this error.
        /// </summary>
        public ZStage()
        {
            // This is the 500 ms one-shot started by InvokeZInPositionEventFast. Its elapse raises
            // ZInPosition.
            timer.Elapsed += Timer_Elapsed;
        }
        /// <summary>
        /// This represents the different types of stage that we could use.
        /// </summary>
        public enum ZType
        {
            /// <summary>
            /// This type is the lin r256 stage that is used to move the Z plain up and down
            /// </summary>
            LinR256,
            /// <summary>
            /// This type just simulates a Z stage.
            /// </summary>
            Simulation,
            /// <summary>
            /// This is a  type that can be defined if we wanted to use a different stage to the linR256
            /// </summary>
            Indigo,
            AZoom,
        }
        public ZType ZControlType { get; internal set; }
        /// <summary>
        /// This represents the LinR256 high level object
        /// </summary>
        private LowLevelDeviceControl.LinR256 R256 = new LowLevelDeviceControl.LinR256();
        private LowLevelDeviceControl.IndigoZController IndigoZController = new LowLevelDeviceControl.IndigoZController();
        private LowLevelDeviceControl.AZoom AZoom = new LowLevelDeviceControl.AZoom();
        public ZCalibration ZCalibration;
        /// <summary>
        /// This contains the properties of the Z stage
        /// </summary>
        public MiteRex.Properties.ZStageProperties Properties;
        /// <summary>
        /// This is the serial port controller for the Z stage
        /// </summary>
        public SerialPortSpecial zStagePort = new SerialPortSpecial();

        public string ZErrorString { get; private set; }
        /// <summary>
        /// Only use when 256 devices that expect 0 to be Move compeleted 
        /// </summary>
        public string MinorZErrorString { get; private set; }
        /// <summary>
        /// This timer will be used in the execution of the position updates.
        /// </summary>
        private Timer timerPosition = new Timer();

        private int velocityTemp;

        public double desiredPosition = 0;

        public bool IgnoreError = false;
        /// <summary>
        /// This function is used to calculate the contact point clip and calibration step values for the calibration subsystem to use.
        /// </summary>
        /// <param name="ZSliceSize"></param>
        /// <param name="Sections"></param>
        /// <returns></returns>
        public double CalculateZValues(double ZSliceSize, double Sections)
        {
            // For example, a 50 µm slice × 20 sections / 1000 = 1 mm.
            return (ZSliceSize * Sections) / 1000;
        }

        public bool CheckIfConnected()
        {
            bool isConnected = false;
            if (Properties != null)
            {
                if (Properties.isConnected)
                {
                    isConnected = true;
                }
            }
            return isConnected;
        }
        /// <summary>
        /// This will inialise the Z stage so that it can become usable, The function takes the required arguments that the Z stage needs in order to function.
        /// </summary>
        /// <param name="StepSize">The size in mm that each step makes</param>
        /// <param name="MaxZHeight">The maximum height in mm for the Z stage</param>
        /// <param name="COMPORT">The COM it is connected to.</param>
        /// <param name="ID_ERROR">If Z fails to init this will be mapped with the error response.</param>
        /// <returns></returns>
        public int Init(decimal StepSize, double MaxZHeight, ref string ID_ERROR, string COMPORT, ZType zType = ZType.LinR256, int StartPosition = -1)
        {
            ZControlType = zType;
            // Properties is rebuilt on every Init, so earlier position, velocity and connection
            // state are discarded.
            this.Properties = new ZStageProperties(StepSize, COMPORT);
            int Ok = 0;
            if (!this.Properties.isConnected)
            {
                switch (zType)
                {
                    case ZType.LinR256:
                        // This attaches DataRecieved early, but that handler ignores data until
                        // isConnected is set. That lets the synchronous reads during init receive
                        // their replies.
                        StartMovingTimer();
                        zStagePort.SetSerialPortSpecial(COMPORT, 9600, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
                        this.Properties = new ZStageProperties(StepSize, COMPORT);
                        this.Properties.MaxZHeight = MaxZHeight;
                        zStagePort.ReadTimeout = 1000;
                        zStagePort.WriteTimeout = 1000;
                        timerPosition.Interval = 500;
                        isMoving = false;
                        Ok = R256.init(ref ID_ERROR, zStagePort, StartPosition);
                        zStagePort.DtrEnable = true;
                        zStagePort.RtsEnable = true;
                        if (Ok == 0)
                        {
                            // Reads the starting position synchronously, so StepPosition and
                            // RealPosition are set before isConnected becomes true.
                            GetPositionInLine();
                            AttachReadEvent();
                            this.Properties.isConnected = true;
                            // The poll handler is attached only on success. Disconnect removes it.
                            timerPosition.Elapsed += TimerPosition_Elapsed;
                            // This also detaches DataRecieved. Moves attach it again through
                            // StartMovingTimer or AttachReadEvent.
                            StopMovingTimer();

                        }
                        else
                        {
                            this.Properties.isConnected = false;
                        }
                        break;
                    case ZType.Simulation:
                        this.Properties = new ZStageProperties(StepSize, COMPORT);
                        this.Properties.MaxZHeight = MaxZHeight;
                        isMoving = false;
                        this.Properties.isConnected = true;
                        ID_ERROR = "Z Stage Simulator";
                        break;
                    case ZType.Indigo:
                        zStagePort.SetSerialPortSpecial(COMPORT, 115200, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
                        this.Properties = new ZStageProperties(StepSize, COMPORT);
                        this.Properties.MaxZHeight = MaxZHeight;
                        zStagePort.ReadTimeout = 1000;
                        zStagePort.WriteTimeout = 1000;
                        isMoving = false;
                        Ok = IndigoZController.Init(ref ID_ERROR, zStagePort);
                        if (Ok == 0)
                        {
                            // Indigo and AZoom get every reply, including in-position and home
                            // notices, through DataRecieved.
                            zStagePort.DataReceived += DataRecieved;
                            this.Properties.isConnected = true;
                        }
                        else
                        {
                            this.Properties.isConnected = false;
                        }
                        break;
                    case ZType.AZoom:
                        zStagePort.SetSerialPortSpecial(COMPORT, 9600, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
                        this.Properties = new ZStageProperties(StepSize, COMPORT);
                        this.Properties.MaxZHeight = MaxZHeight;
                        zStagePort.ReadTimeout = 1000;
                        zStagePort.WriteTimeout = 1000;
                        isMoving = false;
                        Ok = AZoom.Init(ref ID_ERROR, zStagePort);
                        if (Ok == 0)
                        {
                            AZoom.AskForPosition(zStagePort);
                            zStagePort.DataReceived += DataRecieved;
                            this.Properties.isConnected = true;
                        }
                        else
                        {
                            this.Properties.isConnected = false;
                        }
                        break;
                    default:
                        break;
                }
            }
            return Ok;
        }

        /// <summary>
        /// Rounds µm toward zero to whole steps, with a minimum of one step. With 0.005 mm steps,
        /// 12 µm gives 2 steps, which is 10 µm, and 0 µm gives 5 µm. Without Properties the input
        /// is returned unchanged.
        /// </summary>
        public double CalculateRoundedDistance(double desiredDistanceMicrons)
        {
            double RoundedReturn = desiredDistanceMicrons;
            if (this.Properties != null)
            {
                int Steps = GetSteps((decimal)desiredDistanceMicrons / 1000);
                if (Steps == 0)
                {
                    Steps = 1;
                }
                RoundedReturn = Steps * ((double)this.Properties.ZStepSize) * 1000;
            }
            return RoundedReturn;
        }

        /// <summary>
        /// This event fires when there is a datarecieved in the serial port stream
        /// </summary>
        private void DataRecieved(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            // Data is ignored before Init succeeds and after Disconnect. Read failures are only
            // logged.
            if (this.Properties.isConnected && zStagePort.IsOpen)
            {
                try
                {
                    LineRecieved(zStagePort.ReadLineWithEvent());
                }
                catch (Exception)
                {
                    Console.WriteLine("Timeout is here");
                }
            }
        }
        /// <summary>
        /// This function will write to the port and ask for the Z stage position
        /// </summary>
        public void GetPositionInLine()
        {
            // Synchronous query and reply, used while DataRecieved is inactive. Only the digits
            // after the backtick are kept, so a sign is dropped.
            switch (ZControlType)
            {
                case ZType.LinR256:
                    try
                    {
                        zStagePort.WriteLineWithEvent("/1?0\r\n");
                        string PositionSteps = string.Empty;
                        string Temp = zStagePort.ReadLineWithEvent();
                        string Return = Temp.Split('`')[1].Trim();
                        for (int i = 0; i < Return.Length; i++)
                        {
                            if (Char.IsDigit(Return[i]))
                                PositionSteps += Return[i];
                        }
                        try
                        {
                            // This compares the previous StepPosition with the target before
                            // storing the new one. Arrival is therefore signalled on the poll
                            // after the stage is first seen at the target, and then only after the
                            // 500 ms one-shot.
                            if (Properties.StepPosition == desiredPosition && isMoving == true)
                            {
                                StopMovingTimer();
                                InvokeZInPositionEventFast();
                            }
                            Properties.StepPosition = Convert.ToInt32(PositionSteps);
                            Properties.RealPosition = Getmm(Properties.StepPosition);
                            PositionUpdateInvoke();
                        }
                        catch
                        {

                        }
                    }
                    catch
                    {


                    }
                    break;
                case ZType.Indigo:
                    IndigoZController.AskForPosition(zStagePort);
                    break;
                case ZType.AZoom:
                    AZoom.AskForPosition(zStagePort);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// This attaches the event that reads the incomming serial data
        /// </summary>
        private void AttachReadEvent()
        {
            // Removing first keeps a single subscription. Removing a handler that is not attached
            // does nothing.
            zStagePort.DataReceived -= DataRecieved;
            zStagePort.DataReceived += DataRecieved;
        }
        /// <summary>
        /// This detaches the event that reads incomming serial data procedure so that we can force synchronous communication with the device
        /// </summary>
        private void DeatchReadEvent()
        {
            // While detached, replies are not consumed by DataRecieved, so the R256 calls read
            // their own responses.
            zStagePort.DataReceived -= DataRecieved;
        }
        /// <summary>
        /// This event is called when the position timer elapses so that we know that this needs to send a message to get the Z stage to return the current position so that we can then use it to make our plot of the position.
        /// </summary>
        private void TimerPosition_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Polls only during a move. The reply is handled by LineRecieved, which detects
            // arrival.
            if (isMoving == true)
            {
                GetPosition();
            }
        }
        /// <summary>
        /// This starts the timer that will trigger the position update.
        /// </summary>
        public void StartMovingTimer()
        {
            AttachReadEvent();
            timerPosition.Enabled = true;
            timerPosition.Start();
        }
        /// <summary>
        /// This stops the timer that will trigger the position update.
        /// </summary>
        public void StopMovingTimer()
        {
            timerPosition.Enabled = false;
            timerPosition.Stop();
            DeatchReadEvent();
        }

        /// <summary>
        /// This executes the command to acquire the stage position.
        /// </summary>
        private void GetPosition()
        {
            try
            {
                if (this.Properties.isConnected == true)
                {
                    // Only writes the query. The reply comes back through DataRecieved.
                    zStagePort.WriteLineWithEvent("/1?0\r\n");
                }
            }
            catch (Exception r)
            {
                // Reporting through InvokeZError also disconnects the stage.
                InvokeZError("Cannot write get position :" + r.ToString());
            }
        }
        /// <summary>
        /// This subroutine halts the Z stage operation if required. if using the 256 then this will now need to call a routine that will re-home the stage to 0.
        /// </summary>

        public void StopCommand()
        {
            try
            {
                switch (ZControlType)
                {
                    case ZType.LinR256:
                        // Detached so StopCommand reads its own reply. ZInPosition is raised right
                        // after the stop so that waiting code continues.
                        DeatchReadEvent();
                        R256.StopCommand(zStagePort);
                        InvokeZInPosition();
                        AttachReadEvent();
                        break;
                    case ZType.Indigo:
                        IndigoZController.TeminateCMD(zStagePort);
                        break;
                    case ZType.AZoom:
                        AZoom.TeminateCMD(zStagePort);
                        break;
                    default:
                        break;
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// This sub is called when the HaltTimerOneShot is triggered. this is for the R256 this is not used.
        /// </summary>
        private void StopCMDOneShot_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                R256.StopCommand(zStagePort);
            }
            catch
            {

            }
        }
        /// <summary>
        /// This kicks off the Z calibration sub system.
        /// </summary>
        public void RunZCalibration(ZEncoder zEncoder, int[] Steps, int Iterations)
        {
            // Replaces any previous calibration object. ZCalibration steps the stage with relative
            // Move calls.
            ZCalibration = new ZCalibration(this, zEncoder);
            ZCalibration.StartCalibration(Steps, Iterations);
        }
        public enum CmdResponses
        {
            GoodCmd, BadCmd, CmdOutOfRange, CmdTerminated, CmdOverflow, NotFound
        }
        public static class CmdResponsesFunctions
        {
            /// <summary>
            /// Checks run in order and the first match wins, so "0`a" is tested before any other
            /// "0`". Ok is true only for terminated and good replies. On NotFound, Response keeps
            /// its earlier value.
            /// </summary>
            public static CmdResponses CheckResponse(string line, ref bool Ok, ref string Response)
            {
                CmdResponses result = CmdResponses.NotFound;
                Ok = false;
                if (line.Contains("0`"))
                {
                    if (line.Contains("0`a"))
                    {
                        result = CmdResponses.CmdOverflow;
                        Response = "Cmd Overflow";
                        Ok = false;
                    }
                    else
                    {
                        result = CmdResponses.CmdTerminated;
                        Response = "Cmd Terminated";
                        Ok = true;
                    }
                }
                else if (line.Contains("0@"))
                {
                    result = CmdResponses.GoodCmd;
                    Response = "Cmd Ok";
                    Ok = true;
                }
                else if (line.Contains("0b"))
                {
                    result = CmdResponses.BadCmd;
                    Response = "Cmd Bad";
                    Ok = false;
                }
                else if (line.Contains("0C"))
                {
                    result = CmdResponses.CmdOutOfRange;
                    Response = "Cmd Out of range";
                    Ok = false;
                }
                return result;
            }
        }
        //Events
        /// <summary>
        /// This function represents the invokation of the delegate for the lineReceivedEvent, this is not used with the Z stage
        /// </summary>
        /// <param name="line">the line of data that has been recieved on the serial port</param>
        private delegate void LineReceivedEvent(string line);

        public delegate void MotorInPosition();
        public event MotorInPosition ZInPosition;
        /// <summary>
        /// isMoving is cleared before the event, so handlers can call Move at once. Move refuses
        /// while isMoving is true, and ZCalibration relies on this.
        /// </summary>
        public virtual void InvokeZInPosition()
        {
            isMoving = false;
            ZInPosition?.Invoke();
        }


        /// <summary>
        /// This is used to kill the timer that starts on the call of Zinposition this is because we are loading before the stage has time to become settled so we need to do this to avoid adding error into the final image plane.
        /// </summary>
        private void AbortTimer()
        {
            timer.Stop();
            timer.Enabled = false;
        }
        /// <summary>
        /// This creates a timer that will emit the zinposition event as we need to eject on the next image being released to ensure that the panel it at the correct place before ejecting.
        /// </summary>
        Timer timer = new Timer();

        public bool isMoving = false;
        /// <summary>
        /// This function can be used if we wish to simulate a wait in the Z stage during moving.
        /// </summary>
        private void InvokeZMovingEvent()
        {
            isMoving = true;
            InvokeZMoving();
        }

        public delegate void MotorMoving();
        public event MotorMoving ZMoving;
        public virtual void InvokeZMoving()
        {
            ZMoving?.Invoke();
        }

        public delegate void MotorError();
        public event MotorError ZError;
        public virtual void ZErrorInvoke()
        {
            ZError?.Invoke();
        }
        public delegate void MotorMinorZError();
        public event MotorMinorZError MinorZError;
        public virtual void MinorZErrorInvoke()
        {
            MinorZError?.Invoke();
        }

        public delegate void PositionUpdate();
        public event PositionUpdate positionUpdate;
        public virtual void PositionUpdateInvoke()
        {
            positionUpdate?.Invoke();
        }

        /// <summary>
        /// This function can be used if we wish to simulate a Z position error
        /// </summary>
        /// <param name="Error">Error String to be sent in the invoke of the event</param>
        public void InvokeZError(string Error)
        {
            // Every Z error disconnects first. After it, Move, MoveMM and Home do nothing until
            // Init is called again.
            try
            {
                string disconnectError = "";
                Disconnect(ref disconnectError);
            }
            catch
            {
            }
            ZErrorString = Error;
            ZErrorInvoke();
        }
        /// <summary>
        /// This function can be used if we wish to simulate a not critical Z position error.
        /// </summary>
        /// <param name="Error"></param>
        public void InvokeMinorZError(string Error)
        {
            MinorZErrorString = Error;
            MinorZErrorInvoke();
        }

        /// <summary>
        /// This function will set the velocity of the Z stage.
        /// </summary>
        /// <param name="Velocity"></param>
        public void SetVelocity(int Velocity)
        {
            switch (ZControlType)
            {
                case ZType.LinR256:
                    // An int is always below 2^31, so only the lower bound can reject a value.
                    if (Velocity < Math.Pow(2, 31) && Velocity >= 1)
                    {
                        try
                        {
                            // Detached so R256 reads its own reply to the velocity command.
                            DeatchReadEvent();
                            this.Properties.Velocity = Velocity;
                            R256.SetVelocity(Velocity, zStagePort);
                            AttachReadEvent();
                        }
                        catch
                        {
                            InvokeZError("Velocity set failed {Timeout}");
                        }
                    }
                    else
                    {
                        // MessageBox blocks the calling thread until it is dismissed.
                        System.Windows.Forms.MessageBox.Show("Velocity must be between 1 and 2^31", "Z Stage velocity error");
                    }
                    break;
                case ZType.Indigo:
                    // The Indigo speed is neither range-checked nor stored in Properties. The
                    // other types ignore the call.
                    IndigoZController.SetSpeed(Velocity, zStagePort);
                    break;
                default:
                    break;
            }

        }
        /// <summary>
        /// This function will invoke the Zinposition event and also abort the timer that was started.
        /// </summary>
        private void InvokeZInPositionEventFast()
        {
            // One-shot: ZInPosition follows 500 ms later on a thread-pool thread, not the caller's
            // thread.
            timer.AutoReset = false;
            timer.Interval = 500;
            timer.Enabled = true;
            timer.Start();
        }
        /// <summary>
        /// This function is called when the time elapses for the Zinposition fast response function so that we now can invoke the Zinposition event.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            AbortTimer();

            isMoving = false;
            InvokeZInPosition();
        }
        /// <summary>
        /// This function will set the current settings of the stage that are in mA.
        /// </summary>
        /// <param name="HoldCurrent">The Current that is used when the Z stage is static</param>
        /// <param name="RunCurrent">The Current that is used when the Z stage is active</param>
        public void SetCurrents(int HoldCurrent, int RunCurrent)
        {
            switch (ZControlType)
            {
                case ZType.LinR256:
                    try
                    {
                        DeatchReadEvent();
                        R256.SetHoldCurrent(HoldCurrent, zStagePort);
                        R256.SetRunningCurrent(RunCurrent, zStagePort);
                        AttachReadEvent();
                    }
                    catch
                    {

                    }
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// This function will return the number of steps required to meet the desired Z distance.
        /// </summary>
        /// <param name="Sizemm">The Z distance in mm</param>
        /// <returns>The number of steps that are required</returns>
        public int GetSteps(decimal Sizemm)
        {
            // A zero step size only warns. The decimal division below then throws
            // DivideByZeroException.
            if (this.Properties.ZStepSize == 0)
            {
                System.Windows.Forms.MessageBox.Show("Step size must be greater than 0", "Warning");
            }
            // Truncates toward zero, with any non-zero distance giving at least one step. With
            // 0.005 mm steps, 0.012 gives 2, 0.003 gives 1, -0.003 gives -1 and 0 gives 0.
            int Steps = (int)(Sizemm / (this.Properties.ZStepSize));
            if (Steps == 0)
            {
                Steps = Math.Sign(Sizemm);
            }
            return Steps; //Divide mm by step size to get steps.
        }
        /// <summary>
        /// This function Gets the current Z height in mm
        /// </summary>
        /// <returns></returns>
        public decimal Getmm(int steps)
        {
            // For example, 200 steps × 0.005 mm = 1.000 mm.
            return steps * this.Properties.ZStepSize;
        }
        /// <summary>
        /// THis function will cause the Z stage to go to the home position, if using the 256 this should then reset the steps value to 0.
        /// </summary>
        /// <returns></returns>
        public int Home(decimal MM)
        {
            // MM is the travel toward home, converted to steps for the device. The return value is
            // 1 only when a LinR256 stage is not connected. Home does not check isMoving.
            int Ok = 0;
            switch (ZControlType)
            {
                case ZType.LinR256:
                    try
                    {
                        if (this.Properties.isConnected == true)
                        {
                            isMoving = true;
                            InvokeZMovingEvent();
                            StartMovingTimer();
                            // A target of 0 lets the position poll recognise arrival at home.
                            desiredPosition = 0;

                            this.R256.Home(GetSteps(MM), zStagePort);
                        }
                        else
                        {
                            Ok = 1;
                        }
                    }
                    catch (Exception r)
                    {
                        InvokeZError("Error while Homing Z Stage : " + r.ToString());
                    }
                    break;
                case ZType.Simulation:
                    isMoving = true;
                    InvokeZMovingEvent();
                    InvokeZInPositionEventFast();
                    desiredPosition = 0;
                    // The simulated stage jumps to 0 at once. ZInPosition still follows after 500
                    // ms.
                    Properties.StepPosition = Convert.ToInt32(0);
                    Properties.RealPosition = Getmm(0);
                    PositionUpdateInvoke();
                    break;
                case ZType.Indigo:
                    try
                    {
                        isMoving = true;
                        InvokeZMovingEvent();
                        IndigoZController.Home(GetSteps(MM), zStagePort);
                    }
                    catch (Exception r)
                    {
                        InvokeZError("Error while Homing Z Stage : " + r.ToString());
                    }
                    break;
                case ZType.AZoom:
                    try
                    {
                        // AZoom homes as a relative move of -MM with the height check skipped.
                        // MoveMM refuses it while a move is in progress.
                        MoveMM(-MM, false, true);
                    }
                    catch (Exception r)
                    {
                        InvokeZError("Error while Homing Z Stage : " + r.ToString());
                    }
                    break;
                default:
                    break;
            }
            return Ok;
        }
        private void ZStage_ZInPositionHome()
        {
            ZInPosition -= ZStage_ZInPositionHome;
        }
        /// <summary>
        /// This function sets the step size for the Z stage.
        /// </summary>
        /// <param name="StepSize">The step size in mm</param>
        public void SetStepSize(decimal StepSize)
        {
            this.Properties.ZStepSize = StepSize;
        }

        /// <summary>
        /// Keeps digits and '-' after the first '=', so "?POS=-1200" gives -1200. A reply without
        /// digits makes Convert.ToInt32 throw.
        /// </summary>
        private int GetMeasurementIndigo(string line)
        {
            string PositionSteps = string.Empty;
            string Temp = line.Split('=')[1].Trim();
            for (int i = 0; i < Temp.Length; i++)
            {
                if (Char.IsDigit(Temp[i]) || Temp[i] == '-')
                    PositionSteps += Temp[i];
            }
            return Convert.ToInt32(PositionSteps);
        }
        /// <summary>
        /// This function deals with all responses from the Z stage
        /// </summary>
        /// <param name="line">the string from the Z stage</param>
        private void LineRecieved(string line)
        {
            if (this.Properties.isConnected == true)
            {
                switch (ZControlType)
                {
                    case ZType.LinR256:
                        try
                        {
                            zStagePort.ReadExistingWithEvent();
                            // Only replies containing "0`" carry a position. The previous
                            // StepPosition is compared with the target before it is overwritten,
                            // as in GetPositionInLine.
                            if (line.Contains("0`"))
                            {
                                string PositionSteps = string.Empty;
                                string Temp = line.Split('`')[1].Trim();
                                for (int i = 0; i < Temp.Length; i++)
                                {
                                    if (Char.IsDigit(Temp[i]))
                                        PositionSteps += Temp[i];
                                }

                                try
                                {
                                    if (Properties.StepPosition == desiredPosition && isMoving == true)
                                    {
                                        StopMovingTimer();
                                        InvokeZInPositionEventFast();
                                    }
                                    Properties.StepPosition = Convert.ToInt32(PositionSteps);
                                    Properties.RealPosition = Getmm(Properties.StepPosition);
                                    PositionUpdateInvoke();
                                }
                                catch
                                {

                                }
                            }
                        }
                        catch (Exception)
                        {

                        }
                        break;
                    case ZType.Indigo:

                        if (line.Contains("?POS="))
                        {
                            try
                            {
                                Properties.StepPosition = GetMeasurementIndigo(line);
                                Properties.RealPosition = Getmm(Properties.StepPosition);
                                PositionUpdateInvoke();
                            }
                            catch
                            {

                            }
                        }
                        else if (line.Contains("INPOS="))
                        {
                            // This branch has no try. A parse failure here reaches DataRecieved,
                            // where it is caught and logged.
                            Properties.StepPosition = GetMeasurementIndigo(line);
                            Properties.RealPosition = Getmm(Properties.StepPosition);
                            PositionUpdateInvoke();
                            InvokeZInPositionEventFast();

                        }
                        else if (line.Contains("HOME=OK"))
                        {
                            // A home confirmation means position 0, without a position value in
                            // the reply.
                            Properties.StepPosition = 0;
                            Properties.RealPosition = 0;
                            PositionUpdateInvoke();
                            InvokeZInPositionEventFast();

                        }
                        break;
                    case ZType.AZoom:
                        if (line.Contains("QF"))
                        {
                            // Takes the text between the first 'F' and a NUL. An unparsable value
                            // gives 0. The sign is inverted, so "QF1200" gives -1200. Every QF
                            // reply also raises ZInPosition after 500 ms.
                            string Value = line.Split('F')[1].Split('\0')[0];
                            int Steps = 0;
                            int.TryParse(Value, out Steps);
                            Properties.StepPosition = -Steps;
                            Properties.RealPosition = Getmm(Properties.StepPosition);
                            PositionUpdateInvoke();
                            InvokeZInPositionEventFast();
                        }
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// This function is used to set the distances that should be used to move in experiment preperation and in experiment mode moves
        /// </summary>
        /// <param name="ExperimentHeight">the hight in um that represents the size of the experiment height move</param>
        /// <param name="PrepareHeight">the hight in um that represents the size of the prepare move</param>
        public void SetExperimentPrepareMoveHeight(decimal ExperimentHeight, decimal PrepareHeight)
        {
            // Index 0 holds the experiment height and index 1 the prepare height.
            decimal[] HeightsTemp = { ExperimentHeight, PrepareHeight };
            Properties.ExperimentPrepareMoveSize = HeightsTemp;
        }
        /// <summary>
        /// This function is used to move the Z stage but ignore any arrival in position errors.
        /// </summary>
        /// <param name="steps">The desired Z move in steps</param>
        public void Move_IGNORE_INPOS(int steps)
        {
            // Only AZoom and Indigo move. There is no height check and no isMoving check. isMoving
            // is cleared when the device later reports its position.
            if (this.Properties.isConnected == true)
            {
                switch (ZControlType)
                {
                    case ZType.AZoom:
                        isMoving = true;
                        InvokeZMovingEvent();
                        AZoom.MoveRelative(steps, zStagePort);
                        break;
                    case ZType.Indigo:
                        isMoving = true;
                        InvokeZMovingEvent();
                        IndigoZController.MoveRelative(steps, zStagePort);
                        break;
                    default:
                        break;
                }

            }
        }
        /// <summary>
        /// This function moves the Z stage by a distance in mm but will ignore in in Z errors.
        /// </summary>
        /// <param name="mm">The distance in mm to Move</param>
        public void Movemm_IGNORE_INPOS(double mm)
        {
            if (this.Properties.isConnected == true)
            {
                switch (ZControlType)
                {
                    case ZType.AZoom:
                        isMoving = true;
                        InvokeZMovingEvent();
                        AZoom.MoveRelative(GetSteps((decimal)mm), zStagePort);
                        break;
                    case ZType.Indigo:
                        isMoving = true;
                        InvokeZMovingEvent();
                        IndigoZController.MoveRelative(GetSteps((decimal)mm), zStagePort);
                        break;
                    default:
                        break;
                }

            }
        }
        /// <summary>
        /// This function is used move the Z stage either relative to the current position or in a absolute move.
        /// </summary>
        /// <param name="steps">the pos/neg number of steps to move</param>
        /// <param name="isAbsolute">a truth value to state whether this is an absolute move</param>
        public int Move(int steps, bool isAbsolute = false, bool IgnoreHeightError = false, bool IgnoreInPosition = false)
        {
            // Returns 1 only on a range or timeout error. A move refused because the stage is
            // disconnected or still moving also returns 0.
            int ok = 0;
            if (this.Properties.isConnected == true && isMoving == false)
            {
                switch (ZControlType)
                {
                    case ZType.LinR256:
                        if (isAbsolute)
                        {
                            try
                            {

                                // Absolute moves check only the upper limit in mm; there is no
                                // lower bound.
                                if (Getmm(steps) <= (decimal)this.Properties.MaxZHeight || IgnoreHeightError)
                                {
                                    isMoving = true;
                                    InvokeZMovingEvent();
                                    DeatchReadEvent();
                                    // StartMovingTimer attaches the read handler again, so the
                                    // MoveAbsolute reply goes through DataRecieved. The relative
                                    // branch detaches after starting the timer, so there R256
                                    // reads its own reply.
                                    StartMovingTimer();
                                    desiredPosition = steps;
                                    R256.MoveAbsolute(steps, zStagePort);
                                }
                                else
                                {
                                    InvokeZError("Failed moving Z out of range.");
                                    ok = 1;

                                }
                            }
                            catch
                            {
                                InvokeZError("Failed moving Z {Timeout}");
                                ok = 1;
                            }
                        }
                        else
                        {
                            try
                            {
                                // Negative relative moves skip the height check.
                                if (((this.Properties.RealPosition + Getmm(steps) <= (decimal)this.Properties.MaxZHeight) || steps < 0) || IgnoreHeightError)
                                {
                                    // A move that would end below 0 becomes a home. For example,
                                    // at 0.5 mm, -200 steps of 0.005 mm is -1.0 mm, giving -0.5
                                    // mm, so Home(1.0 mm) is used.
                                    if ((Getmm(steps) + this.Properties.RealPosition < 0))
                                    {
                                        desiredPosition = 0;
                                        Home(Getmm(Math.Abs(steps)));
                                    }
                                    else
                                    {
                                        isMoving = true;
                                        InvokeZMovingEvent();
                                        StartMovingTimer();
                                        DeatchReadEvent();
                                        // Absolute step target that the position poll compares
                                        // against.
                                        desiredPosition = steps + this.Properties.StepPosition;
                                        R256.MoveRelative(steps, zStagePort);
                                    }
                                }
                                else
                                {
                                    InvokeZError("Failed moving Z out of range.");
                                    ok = 1;
                                }
                            }
                            catch
                            {
                                InvokeZError("Failed moving Z {Timeout}");
                                ok = 1;
                            }
                        }
                        break;
                    case ZType.Simulation:
                        isMoving = true;
                        InvokeZMovingEvent();
                        Console.WriteLine("Moving Sim");
                        // The simulated Move applies no height check, whatever IgnoreHeightError
                        // says. The position updates at once and ZInPosition follows after 500 ms.
                        MoveStepsSim(steps, IgnoreHeightError, isAbsolute);
                        InvokeZInPositionEventFast();
                        Console.WriteLine("Moving Sim Complete");
                        break;
                    case ZType.Indigo:
                        isMoving = true;
                        InvokeZMovingEvent();
                        if (isAbsolute)
                        {
                            if (Getmm(steps) <= (decimal)this.Properties.MaxZHeight || IgnoreHeightError)
                            {
                                IndigoZController.MoveAbsolute(steps, zStagePort);

                            }
                            else
                            {
                                InvokeZError("Failed moving Z out of range.");
                                ok = 1;

                            }
                        }
                        else
                        {
                            if (((this.Properties.RealPosition + Getmm(steps) <= (decimal)this.Properties.MaxZHeight) || steps < 0) || IgnoreHeightError)
                            {
                                IndigoZController.MoveRelative(steps, zStagePort);
                            }
                            else
                            {
                                InvokeZError("Failed moving Z out of range.");
                                ok = 1;
                            }
                        }
                        // ZInPosition is raised after 500 ms whether or not the stage has arrived.
                        // A later INPOS reply raises it again.
                        if (IgnoreInPosition)
                        {
                            Console.WriteLine("Fast move activated");
                            isMoving = false;
                            InvokeZInPositionEventFast();
                        }

                        break;
                    case ZType.AZoom:

                        isMoving = true;
                        InvokeZMovingEvent();
                        if (isAbsolute)
                        {
                            if (Getmm(steps) <= (decimal)this.Properties.MaxZHeight || IgnoreHeightError)
                            {
                                // AZoom moves only relatively here, so the absolute target is
                                // measured from the last reported StepPosition. A target of 1000
                                // from 400 moves 600.
                                steps = steps - Properties.StepPosition;
                                AZoom.MoveRelative(steps, zStagePort);
                            }
                            else
                            {
                                InvokeZError("Failed moving Z out of range.");
                                ok = 1;

                            }
                        }
                        else
                        {
                            if (((this.Properties.RealPosition + Getmm(steps) <= (decimal)this.Properties.MaxZHeight) || steps < 0) || IgnoreHeightError)
                            {
                                AZoom.MoveRelative(steps, zStagePort);
                            }
                            else
                            {
                                InvokeZError("Failed moving Z out of range.");
                                ok = 1;
                            }
                        }
                        if (IgnoreInPosition)
                        {
                            Console.WriteLine("Fast move activated");
                            isMoving = false;
                            InvokeZInPositionEventFast();
                        }
                        break;
                    default:
                        break;
                }
            }
            // The LinR256 read handler is always attached again, including after a refused or
            // failed move.
            if (ZControlType == ZType.LinR256)
            {
                AttachReadEvent();
            }
            return ok;
        }
        private void MoveStepsSim(int steps, bool IgnoreHeightError, bool isAbsolute)
        {
            try
            {
                if (isAbsolute)
                {
                    desiredPosition = steps;
                    Properties.StepPosition = steps;
                    Properties.RealPosition = Getmm(Properties.StepPosition);
                    PositionUpdateInvoke();
                }
                else
                {
                    desiredPosition = Properties.StepPosition + steps;
                    this.Properties.StepPosition = Properties.StepPosition + steps;
                    Properties.RealPosition = Getmm(Properties.StepPosition);
                    PositionUpdateInvoke();
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// THIS function moves the Z stage by mm distance either in an absolute way or relative to the current position.
        /// </summary>
        /// <param name="Height">The height in mm to move in Z</param>
        /// <param name="isAbsolute">Truth value for whether this is an absolute move</param>
        public int MoveMM(decimal Height, bool isAbsolute = false, bool IgnoreHeightError = false)
        {
            // Height is in mm. Exceptions are reported through InvokeZError, but the return value
            // stays 0.
            int ok = 0;
            try
            {
                if (this.Properties.isConnected == true && isMoving == false)
                {
                    switch (ZControlType)
                        {
                        case ZType.LinR256:
                            if (isAbsolute)
                            {
                                if (Height <= (decimal)this.Properties.MaxZHeight || IgnoreHeightError)
                                {
                                    isMoving = true;
                                    InvokeZMovingEvent();
                                    DeatchReadEvent();
                                    StartMovingTimer();
                                    desiredPosition = GetSteps(Height);
                                    R256.MoveAbsolute(GetSteps(Height), zStagePort);
                                }
                                else
                                {
                                    InvokeZError("Failed moving Z out of range.");
                                    ok = 1;
                                }
                            }
                            else
                            {
                                if (((this.Properties.RealPosition + Height <= (decimal)this.Properties.MaxZHeight) || Height < 0) || IgnoreHeightError)
                                {
                                    isMoving = true;
                                    InvokeZMovingEvent();
                                    DeatchReadEvent();
                                    StartMovingTimer();
                                    // Homes only when the move is downward and would end below 0.
                                    // The absolute value of Height sets the travel.
                                    if ((this.Properties.RealPosition + Height < 0) && (Height < 0))
                                    {
                                        desiredPosition = 0;
                                        R256.Home(GetSteps(Math.Abs(Height)), zStagePort);

                                    }
                                    else
                                    {
                                        desiredPosition = this.Properties.StepPosition + GetSteps(Height);
                                        R256.MoveRelative(GetSteps(Height), zStagePort);
                                    }
                                }
                                else
                                {
                                    InvokeZError("Failed moving Z out of range.");
                                    ok = 1;
                                }
                            }
                            // Ensures DataRecieved handles the poll replies that signal arrival.
                            AttachReadEvent();
                            break;
                        case ZType.Simulation:
                            isMoving = true;
                            InvokeZMovingEvent();
                            MoveMMSim(isAbsolute, Height, IgnoreHeightError);
                            InvokeZInPositionEventFast();
                            break;
                        case ZType.Indigo:
                            isMoving = true;
                            InvokeZMovingEvent();
                            if (isAbsolute)
                            {
                                if (Height <= (decimal)this.Properties.MaxZHeight || IgnoreHeightError)
                                {
                                    IndigoZController.MoveAbsolute(GetSteps(Height), zStagePort);
                                }
                                else
                                {
                                    InvokeZError("Failed moving Z out of range.");
                                    ok = 1;

                                }

                            }
                            else
                            {
                                if (((this.Properties.RealPosition + Height <= (decimal)this.Properties.MaxZHeight) || Height < 0) || IgnoreHeightError)
                                {
                                    IndigoZController.MoveRelative(GetSteps(Height), zStagePort);
                                }
                                else
                                {
                                    InvokeZError("Failed moving Z out of range.");
                                    ok = 1;

                                }

                            }
                            break;
                        case ZType.AZoom:
                            isMoving = true;
                            InvokeZMovingEvent();
                            if (isAbsolute)
                            {
                                if (Height <= (decimal)this.Properties.MaxZHeight || IgnoreHeightError)
                                {

                                    // For example, a target of 1.0 mm at 0.005 mm steps is 200
                                    // steps. From step 120 that means moving 80.
                                    int Steps = GetSteps(Height) - Properties.StepPosition;
                                    AZoom.MoveRelative(Steps, zStagePort);
                                }
                                else
                                {
                                    InvokeZError("Failed moving Z out of range.");
                                    ok = 1;

                                }

                            }
                            else
                            {
                                if (((this.Properties.RealPosition + Height <= (decimal)this.Properties.MaxZHeight) || Height < 0) || IgnoreHeightError)
                                {
                                    AZoom.MoveRelative(GetSteps(Height), zStagePort);
                                }
                                else
                                {
                                    InvokeZError("Failed moving Z out of range.");
                                    ok = 1;

                                }

                            }
                            break;
                        default:
                            break;
                        }
                }
            }
            catch (Exception p)
            {
                InvokeZError("Error occured when moving mm :" + p.ToString());
            }
            return ok;

        }
        /// <summary>
        /// An out-of-range request shows a message but changes nothing, and MoveMM still raises
        /// ZInPosition after 500 ms. RealPosition takes the exact mm value, so with 0.005 mm steps,
        /// 0.012 mm stores 2 steps but 0.012 mm.
        /// </summary>
        private void MoveMMSim(bool isAbsolute, decimal Height, bool IgnoreHeightError)
        {
            if (isAbsolute)
            {
                if (Height <= (decimal)this.Properties.MaxZHeight || IgnoreHeightError)
                {
                    desiredPosition = GetSteps(Height);
                    this.Properties.StepPosition = GetSteps(Height);
                    this.Properties.RealPosition = Height;
                    PositionUpdateInvoke();
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("Z Move out of bounds requested move = " + Height.ToString() + " mm, Max height of Z =" + this.Properties.MaxZHeight.ToString() + " mm");
                }

            }
            else
            {
                if (((this.Properties.RealPosition + Height <= (decimal)this.Properties.MaxZHeight) || Height < 0) || IgnoreHeightError)
                {

                    desiredPosition = this.Properties.StepPosition + GetSteps(Height);
                    this.Properties.StepPosition = this.Properties.StepPosition + GetSteps(Height);
                    this.Properties.RealPosition = this.Properties.RealPosition + Height;
                    PositionUpdateInvoke();
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("Z Move out of bounds requested move = " + (this.Properties.RealPosition + Height).ToString() + " mm, Max height of Z =" + this.Properties.MaxZHeight.ToString() + " mm");

                }

            }
        }

        /// <summary>
        /// This function is used to properly disconnect the CPU, this function should be called before closing the software or closing the serial port as it will ensure that the CPU is free and not waiting for outputs.
        /// </summary>
        /// <param name="ERROR"></param>
        /// <returns></returns>
        public int Disconnect(ref string ERROR)
        {
            // isConnected is cleared before closing, so DataRecieved ignores data still arriving.
            // On failure the device close is retried. The port is closed for every type. Only the
            // R256 path can return a non-zero result.
            int Ok = 0;
            switch (ZControlType)
            {
                case ZType.LinR256:
                    try
                    {
                        zStagePort.DataReceived -= DataRecieved;
                        this.Properties.isConnected = false;
                        timerPosition.Elapsed -= TimerPosition_Elapsed;
                        timerPosition.Stop();
                        timerPosition.Enabled = false;
                        Ok = R256.CloseSession(zStagePort, ref ERROR);
                    }
                    catch
                    {
                        R256.CloseSession(zStagePort, ref ERROR);
                        this.Properties.isConnected = false;
                    }
                    break;
                case ZType.Simulation:
                    this.Properties.isConnected = false;
                    break;
                case ZType.Indigo:
                    try
                    {
                        zStagePort.DataReceived -= DataRecieved;
                        this.Properties.isConnected = false;
                        timerPosition.Elapsed -= TimerPosition_Elapsed;
                        timerPosition.Stop();
                        timerPosition.Enabled = false;
                        IndigoZController.Disconnect(zStagePort);
                    }
                    catch
                    {
                        IndigoZController.Disconnect(zStagePort);
                        this.Properties.isConnected = false;
                    }
                    break;
                case ZType.AZoom:

                    try
                    {
                        zStagePort.DataReceived -= DataRecieved;
                        this.Properties.isConnected = false;
                        timerPosition.Elapsed -= TimerPosition_Elapsed;
                        timerPosition.Stop();
                        timerPosition.Enabled = false;
                        AZoom.Disconnect(zStagePort);
                    }
                    catch
                    {
                        AZoom.Disconnect(zStagePort);
                        this.Properties.isConnected = false;
                    }
                    break;
                default:
                    break;
            }
            if (zStagePort.IsOpen)
            {
                zStagePort.Close();
            }
            return Ok;
        }
    }

}
