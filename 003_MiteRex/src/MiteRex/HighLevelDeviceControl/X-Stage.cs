/*
 * Drives a two-axis stage through the controller type chosen at Init: CoolMuscle, FaulHaber or
 * Indigo XY over a serial port, or SaturnMotors, which has no port and completes each move on a
 * 200 ms timer. Init opens the port and attaches DataRecieved and a polling timer. Each reply line
 * goes to LineRecieved, which clears the moving flags and raises XinPosition. Move refuses to act
 * until an origin search has set isOriginComplete; it then scales the positions by StepSize,
 * checks them against MaxPositions and issues the command. Sequences are stored by SetupSequence
 * and started by RunSequence, and each in-position report then calls SequnceShuffle for the next
 * step. Errors go through XStageError, which disconnects and raises motorError.
 */
using System;
using System.Linq;
using MiteRex.LowLevelDeviceControl;
using System.IO.Ports;

namespace MiteRex.HighLevelDeviceControl
{
    public class XStage
    {
        /// <summary>
        /// Created by Init and replaced on every call. It holds the connection and motion flags,
        /// the step size, the limits and the stored sequence, and it is read throughout the class,
        /// so Init must run first.
        /// </summary>
        public MiteRex.Properties.MotorProperties Properties;

        public delegate void XMoving();

        public event XMoving Xmoving;

        public virtual void XMovingInvoke()
        {
            Xmoving?.Invoke();
        }

        public delegate void XInPosition();

        public event XInPosition XinPosition;

        /// <summary>
        /// Clears Properties.Moving before raising XinPosition, so handlers, including
        /// XStage_XinPosition during an origin search, see the stage as stopped.
        /// </summary>
        public virtual void XInPositionInvoke()
        {
            Properties.Moving = false;
            XinPosition?.Invoke();
        }

        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {

        }

        public delegate void MotorError();
        public event MotorError motorError;

        public virtual void MotorErrorInvoke()
        {
            if (motorError != null)
            {
                motorError();
            }
        }

        public delegate void OriginSearchStarted();

        public event OriginSearchStarted OriginSearchStartedEvent;

        public virtual void OriginSearchStartedInvoke()
        {
            OriginSearchStartedEvent?.Invoke();
        }


        public delegate void OriginSearchFinnished();

        public event OriginSearchFinnished OriginSearchFinnishedEvent;

        public virtual void OriginSearchFinnishedInvoke()
        {
            // Cleared before the event is raised, so handlers see the search as over.
            isOriginSearching = false;
            OriginSearchFinnishedEvent?.Invoke();
        }


        public void GetPosition()
        {
        }

        /// <summary>
        /// Only the Indigo controller gets a reset command; for other motor types this does
        /// nothing.
        /// </summary>
        public void Reset()
        {
            if (Properties.MotorType == MiteRex.Properties.MotorTypes.IndigoXYControllerTwoAxis)
            {
                IndigoXController.Reset(xStagePort);
            }
        }



        CoolMuscleMotors CM = new CoolMuscleMotors();
        FaulHauberMotor FH = new FaulHauberMotor();
        IndigoXController IndigoXController = new IndigoXController();
        /// <summary>
        /// Set by XStageError before motorError is raised, so handlers can read the cause.
        /// </summary>
        public string ErrorString
        {
            get; private set;
        }

        public bool StartRead = false;

