/*
 * Reads a Z position from one of two serial encoder types or from a simulation. Each reading is
 * stored in properties as PositionMM and CurrentPositionUM, and then encoderUpdate is raised. Init
 * picks the type, configures EncoderPort and connects the matching driver. Measurements are then
 * taken on demand through TryGetMeasurement or by the CallBackTimer feed, which calls it every
 * second while connected. Faults routed through InvokeErrorEncoder disconnect the encoder before
 * encoderError is raised. Disconnect also stops the feed, so StartEncoderFeed must run again to
 * resume it.
 */
using MiteRex.LowLevelDeviceControl;
using System;
using System.IO.Ports;
using System.Linq;
using System.Timers;
using MiteRex.Properties;

namespace MiteRex.HighLevelDeviceControl
{
    public class ZEncoder
    {
        /// <summary>
        /// Null until Init; most methods read it without a check, so Init must come first.
        /// </summary>
        public LinearEncoderProperties properties = null;
        public ZEncoderTypes ZEncoderType;
        public delegate void EncoderError();

        public event EncoderUpdate encoderUpdate;

        public enum ZEncoderTypes
        {
            ND280,
            Simulation,
            IndigoZEncoder
        }

        public delegate void EncoderUpdate();

        private delegate void LineReceivedEvent(string line);


        public virtual void InvokeEncoderUpdate()
        {
            if (encoderUpdate != null)
            {
                encoderUpdate();
            }
        }

        public event EncoderError encoderError;

        public virtual void InvokeEncoderError()
        {
            if (encoderError != null)
            {
                encoderError();
            }
        }

        /// <summary>
        /// ErrorString is set before the event so handlers can read it, and disconnect failures are
        /// swallowed so encoderError is still raised.
        /// </summary>
        public void InvokeErrorEncoder(string Error)
        {
            ErrorString = Error;
            try
            {
                String error = "";
                Disconnect(ref error);
            }
            catch { }
            InvokeEncoderError();
        }


        public Timer CallBackTimer = new System.Timers.Timer();

        public string ErrorString = "";

        private HeidenHainND280 ND280 = new HeidenHainND280();
        private IndigoZEncoderReader IndigoZEncoderReader = new IndigoZEncoderReader();

        public SerialPortSpecial EncoderPort = new SerialPortSpecial();
        /// <summary>
        /// Half-width in micrometres of the random spread added to each simulated step; the default
        /// 3 allows offsets from -3 up to +3.
        /// </summary>
        public double ZEncoderVariance = 3;
        private double ZEncoderSimValue = 0;
        /// <summary>
        /// Overwritten by each simulated TryGetMeasurement call and read by Timer_Elapsed 500 ms
        /// later.
        /// </summary>
        private double ZEncoderExpectedDistance = 5;

        private System.Timers.Timer callTimer = new System.Timers.Timer();

        /// <summary>
        /// The timer starts stopped with a repeating 1000 ms interval; only StartEncoderFeed starts
        /// it.
        /// </summary>
        public ZEncoder()
        {
            CallBackTimer = new System.Timers.Timer() { Interval = 1000, AutoReset = true, Enabled = false };
            CallBackTimer.Stop();
            CallBackTimer.Elapsed += new ElapsedEventHandler(CallBackTimer_Elapsed);
        }

        /// <summary>
        /// Does nothing unless the type is Simulation. The micrometre value truncates, so 1.2345 mm
        /// gives 1234.
        /// </summary>
        public void SetSimValue(double Position)
        {
            if (ZEncoderType == ZEncoderTypes.Simulation)
            {
                string data = Position.ToString();
                properties.PositionMM = Convert.ToDecimal(Position);
                ZEncoderSimValue = (double)properties.PositionMM;
                properties.CurrentPositionUM = (int)(properties.PositionMM * 1000);
                InvokeEncoderUpdate();
            }
        }

        private System.Timers.Timer timer = new System.Timers.Timer();

