/*
 * Drives a pair of motors that share one serial port. Every text command addresses the first motor
 * with the suffix ".1" and the second with ".2". init opens the port, confirms both motors answer
 * a "?85" query, writes K46=2 to each and sends "(" to both through FreeMotors before reading one
 * reply line. Apart from init and QueryCoolMuscle, the methods only write commands, so any answers
 * stay in the port's input for the caller. The port object is passed into each call and the class
 * holds no state of its own.
 */
using System;
using System.Linq;

namespace MiteRex.LowLevelDeviceControl
{
    internal class CoolMuscleMotors
    {
        /// <summary>
        /// Returns 0 on success, with ID_ERROR holding both motor replies separated by a space. On
        /// any failure it closes the port if it is open, puts the exception text in ID_ERROR and
        /// returns 1.
        /// </summary>
        public int init(ref string ID_ERROR, SerialPortSpecial MotorPort)
        {
            int ret = 0;
            try
            {
                ID_ERROR = "";
                MotorPort.Open();
                QueryCoolMuscle(MotorPort, ref ID_ERROR);
                MotorPort.WriteLineWithEvent("K46.1=2" + "\r");
                MotorPort.WriteLineWithEvent("K46.2=2" + "\r");

                FreeMotors(MotorPort, false);

                // Reads one line after the setup commands; a throw here sends init down the
                // failure path, which closes the port.
                MotorPort.ReadLineWithEvent();
            }
            catch (Exception ex)
            {
                if (MotorPort.IsOpen)
                    MotorPort.Close();
                ID_ERROR = ex.ToString();
                ret = 1;
            }
            return ret;
        }

        public void StopMotor(SerialPortSpecial MotorPort)
        {
            MotorPort.WriteLineWithEvent("]" + ".1" + "\r");
            MotorPort.WriteLineWithEvent("]" + ".2" + "\r");
        }
        /// <summary>
        /// Free true sends ")" to both axes and false sends "("; init calls this with false.
        /// </summary>
        public void FreeMotors(SerialPortSpecial MotorPort, bool Free)
        {
            if (Free)
            {
                MotorPort.WriteLineWithEvent(")" + ".1" + "\r");
                MotorPort.WriteLineWithEvent(")" + ".2" + "\r");
            }
            else
            {
                MotorPort.WriteLineWithEvent("(" + ".1" + "\r");
                MotorPort.WriteLineWithEvent("(" + ".2" + "\r");
            }
        }

        /// <summary>
        /// Re-sends the K46=2 settings from init before sending the "|" command to each axis.
        /// </summary>
        public void OriginSearch(SerialPortSpecial MotorPort)
        {
            MotorPort.WriteLineWithEvent("K46.1=2" + "\r");
            MotorPort.WriteLineWithEvent("K46.2=2" + "\r");

            MotorPort.WriteLineWithEvent("|" + ".1" + "\r");
            MotorPort.WriteLineWithEvent("|" + ".2" + "\r");
        }
        public void SetOriginSpeed(SerialPortSpecial motorPort, double Speed)
        {
            // Math.Round with no mode rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4;
            // both axes get the same value.
            int t = (int)Math.Round(Speed, 0);
            motorPort.WriteLineWithEvent("K42.1=" + t.ToString() + "\r");

            motorPort.WriteLineWithEvent("K42.2=" + t.ToString() + "\r");
        }
        public void SetOriginOffset(SerialPortSpecial motorPort, int OriginOffset)
        {
            Console.WriteLine("Setting Cool Muscle offset = " + OriginOffset.ToString());
            // Uses plain WriteLine here, unlike the WithEvent writes used elsewhere in this class.
            motorPort.WriteLine("K48.1=" + OriginOffset.ToString() + "\r");
            motorPort.WriteLine("K48.2=" + OriginOffset.ToString() + "\r");
        }
        /// <summary>
        /// For each motor it first discards pending input, then expects the first line back to
        /// contain the query text and takes the following line as that motor's answer. Every
        /// exception inside, including the per-motor ones, is replaced by one generic message, so
        /// callers only ever see "Cool muscle motors not found on selected port".
        /// </summary>
        private void QueryCoolMuscle(SerialPortSpecial motorPort, ref string ID_ERROR)
        {
            try
            {

                motorPort.ReadExistingWithEvent();
                motorPort.WriteLineWithEvent("?85.1\r");
                string response1 = motorPort.ReadLineWithEvent().Trim();
                Console.WriteLine(response1);

                if (response1.Contains("?85.1"))
                {
                    ID_ERROR = motorPort.ReadLineWithEvent().Trim();
                    motorPort.ReadExistingWithEvent();
                    motorPort.WriteLineWithEvent("?85.2\r");
                    string response2 = motorPort.ReadLineWithEvent().Trim();
                    Console.WriteLine(response2);
                    if (response2.Contains("?85.2"))
                    {
                        // ID_ERROR ends up as "<motor 1 reply> <motor 2 reply>".
                        ID_ERROR = ID_ERROR + ' ' + motorPort.ReadLineWithEvent().Trim();
                        Console.WriteLine(ID_ERROR);
                    }
                    else
                    {
                        throw new Exception("Cool muscle motor 2 not found on selected port");
                    }

                }
                else
                {
                    throw new Exception("Cool muscle motor 1 not found on selected port");
                }
            }
            catch
            {
                throw new Exception("Cool muscle motors not found on selected port");
            }
        }