        /// <summary>
        /// Parses one reply line from the controller. Does nothing once the stage is disconnected,
        /// or after STOP on a CoolMuscle stage has set STOPX, which only Init clears.
        /// </summary>
        private void LineRecieved(string line)
        {
            if (Properties.isConnected && !STOPX)
            {
                //Get lines from motors in the format key = value. E.G. Px.1=5000.
                switch (Properties.MotorType)
                {
                    case MiteRex.Properties.MotorTypes.CoolMuscleMotorTwoAxis:
                        //Split the line recieved in two, i.e [key] [value]
                        string[] SplitString = line.Split(new char[] { '=' });

                        // Status values are tested for "8" before "0", so a value containing both,
                        // such as "80", counts as stopped. Any other value disconnects the stage
                        // through XStageError. A matching key with no '=' has no second element,
                        // so the lookup throws and DataRecieved reports it.
                        if (SplitString[0].Contains("Ux.1")) //motor 1 status
                        {
                            if (SplitString[1].Contains("8"))
                                MovingMotor1 = false;
                            else if (SplitString[1].Contains("0"))
                                MovingMotor1 = true;
                            else
                                XStageError("Error checking status: " + SplitString[0] + SplitString[1]);
                        }
                        else if (SplitString[0].Contains("Ux.2")) //motor 2 status
                        {
                            if (SplitString[1].Contains("8"))
                                MovingMotor2 = false;
                            else if (SplitString[1].Contains("0"))
                                MovingMotor2 = true;
                            else
                                XStageError("Error checking status: " + SplitString[0] + SplitString[1]);
                        }
                        else if (SplitString[0].Contains("Px.1")) //motor 1 position
                        {
                            // An unparseable position value is ignored and the last known position
                            // is kept.
                            decimal Position1;
                            if (decimal.TryParse(SplitString[1], out Position1))
                            {
                                RealMotorPositions[0] = Position1;
                            }
                        }
                        else if (SplitString[0].Contains("Px.2")) //motor 2 position
                        {
                            decimal Position2;
                            if (decimal.TryParse(SplitString[1], out Position2))
                            {
                                RealMotorPositions[1] = Position2;
                            }
                        }

                        // For CoolMuscle, a move is complete only when both reported positions
                        // equal the rounded targets Move stored in DesiredPositions and both
                        // status lines report stopped. For example, a target of 1250 needs
                        // "Px.1=1250" and "Px.2=1250" plus two stopped statuses, which may arrive
                        // on separate lines in any order.
                        if (Properties.Moving && RealMotorPositions[0] == DesiredPositions[0] && RealMotorPositions[1] == DesiredPositions[1] && !MovingMotor1 && !MovingMotor2)
                        {
                            Properties.Moving = false;
                            MovingMotor1 = MovingMotor2 = false;
                            XInPositionInvoke();
                        }
                        break;
                    case MiteRex.Properties.MotorTypes.FaulHaberMotorTwoAxis:

                        //This is the response for motor being "In position".
                        if (line.Trim() == "p")
                        {
                            // FaulHaber reports arrival only as "p", and it counts only while a
                            // move is flagged; a "p" while idle is ignored.
                            if (Properties.Moving)
                            {
                                MovingMotor1 = false;
                                MovingMotor2 = false;
                                Properties.Moving = false;
                                XInPositionInvoke();
                            }
                        }
                        break;
                    case MiteRex.Properties.MotorTypes.IndigoXYControllerTwoAxis:
                        if (line.Contains("InPos"))
                        {
                            MovingMotor1 = false;
                            MovingMotor2 = false;
                            Properties.Moving = false;
                            // Both axes take the single value after '='. A non-integer value makes
                            // int.Parse throw, which DataRecieved turns into XStageError.
                            RealMotorPositions[0] = int.Parse(line.Split(new char[] { '=' })[1]);
                            RealMotorPositions[1] = int.Parse(line.Split(new char[] { '=' })[1]);
                            XInPositionInvoke();
                        }
                        // The origin reply resets both the reported and the logical positions to
                        // 0,0, raises XinPosition and then finishes the origin search. Removing
                        // XStage_XinPosition here has no effect unless it was subscribed.
                        if (line.Contains("OS"))
                        {
                            Console.WriteLine("Origin OK");
                            MovingMotor1 = false;
                            MovingMotor2 = false;
                            Properties.Moving = false;
                            RealMotorPositions[0] = 0;
                            RealMotorPositions[1] = 0;
                            isOriginComplete = true;
                            Properties.Position = new decimal[2];
                            Properties.Moving = false;
                            XInPositionInvoke();
                            isOriginComplete = true;
                            XinPosition -= XStage_XinPosition;
                            OriginSearchFinnishedInvoke();
                        }
                        // These checks are separate ifs, so one line can trigger more than one
                        // branch. Any line containing "ERR" disconnects the stage and raises
                        // motorError.
                        if (line.Contains("ERR"))
                        {
                            XStageError("Error from motors: " + line);
                        }
                        break;

                    default:
                        break;
                }
                // Runs after every line, including CoolMuscle status and position lines, so the
                // next sequence step starts on the first line after all moving flags have cleared.
                if (Properties.SequenceRunning && !MovingMotor1 && !MovingMotor2 && !Properties.Moving)
                {

                    try
                    {
                        SequnceShuffle();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("ERROR IN THE SEQUENCE :" + ex.ToString());
                    }
                }
            }
        }

        private delegate void LineReceivedEvent(string line);

        /// <summary>
        /// Reads one line per DataReceived event. Any read exception, or any exception thrown
        /// inside LineRecieved, is caught here and turned into a disconnect plus motorError.
        /// </summary>
        private void DataRecieved(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                LineRecieved(xStagePort.ReadLineWithEvent());
            }
            catch (Exception ex)
            {
                XStageError("Error reading from motors: " + ex.Message);
            }
        }

        public SerialPortSpecial xStagePort = new SerialPortSpecial();
        System.Timers.Timer tmrSequenceRun = new System.Timers.Timer();