        /// <summary>
        /// Runs on a thread-pool thread each second. The switch has only a default branch, so every
        /// type polls with ExpectedDistance 0, which leaves a simulated position unchanged.
        /// Exceptions are swallowed, so a failed poll just waits for the next tick.
        /// </summary>
        private void CallBackTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                switch (ZEncoderType)
                {
                    default:
                        if (properties.isConnected)
                        {
                            TryGetMeasurement();
                        }
                        break;
                }
            }
            catch
            {
            }
        }
        public void StartEncoderFeed()
        {
            CallBackTimer.Elapsed -= CallBackTimer_Elapsed; // Disconnect removes it
            CallBackTimer.Elapsed += CallBackTimer_Elapsed;
            CallBackTimer.Enabled = true;
            CallBackTimer.Start();
        }
        public void StopEncoderFeed()
        {
            CallBackTimer.Enabled = false;
            CallBackTimer.Stop();
        }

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

        /// <summary>
        /// Returns 0 on success or the driver's nonzero code; properties is replaced on each call,
        /// discarding the previous position.
        /// </summary>
        public int Init(ref String ID_ERROR, String COMPORT, ZEncoderTypes encoderType = ZEncoderTypes.ND280)
        {
            int retVal = 0;
            properties = new MiteRex.Properties.LinearEncoderProperties();
            if (!properties.isConnected)
            {
                this.ZEncoderType = encoderType;

                switch (ZEncoderType)
                {
                    case ZEncoderTypes.ND280:
                        // This type uses 9600 baud, even parity and 7 data bits with 5000 ms
                        // timeouts, and a failure to lock the keypad does not fail Init.
                        EncoderPort.SetSerialPortSpecial(COMPORT, 9600, Parity.Even, 7, StopBits.One);
                        EncoderPort.ReadTimeout = 5000;
                        EncoderPort.WriteTimeout = 5000;
                        retVal = ND280.Init(ref ID_ERROR, EncoderPort);

                        if (retVal == 0)
                        {
                            this.properties.isConnected = true;
                            try
                            {
                                ND280.LockKeypad(EncoderPort);
                            }
                            catch
                            {

                            }
                        }
                        else
                        {
                            this.properties.isConnected = false;
                        }
                        break;

                    case ZEncoderTypes.Simulation:
                        ID_ERROR = "Z Encoder Simulator";
                        this.properties.isConnected = true;

                        break;
                    case ZEncoderTypes.IndigoZEncoder:
                        EncoderPort.SetSerialPortSpecial(COMPORT, 115200, Parity.None, 8, StopBits.One);
                        // The feed starts before the driver connects, and ticks before isConnected
                        // is set do nothing because the poll checks it.
                        StartEncoderFeed();
                        EncoderPort.ReadTimeout = 1000;
                        EncoderPort.WriteTimeout = 1000;
                        retVal = IndigoZEncoderReader.init(ref ID_ERROR, EncoderPort);
                        if (retVal == 0)
                        {
                            this.properties.isConnected = true;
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

        private void DataRecieved(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                callTimer.Stop();
                callTimer.Enabled = false;
                LineRecieved(EncoderPort.ReadLineWithEvent());
            }
            catch { }
        }
        private void LineRecieved(String line)
        {
            try
            {
                Console.WriteLine(line);
                if (line != null)
                {
                    double retVal = 0;
                    String dataRead = line.Split('=')[1];
                    dataRead = dataRead.Split('*')[0];
                    if (double.TryParse(dataRead, out retVal))
                    {
                        properties.PositionMM = Convert.ToDecimal((retVal / 1000));
                        properties.CurrentPositionUM = (int)retVal;
                        InvokeEncoderUpdate();
                    }
                }
            }
            catch
            {
                Console.WriteLine();
            }
        }


        /// <summary>
        /// Any failure, whatever its type, is reported as a timeout and disconnects the encoder.
        /// </summary>
        public void ZeroEncoder()
        {
            try
            {
                switch (ZEncoderType)
                {
                    case ZEncoderTypes.ND280:
                        ND280.ZeroEncoder(EncoderPort);
                        break;
                    case ZEncoderTypes.Simulation:
                        ZEncoderSimValue = 0;
                        properties.PositionMM = Convert.ToDecimal(0);
                        properties.CurrentPositionUM = 0;
                        InvokeEncoderUpdate();
                        break;
                    case ZEncoderTypes.IndigoZEncoder:
                        IndigoZEncoderReader.ZeroEncoder(EncoderPort);
                        break;
                }
            }
            catch
            {
                InvokeErrorEncoder("Failed to set encoder to zero {Timeout}");
            }
        }

        /// <summary>
        /// Uniform in [minimum, maximum) from a freshly created Random.
        /// </summary>
        public double GetRandomNumber(double minimum, double maximum)
        {
            Random random = new Random();
            return random.NextDouble() * (maximum - minimum) + minimum;
        }

        /// <summary>
        /// Only TimeoutException is caught here, which disconnects and raises encoderError; other
        /// exceptions escape to the caller. The Indigo path catches its own exceptions, so only the
        /// ND280 driver read, which sits outside a try, can reach this handler.
        /// </summary>
        public void TryGetMeasurement(double ExpectedDistance = 0)
        {
            try
            {
                if (properties.isConnected)
                {
                    switch (ZEncoderType)
                    {
                        case ZEncoderTypes.ND280:
                            GetND280Measurement();
                            break;
                        case ZEncoderTypes.Simulation:
                            // Timer_Elapsed unsubscribes itself on each firing, which is why the
                            // handler is attached again on every call.
                            timer.AutoReset = false;
                            timer.Elapsed += Timer_Elapsed;
                            timer.Interval = 500;
                            timer.Start();
                            ZEncoderExpectedDistance = ExpectedDistance;
                            break;
                        case ZEncoderTypes.IndigoZEncoder:
                            GetIndigoMeasurement();
                            break;
                    }
                }
            }
            catch (TimeoutException)
            {
                InvokeErrorEncoder("Failed to read position{Timeout}");
            }
        }


        private void GetIndigoMeasurement()
        {

            try
            {
                double retVal = 0;
                String dataRead = IndigoZEncoderReader.GetMeasurement(EncoderPort);
                // The value is the text between the first '=' and the next '*', in micrometres.
                // Example: "Z=1234.5*" yields 1234.5, so PositionMM becomes 1.2345 and
                // CurrentPositionUM 1234. The invariant culture fixes '.' as the decimal point.
                dataRead = dataRead.Split('=')[1];
                dataRead = dataRead.Split('*')[0];
                if (double.TryParse(dataRead, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out retVal))
                {
                    properties.PositionMM = Convert.ToDecimal((retVal / 1000));
                    properties.CurrentPositionUM = (int)retVal;
                    InvokeEncoderUpdate();
                }
                else
                {
                    // Listeners are notified even when parsing fails or the read throws, with the
                    // previous position left in place, and these failures never disconnect the
                    // encoder.
                    InvokeEncoderUpdate();
                }
            }
            catch (Exception error)
            {
                Console.WriteLine(error);
                InvokeEncoderUpdate();
            }
        }

        private void CallTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Console.WriteLine("[Z ENCODER] Refresh called");
            IndigoZEncoderReader.GetMeasurement(EncoderPort);
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Removes its own subscription first, so each firing consumes the one made by
            // TryGetMeasurement; an expected distance of 0 changes nothing.
            timer.Elapsed -= Timer_Elapsed;
            if (ZEncoderExpectedDistance != 0)
            {
                try
                {
                    // Example: position 1.000 mm, expected 5 µm and a random offset of +1.2 give
                    // 6.2 µm, so the new position is 1.0062 mm and CurrentPositionUM is 1006.
                    var randomDistance = ZEncoderExpectedDistance + GetRandomNumber(-ZEncoderVariance, ZEncoderVariance);

                    var newNumber = (double)properties.PositionMM + (randomDistance / 1000);

                    properties.PositionMM = Convert.ToDecimal(newNumber);
                    properties.CurrentPositionUM = (int)(properties.PositionMM * 1000);

                    InvokeEncoderUpdate();
                }
                catch
                {
                    ErrorString = "Failed to get position";
                    InvokeEncoderError();
                }
            }
        }

        /// <summary>
        /// The driver call sits outside the try, so its exceptions reach TryGetMeasurement, while
        /// parse failures are swallowed and leave the old position.
        /// </summary>
        private void GetND280Measurement()
        {
            String measurement = ND280.Getmeasurement(EncoderPort);
            String valString = String.Empty;
            bool Result = true;
            try
            {
                for (int i = 0; i < measurement.Count(); i++)
                {
                    // Keeps digits, '.', '-' and '+'. A sign discards everything gathered so far,
                    // so only the text from the last sign on is kept: "12+3.5" becomes "+3.5". Any
                    // other character, a space included, cancels the update for this reply.
                    if (!(!Char.IsDigit(measurement[i]) && !Equals('.', measurement[i]) && !Equals('-', measurement[i])) || Equals('+', measurement[i]))
                    {
                        if (Equals('+', measurement[i]) || Equals('-', measurement[i]))
                        {
                            valString = string.Empty;
                        }
                        valString += measurement[i];
                    }
                    else
                    {
                        Result = false;
                    }

                }
                if (Result)
                {
                    // "+012.345" parses to 12.345 mm and 12345 µm.
                    properties.PositionMM = Convert.ToDecimal(valString, System.Globalization.CultureInfo.InvariantCulture);
                    properties.CurrentPositionUM = (int)(properties.PositionMM * 1000);
                    InvokeEncoderUpdate();
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Stops the feed and removes its handler, so StartEncoderFeed must re-attach it before
        /// polling resumes. Errors from every step are swallowed, and ERROR is passed only to the
        /// ND280 driver.
        /// </summary>
        public void Disconnect(ref String ERROR)
        {
            try
            {
                StopEncoderFeed();
                CallBackTimer.Elapsed -= CallBackTimer_Elapsed;
            }
            catch
            {

            }

            try
            {
                switch (ZEncoderType)
                {
                    case ZEncoderTypes.ND280:
                        ND280.Disconnect(ref ERROR, EncoderPort);
                        break;
                    case ZEncoderTypes.Simulation:
                        break;
                    case ZEncoderTypes.IndigoZEncoder:
                        IndigoZEncoderReader.Disconnect(EncoderPort);
                        break;
                }
                if (properties != null)
                {
                    properties.isConnected = false;
                }
            }
            catch
            {
            }
        }
    }
}