        /// <summary>
        /// Only sends the two queries; the replies are left in the port for the caller to read.
        /// </summary>
        public void QueryPosition(SerialPortSpecial MotorPort)
        {
            MotorPort.WriteLineWithEvent("?96.1" + "\r");
            MotorPort.WriteLineWithEvent("?96.2" + "\r");
        }

        /// <summary>
        /// Writes one comma-joined line that sets P0, S0, A0 and M0 for both axes, then sends "^"
        /// to each axis. The return value is always 0.
        /// </summary>
        public int Move(decimal[] PosMotor, decimal SpeedMotor, decimal AccelerationMotor, decimal TorqueMotor, SerialPortSpecial MotorPort, bool Flip = false)
        {
            double[] posMo = new double[2];
            for (int i = 0; i < PosMotor.Count(); i++)
            {
                // Rounding is half-to-even, so 10.4 gives 10 and 20.6 gives 21. posMo has two
                // slots, so PosMotor is expected to hold one or two values.
                posMo[i] = Math.Round((double)PosMotor[i], 0);
            }
            int DONE_S;
            DONE_S = 0;
            // A single position drives both axes to the same target.
            if (PosMotor.Length == 1)
            {
                string str = "P0.1=" + posMo[0].ToString() + ',' + "P0.2=" + posMo[0].ToString()
                                    + ',' + "S0.1=" + SpeedMotor.ToString() + ",S0.2=" + SpeedMotor.ToString()
                                    + ',' + "A0.1=" + AccelerationMotor.ToString() + ",A0.2=" + AccelerationMotor.ToString()
                                    + ',' + "M0.1=" + TorqueMotor.ToString() + ",M0.2=" + TorqueMotor.ToString() + "\r";
                MotorPort.WriteLineWithEvent(str);
                MotorPort.WriteLineWithEvent("^" + ".1" + "\r");
                MotorPort.WriteLineWithEvent("^" + ".2" + "\r");
            }
            else
            {
                string str = "";
                // Flip swaps the axes. With positions {10, 21}, false sends P0.1=10,P0.2=21 and
                // true sends P0.1=21,P0.2=10.
                if (Flip)
                {
                    str = "P0.1=" + posMo[1].ToString() + ',' + "P0.2=" + posMo[0].ToString()
                                    + ',' + "S0.1=" + SpeedMotor.ToString() + ",S0.2=" + SpeedMotor.ToString()
                                    + ',' + "A0.1=" + AccelerationMotor.ToString() + ",A0.2=" + AccelerationMotor.ToString()
                                    + ',' + "M0.1=" + TorqueMotor.ToString() + ",M0.2=" + TorqueMotor.ToString() + "\r";
                }
                else
                {
                    str = "P0.1=" + posMo[0].ToString() + ',' + "P0.2=" + posMo[1].ToString()
                + ',' + "S0.1=" + SpeedMotor.ToString() + ",S0.2=" + SpeedMotor.ToString()
                + ',' + "A0.1=" + AccelerationMotor.ToString() + ",A0.2=" + AccelerationMotor.ToString()
                + ',' + "M0.1=" + TorqueMotor.ToString() + ",M0.2=" + TorqueMotor.ToString() + "\r";
                }
                MotorPort.WriteLineWithEvent(str);
                MotorPort.WriteLineWithEvent("^" + ".1" + "\r");
                MotorPort.WriteLineWithEvent("^" + ".2" + "\r");
            }
            return DONE_S;
        }

        /// <summary>
        /// Returns 0 after closing; if closing fails it stores the exception text in ERROR and
        /// returns 1.
        /// </summary>
        public int CloseSession(SerialPortSpecial MotorPort, ref string ERROR)
        {
            int ret = 0;
            try

            {
                MotorPort.Close();
                ret = 0;
            }
            catch (Exception ex)
            {
                ERROR = ex.ToString();
                ret = 1;
            }
            return ret;
        }

        public void SetOriginTorque(SerialPortSpecial MotorPort, double torque)
        {
            try
            {
                // The cast truncates toward zero, so 2.9 becomes 2 and -2.9 becomes -2. Write
                // failures are ignored.
                MotorPort.WriteLineWithEvent("K43.1=" + ((int)torque).ToString() + "\r");
                MotorPort.WriteLineWithEvent("K43.2=" + ((int)torque).ToString() + "\r");
            }
            catch { }
        }

      
    }
}