        System.Timers.Timer timeoutTimer = new System.Timers.Timer();
        /// <summary>
        /// Index of the next sequence step. RunSequence and SequnceShuffle advance it after each
        /// move they issue, and reset it to 0 on wrap-around, abort and finish.
        /// </summary>
        int CurrentSequencePosition = 0;
        bool RepeatSequence = false;
        /// <summary>
        /// Requests that the sequence stop. SequnceShuffle acts on it once the current move
        /// completes, and it is also set internally at the end of a run that does not repeat.
        /// </summary>
        public bool Abort = false;
        System.Timers.Timer timerPosition = new System.Timers.Timer();
        public bool Timeout = false;
        /// <summary>
        /// Move does nothing until this is true. It is set by OriginSearch or by the controller's
        /// origin reply, and cleared by Init.
        /// </summary>
        public bool isOriginComplete = false;

        /// <summary>
        /// Second stage of the stop handshake in SequnceShuffle. It is set once the return step has
        /// been handled, and cleared together with Abort when the sequence finishes.
        /// </summary>
        public bool Aborted = false;

        public int ErrorTimeout = 10000;

        /// <summary>
        /// Scaled, rounded targets written by Move and zeroed by a CoolMuscle origin search. They
        /// are compared with RealMotorPositions to detect arrival on CoolMuscle stages.
        /// </summary>
        public decimal[] DesiredPositions = new decimal[2];

        /// <summary>
        /// Last positions reported by the controller, in the same scaled units as DesiredPositions.
        /// </summary>
        public decimal[] RealMotorPositions = new decimal[2];

        public bool CMAllowStatusQuery = false;

        /// <summary>
        /// Set by STOP for CoolMuscle and reset only by Init; while it is true, LineRecieved
        /// ignores every line.
        /// </summary>
        public bool STOPX
        {
            get; private set;
        }

        public bool MOTORSSTOP
        {
            get; private set;
        }

        /// <summary>
        /// Per-axis moving flags. Move sets both true; replies, the delay timer and Init clear
        /// them. Sequence steps advance only when both are false.
        /// </summary>
        public bool MovingMotor1
        {
            get; private set;
        }
        public bool MovingMotor2
        {
            get; private set;
        }

        public int OriginOffset
        {
            get; private set;
        }

        public bool ReturntoZeroSequence
        {
            get; private set;
        }

        //translation to electrical signals.
        decimal ElectronicPos = 0;
        decimal ElectronicSpeed = 0;
        decimal ElectronicAcc = 0;
        decimal ElectronicTorque = 0;

        /// <summary>
        /// Returns false before Init, while Properties is still null, instead of throwing.
        /// </summary>
        public bool CheckIfConnected()
        {
            bool Ret = false;
            if (Properties != null)
            {
                Ret = Properties.isConnected;
            }
            return Ret;
        }

        /// <summary>
        /// Only CoolMuscle and Indigo stages take origin parameters. The Indigo controller receives
        /// speed and torque cast to int, which truncates, so 2.9 becomes 2.
        /// </summary>
        public void SetOriginParams(double speed, Int32 PositionOffset, double Torque)
        {
            if (Properties.MotorType == MiteRex.Properties.MotorTypes.CoolMuscleMotorTwoAxis)
            {
                CM.SetOriginSpeed(xStagePort, speed);
                CM.SetOriginTorque(xStagePort, Torque);
                return;
            }
            else if (Properties.MotorType == MiteRex.Properties.MotorTypes.IndigoXYControllerTwoAxis)
            {
                IndigoXController.SetOriginParameters((int)speed, (int)Torque, xStagePort);
            }
        }

        bool isOriginSearching = false;

        //This function will trigger the stage origin search on the connected controller.
        public int OriginSearch(decimal FinalPosition, decimal FinalSpeed, decimal FinalAcc, decimal FinalTorque)
        {
            // Returns 1 when the stage is not connected and 0 otherwise; the Final arguments are
            // only stored. Completion depends on the controller. CoolMuscle waits for arrival at
            // 0,0 and finishes through XStage_XinPosition, and Indigo waits for the "OS" reply.
            // FaulHaber and SaturnMotors mark the origin complete at once and set the logical
            // position to 0,0.
            int Ret = 0;

            ElectronicPos = FinalPosition;
            ElectronicSpeed = FinalSpeed;
            ElectronicAcc = FinalAcc;
            ElectronicTorque = FinalTorque;


            if (Properties.isConnected)
            {
                //define different setups based upon controller model that is discoverd.
                switch (Properties.MotorType)
                {
                    case MiteRex.Properties.MotorTypes.CoolMuscleMotorTwoAxis:

                        //start the origin search
                        XinPosition += XStage_XinPosition;

                        // Both flags stay set until each motor's status line reports stopped.
                        MovingMotor1 = MovingMotor2 = true;

                        isOriginSearching = true;
                        OriginSearchStartedInvoke();
                        XMovingInvoke();
                        Properties.Moving = true;
                        // Zeroing the targets makes LineRecieved's CoolMuscle check raise
                        // XinPosition, and so call XStage_XinPosition, once both motors report
                        // position 0 and stopped.
                        DesiredPositions = new decimal[2];
                        CM.OriginSearch(xStagePort);
                        break;
                    case MiteRex.Properties.MotorTypes.FaulHaberMotorTwoAxis:
                        isOriginComplete = true;
                        FH.SetOrigin(xStagePort);
                        Properties.Position = new decimal[2]; //new position of 0,0 for two axis
                        break;

                    case MiteRex.Properties.MotorTypes.SaturnMotors:
                        isOriginComplete = true;
                        // No controller replies here, so the completion handler is called
                        // directly, and OriginSearchFinnished is raised within this call.
                        XStage_XinPosition();
                        Properties.Position = new decimal[2];
                        Properties.Moving = false;
                        break;
                    case MiteRex.Properties.MotorTypes.IndigoXYControllerTwoAxis:
                        MovingMotor1 = MovingMotor2 = true;
                        isOriginSearching = true;
                        OriginSearchStartedInvoke();
                        XMovingInvoke();
                        Properties.Moving = true;
                        IndigoXController.OriginSearch(xStagePort);
                        Properties.Position = new decimal[2];
                        break;
                    default:
                        break;
                }
            }
            else
            {
                //return failed error
                Ret = 1;
            }
            return Ret;
        }

        /// <summary>
        /// Attached to XinPosition only during a CoolMuscle origin search. It removes itself so
        /// that in-position events from later ordinary moves do not end an origin search again.
        /// </summary>
        private void XStage_XinPosition()
        {
            isOriginComplete = true;
            isOriginSearching = false;
            isOriginComplete = true;
            XinPosition -= XStage_XinPosition;
            OriginSearchFinnishedInvoke();
        }

        /// <summary>
        /// Makes the origin count as found without any controller reply. The handler is removed
        /// before XInPositionInvoke, so if a CoolMuscle search left it attached,
        /// OriginSearchFinnished is still raised once, by the explicit call below, rather than
        /// twice.
        /// </summary>
        public void InvokeOrigin()
        {
            isOriginComplete = true;
            isOriginSearching = false;
            MovingMotor1 = MovingMotor2 = false;
            XinPosition -= XStage_XinPosition;
            XInPositionInvoke();

            isOriginComplete = true;
            XinPosition -= XStage_XinPosition;
            OriginSearchFinnishedInvoke();

        }

        private void XStage_XinPosition_OriginOffset()
        {

        }

        public void SetupSequence(decimal[] Positions, decimal[] Speeds, decimal Acceleration)
        {
            // Ignored while a sequence is running. Each position is checked only against the first
            // axis maximum, in unscaled units. A failing value throws before anything is stored,
            // so the previous sequence stays in place. Move separately requires the scaled value
            // to be below the scaled maximum. Speeds is read by the same index as Positions, so it
            // needs at least as many entries.
            if (!Properties.SequenceRunning)
            {
                //check all the positions against the maximum range.
                foreach (decimal Position in Positions)
                {
                    Console.WriteLine("position=" + Position.ToString());
                    if (Position > Properties.MaxPositions[0])
                    {
                        throw new Exception("Position out of max range " + Position.ToString());
                    }
                }

                Properties.SequencePositions = Positions;
                Properties.SequenceSpeeds = Speeds;
                Properties.SequenceAcceleration = Acceleration;
            }
        }

        public bool CompletingShuffle = false;

        public System.Timers.Timer SimSequenceTimer = new System.Timers.Timer(); //sequence simulator for x/y stages

        /// <summary>
        /// Issues the first step with SequenceSpeeds[0] and SequenceAcceleration. Every later step
        /// comes from SequnceShuffle once the stage reports it is in position. An empty position
        /// list throws at the first index.
        /// </summary>
        public void RunSequence(bool Repeat, double intervalMs = 200, bool ReturntoZero = true)
        {
            
            Properties.SequenceRunning = true;
            ReturntoZeroSequence = ReturntoZero;
            XMovingInvoke();
            RepeatSequence = Repeat;
            CurrentSequencePosition = 0;

            decimal[] NewPosition;
            // Both axes get the same value from the single position list.
            NewPosition = new decimal[2] { Properties.SequencePositions[0], Properties.SequencePositions[0] };
            if (Properties.MotorType == MiteRex.Properties.MotorTypes.FaulHaberMotorTwoAxis)
            {
                // Move sets these back to true when it issues a command.
                MovingMotor1 = MovingMotor2 = false;
            }

            Move(NewPosition, Properties.SequenceSpeeds[CurrentSequencePosition], Properties.SequenceAcceleration, Properties.OperationTorque);
            CurrentSequencePosition++; //iterate up to the next position
            return;
        }

        private void SimSequenceTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            
        }

        //single arbitory postion to allow user movements between pre-existing sequence locations.
        public void MoveXSequencePosition(int Position)
        {
            // Moves both axes to one stored sequence position outside a running sequence. Ignored
            // while moving, or when the index is not below the list length. It uses
            // OperationAcceleration rather than SequenceAcceleration.
            if (!Properties.Moving)
            {
                if (Position < Properties.SequencePositions.Count())
                {
                    decimal[] NewPosition = new decimal[2] { Properties.SequencePositions[Position], Properties.SequencePositions[Position] };
                    Move(NewPosition, Properties.SequenceSpeeds[Position], Properties.OperationAcceleration, Properties.OperationTorque);

                }
            }
        }

        public delegate void XStageSequenceFinished();

        public event XStageSequenceFinished XSequenceDone;
        /// <summary>
        /// Raises XSequenceDone and then XinPosition, so listeners waiting on either event see the
        /// end of the sequence.
        /// </summary>
        protected virtual void XStageSequenceDone()
        {
            if (XSequenceDone != null)
            {
                XSequenceDone();
            }
            XInPositionInvoke();

        }



        /// <summary>
        /// Implement the next sequence step to move the stages.
        /// </summary>
        private void SequnceShuffle()
        {
            //initial loop control
            if (Properties.SequenceRunning && !Properties.Moving && !Abort && !Aborted)
            {

                //if the currentiteration is less than the overall sequence length, do this stuff.
                if (CurrentSequencePosition < Properties.SequencePositions.Count())
                {

                    //define posisiton and movement.
                    decimal[] CurrentPosition = new decimal[2] { Properties.SequencePositions[CurrentSequencePosition], Properties.SequencePositions[CurrentSequencePosition] };

                    // First of three branches keyed on Abort and Aborted: with neither flag set,
                    // each call issues the next position and advances the index. For example, with
                    // positions {10, 20, 30} and no repeat, RunSequence moves to 10, the next two
                    // calls move to 20 and 30, and the call after that finds the index at 3.
                    Move(CurrentPosition, Properties.SequenceSpeeds[CurrentSequencePosition], Properties.OperationAcceleration, Properties.OperationTorque);

                    CurrentSequencePosition++; //iterate up to the next position
                }
                else
                {
                    //end of a sequence run, deal with either abort or repeat sequence.
                    if (RepeatSequence == false)
                    {
                        // End of a run that does not repeat: Abort is set, and the recursive call
                        // falls straight into the abort branch, since nothing is moving yet.
                        Abort = true;
                        SequnceShuffle();
                    }
                    else
                    {
                        // A repeating run wraps to the first position and continues until
                        // AbortSequence is called.
                        CurrentSequencePosition = 0;


                        decimal[] CurrentPosition = new decimal[2] { Properties.SequencePositions[CurrentSequencePosition], Properties.SequencePositions[CurrentSequencePosition] };
                        Move(CurrentPosition, Properties.SequenceSpeeds[CurrentSequencePosition], Properties.SequenceAcceleration, Properties.OperationTorque);
                        CurrentSequencePosition++; //iterate up to the next position

                    }
                }
            }


            //update loop control
            else if (Properties.SequenceRunning && !Properties.Moving && !Aborted)
            {
                if (Properties.MotorType == MiteRex.Properties.MotorTypes.CoolMuscleMotorTwoAxis)
                {
                    MovingMotor1 = MovingMotor2 = true; //needed as the CM can only trigger on status=8 which is not specific to motor enough.
                }
                // Abort branch, reached at the end of a run, or after AbortSequence once the
                // current move finishes. Setting Aborted means the next call lands in the final
                // branch. With ReturntoZeroSequence, the stage is first sent back to the first
                // stored position; otherwise nothing moves, and the final branch runs on the next
                // call.
                Abort = true;
                Aborted = true;
                CurrentSequencePosition = 0;
                if (ReturntoZeroSequence)
                {
                    decimal[] CurrentPosition = new decimal[2] { Properties.SequencePositions[0], Properties.SequencePositions[0] };
                    Move(CurrentPosition, Properties.SequenceSpeeds[CurrentSequencePosition], Properties.SequenceAcceleration, Properties.OperationTorque);
                }

            }

            //end control section
            else if (Properties.SequenceRunning && !Properties.Moving && Abort && Aborted)
            {
                // Final branch: clears both flags and the running state, then reports completion
                // through XStageSequenceDone.
                CurrentSequencePosition = 0;
                Abort = false;
                Aborted = false;

                Properties.SequenceRunning = false;
                XStageSequenceDone();


            }
        }


        //abort procedure
        public void AbortSequence()
        {
            // Only sets the flag. The sequence stops after the current move reports in position,
            // through the abort branch of SequnceShuffle.
            Abort = true;
        }



        //This function queries the motor positions.
        private void TimerPosition_Tick(object sender, System.Timers.ElapsedEventArgs e)
        {
            // CoolMuscle is asked for its position only when MotorStatus is 0 or 8, FaulHaber is
            // sent an "OST" request, and other types are not polled. Replies arrive through
            // DataRecieved. Any exception is dropped, so the next tick simply tries again.
            try
            {
                switch (Properties.MotorType)
                {

                    case MiteRex.Properties.MotorTypes.CoolMuscleMotorTwoAxis:

                        if (Properties.MotorStatus == 0 || Properties.MotorStatus == 8)
                        {

                            CM.QueryPosition(xStagePort);
                        }
                        break;
                    case MiteRex.Properties.MotorTypes.FaulHaberMotorTwoAxis:
                        xStagePort.WriteLineWithEvent("OST" + "\r\n");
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
        /// Records the message, attempts a disconnect while ignoring any exception from it, and
        /// then raises motorError, so handlers see ErrorString already set.
        /// </summary>
        private void XStageError(string Error)
        {
            ErrorString = Error;
            string ERROR = "";
            try
            {
                Disconnect(ref ERROR);
            }
            catch { }
            MotorErrorInvoke();
        }


        /// <summary>
        /// Sets up the controller chosen by xMotorType and returns 0 on success, or the low-level
        /// init's non-zero result, in which case isConnected stays false. Properties is recreated,
        /// origin and abort state are reset, and a new position timer is made. On success the
        /// DataReceived handler and polling timer are attached; Disconnect detaches them again.
        /// SaturnMotors opens no port and returns 0.
        /// </summary>
        public int Init(MiteRex.Properties.MotorTypes xMotorType, ref string ID_ERROR, string COMPORT, decimal StepSize, decimal operationalSpeed = 10)
        {
            Console.WriteLine("X Stage V1");
            isOriginComplete = false;
            CompletingShuffle = false;
            int MotorType = (int)xMotorType;
            CMAllowStatusQuery = true;
            Properties = new MiteRex.Properties.MotorProperties(MotorType, COMPORT);
            MovingMotor1 = MovingMotor2 = false;
            Aborted = false;
            timerPosition = new System.Timers.Timer();
            int Result = 0;

            if (Properties.isConnected == false)
            {
                STOPX = false;
                switch (xMotorType)
                {
                    case MiteRex.Properties.MotorTypes.CoolMuscleMotorTwoAxis:

                        //used for serial port
                        xStagePort.SetSerialPortSpecial(COMPORT, 38400, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
                        // CoolMuscle uses 38400 baud with 300 ms timeouts and polls every 500 ms.
                        // FaulHaber and Indigo use 9600 baud with 3000 ms timeouts and poll every
                        // 1000 ms.
                        xStagePort.ReadTimeout = 300;
                        xStagePort.WriteTimeout = 300;
                        Result = CM.init(ref ID_ERROR, xStagePort);
                        if (Result == 0)
                        {
                            isOriginSearching = false;
                            Properties.StepSize = StepSize;
                            xStagePort.DataReceived += DataRecieved;
                            timerPosition.Interval = 500;
                            timerPosition.Elapsed += TimerPosition_Tick;
                            timerPosition.Enabled = true;
                            timerPosition.Start();
                            CM.FreeMotors(xStagePort, false);
                            xStagePort.WriteLine("K23.1=1" + "\r");
                            xStagePort.WriteLine("K23.2=1" + "\r");
                            xStagePort.WriteLine("K22.2=200" + "\r"); 
                            xStagePort.WriteLine("K22.1=200" + "\r");
                        }
                        break;

                    case MiteRex.Properties.MotorTypes.FaulHaberMotorTwoAxis:

                        //used for serial port
                        xStagePort.SetSerialPortSpecial(COMPORT, 9600, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
                        xStagePort.ReadTimeout = 3000;
                        xStagePort.WriteTimeout = 3000;

                        //initiates the low level comms library that talks directly to the controller.
                        Result = FH.init(ref ID_ERROR, xStagePort);
                        Properties = new MiteRex.Properties.MotorProperties(MotorType, COMPORT);

                        //return only happens if the stage is found to be connected.
                        if (Result == 0)
                        {
                            Properties.StepSize = StepSize;
                            xStagePort.DataReceived += DataRecieved;
                            timerPosition.Interval = 1000; //what position update time should be triggered for to update positions.

                            timerPosition.Enabled = true;
                            timerPosition.Elapsed += TimerPosition_Tick;
                        }
                        break;
                    case MiteRex.Properties.MotorTypes.SaturnMotors:
                        ID_ERROR = "X Simulator";
                        Properties.StepSize = StepSize;
                        break;
                    case MiteRex.Properties.MotorTypes.IndigoXYControllerTwoAxis:
                        xStagePort.SetSerialPortSpecial(COMPORT, 9600, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
                        xStagePort.ReadTimeout = 3000;
                        xStagePort.WriteTimeout = 3000;

                        //initiates the low level comms library that talks directly to the controller.
                        Result = IndigoXController.Init(ref ID_ERROR, xStagePort);
                        Properties = new MiteRex.Properties.MotorProperties(MotorType, COMPORT);

                        //return only happens if the stage is found to be connected.
                        if (Result == 0)
                        {
                            Properties.StepSize = StepSize;
                            xStagePort.DataReceived += DataRecieved;
                            timerPosition.Interval = 1000; //what position update time should be triggered for to update positions.

                            timerPosition.Enabled = true;
                            timerPosition.Elapsed += TimerPosition_Tick;
                        }
                        break;

                }



                if (Result == 0)
                {
                    Properties.Moving = false;
                    MovingMotor1 = MovingMotor2 = false;
                    // operationalSpeed defaults to 10 when not given.
                    Properties.OperationSpeed = operationalSpeed;
                    Properties.isConnected = true;

                }
                else
                {
                    Properties.isConnected = false;

                }
            }

            return Result;
        }

        /// <summary>
        /// The stored values apply to every motor type. OperationTorque is passed on all sequence
        /// and stored-position moves. OperationAcceleration is used by MoveXSequencePosition and by
        /// the stepping branch of SequnceShuffle.
        /// </summary>
        public void SetMotorPropertiesCM(decimal Torque, decimal Acceleration)
        {

            Properties.OperationAcceleration = Acceleration;
            Properties.OperationTorque = Torque;

        }

        /// <summary>
        /// Acts only when connected. On CoolMuscle it stops and frees the motors, aborts any
        /// sequence, disconnects and reports "Fast Stop Called" through motorError; STOPX stays set
        /// until the next Init. The second Disconnect inside XStageError does nothing, because
        /// isConnected is already false. On Indigo it aborts the sequence and sends a stop but
        /// stays connected. Other types are left as they are.
        /// </summary>
        public void STOP()
        {
            if (Properties.isConnected)
            {
                switch (Properties.MotorType)
                {

                    case MiteRex.Properties.MotorTypes.CoolMuscleMotorTwoAxis:
                        STOPX = true;
                        CM.StopMotor(xStagePort);
                        CM.FreeMotors(xStagePort, true);
                        AbortSequence();//STOPSEQUENCE
                        string Error = "";
                        Disconnect(ref Error);
                        XStageError("Fast Stop Called");
                        break;
                    case MiteRex.Properties.MotorTypes.IndigoXYControllerTwoAxis:
                        AbortSequence();//STOPSEQUENCE
                        IndigoXController.Stop(xStagePort);
                        break;

                }
            }
        }

        /// <summary>
        /// Does nothing until the stage is connected and an origin is complete. Each axis is scaled
        /// by StepSize and must stay below MaxPositions times StepSize. DesiredPositions gets the
        /// rounded scaled targets even when the move is refused. For example, StepSize 1000 and
        /// position 1.2345 give 1234.5, stored as 1234, because Math.Round rounds halves to even.
        /// </summary>
        public void Move(decimal[] Position, decimal speed, decimal Acceleration, decimal Torque)
        {

            if (Properties.isConnected && isOriginComplete)
            {
                decimal[] TestPosition = new decimal[Position.Length];
                bool WithinMax = true;
                int xi = 0;
                foreach (var item in TestPosition)
                {
                    TestPosition[xi] = Position[xi] * Properties.StepSize;
                    if (TestPosition[xi] >= Properties.MaxPositions[xi] * Properties.StepSize)
                    {
                        WithinMax = false;
                    }
                    xi++;
                }
                DesiredPositions = TestPosition.Select(p => Math.Round(p)).ToArray();
                if (WithinMax)
                {
                    // == compares array references, so this branch is taken only when the caller
                    // passes the same array instance last stored in Properties.Position. In that
                    // case no command is sent and XinPosition is raised at once.
                    if (!(Position == Properties.Position))
                    {
                        XMovingInvoke();
                        Properties.Moving = true;
                        MovingMotor1 = MovingMotor2 = true;

                        switch (Properties.MotorType)
                        {
                            case MiteRex.Properties.MotorTypes.CoolMuscleMotorTwoAxis:
                                if (Properties.isConnected)
                                {
                                    CM.Move(TestPosition, speed, Acceleration, Torque, xStagePort, false);
                                    Properties.Moving = true;
                                }
                                else
                                {
                                    throw (new Exception("Motor not connected."));
                                }
                                break;
                            case MiteRex.Properties.MotorTypes.FaulHaberMotorTwoAxis:
                                if (Properties.isConnected)
                                {
                                    // FaulHaber and Indigo receive only the first axis, truncated
                                    // to int, so 1234.9 becomes 1234.
                                    FH.Move((int)TestPosition[0], (int)speed, (int)Acceleration, xStagePort);
                                    Properties.Moving = true;
                                }
                                else
                                {
                                    throw (new Exception("Motor not connected."));
                                }

                                break;
                            case MiteRex.Properties.MotorTypes.SaturnMotors:
                                Properties.Moving = true;
                                // SaturnMotors has no controller, so arrival is signalled by a
                                // one-shot 200 ms timer.
                                InPositionDelayTimer();
                                break;
                            case MiteRex.Properties.MotorTypes.IndigoXYControllerTwoAxis:
                                if (Properties.isConnected)
                                {
                                    IndigoXController.Move((int)TestPosition[0], (int)speed, (int)Acceleration, xStagePort);
                                    Properties.Moving = true;
                                }
                                else
                                {
                                    throw (new Exception("Motor not connected."));
                                }

                                break;
                            default:
                                break;
                        }
                        // Stores the caller's unscaled array reference itself.
                        Properties.Position = Position;
                    }
                    else
                    {
                        XInPositionInvoke();
                    }
                }
            }
        }

        /// <summary>
        /// Runs once per SaturnMotors move on a thread-pool thread. It plays the part of the
        /// controller's in-position reply, and it also steps a running sequence, since no received
        /// line will do so.
        /// </summary>
        private void DelayTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Properties.Moving = false;
            MovingMotor1 = MovingMotor2 = false;
            XInPositionInvoke();
            if (Properties.SequenceRunning)
            {
                try
                {
                    SequnceShuffle();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("ERROR IN THE SEQUENCE :" + ex.ToString());
                }
            }

        }

        public void InPositionDelayTimer()
        {
            // Each call creates its own timer; AutoReset is false, so it fires once.
            System.Timers.Timer tmr = new System.Timers.Timer();
            tmr.Elapsed += DelayTimerElapsed;
            tmr.Interval = 200; // 200ms
            tmr.Enabled = true;
            tmr.AutoReset = false;
            tmr.Start();
        }



        /// <summary>
        /// Returns 0 when already disconnected. Otherwise it detaches the polling timer and
        /// DataReceived handler, closes the port if open and marks the stage disconnected. The
        /// result comes from CloseSession for CoolMuscle and FaulHaber; Indigo and SaturnMotors
        /// return 0.
        /// </summary>
        public int Disconnect(ref string ERROR)
        {
            isOriginSearching = false;
            int Ret = 0;
            if (Properties.isConnected == true)
            {
                switch (Properties.MotorType)
                {
                    case MiteRex.Properties.MotorTypes.CoolMuscleMotorTwoAxis:
                        timerPosition.Stop();
                        timerPosition.Enabled = false;
                        xStagePort.DataReceived -= DataRecieved;
                        timerPosition.Elapsed -= TimerPosition_Tick;
                        try
                        {
                            // A failure to free the motors is ignored, so the session is still
                            // closed.
                            CM.FreeMotors(xStagePort, true);
                        }
                        catch { }
                        Ret = CM.CloseSession(xStagePort, ref ERROR);
                        break;
                    case MiteRex.Properties.MotorTypes.FaulHaberMotorTwoAxis:
                        FH.DriveEngagment(false, xStagePort);
                        timerPosition.Stop();
                        timerPosition.Enabled = false;
                        xStagePort.DataReceived -= DataRecieved;
                        timerPosition.Elapsed -= TimerPosition_Tick;
                        Ret = FH.CloseSession(xStagePort, ref ERROR);
                        break;
                    case MiteRex.Properties.MotorTypes.IndigoXYControllerTwoAxis:
                        timerPosition.Stop();
                        timerPosition.Enabled = false;
                        xStagePort.DataReceived -= DataRecieved;
                        timerPosition.Elapsed -= TimerPosition_Tick;
                        IndigoXController.Disconnect(xStagePort);
                        break;
                }
                if (xStagePort.IsOpen)
                {
                    xStagePort.Close();
                }
                Properties.isConnected = false;
            }

            return Ret;
        }


    }
}
