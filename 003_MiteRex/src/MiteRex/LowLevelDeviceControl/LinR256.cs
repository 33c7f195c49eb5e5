/*
 * Drives a stage over a serial port with text commands of the form "/1" + command + "R\r\n". Most
 * commands are followed by reading one reply line so that replies do not pile up. init opens the
 * port, clears a possible stray echo, optionally sets the current position and checks the stage's
 * reply to "/1&". It then writes velocity 161764, running current 50 and hold current 40 among
 * other settings, using the same command letters as SetVelocity, SetRunningCurrent and
 * SetHoldCurrent. MoveAbsolute, MoveRelative and Home only write, leaving any reply for the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiteRex.LowLevelDeviceControl
{
    internal class LinR256
    {
        /// <summary>
        /// Position is applied only when above 0, so the default -1 leaves the position unchanged.
        /// Returns 0 with the cut-down ID reply in ID_ERROR, or 1 with the exception text after
        /// closing the port.
        /// </summary>
        public int init(ref string ID_ERROR, SerialPortSpecial ZPort, int Position = -1)
        {
            int ret = 0;
            try
            {
                ZPort.Open();
                if (ret == 0)
                {
                    //First try clearing incorrect echo
                    try
                    {
                        ZPort.WriteLineWithEvent("/1?9\r\n");
                        ZPort.ReadLineWithEvent();
                    }
                    catch
                    {
                    }
                    ID_ERROR = "";
                    if (Position > 0)
                    {
                        SetPosition(Position, ZPort);
                    }
                    QueryZStage(ref ID_ERROR, ZPort);
                    ZPort.WriteLineWithEvent("/1f1R\r\n");
                    ZPort.ReadLineWithEvent();
                    ZPort.WriteLineWithEvent("/1F0R\r\n");
                    ZPort.ReadLineWithEvent();
                    ZPort.WriteLineWithEvent("/1V161764R\r\n");
                    ZPort.ReadLineWithEvent();
                    ZPort.WriteLineWithEvent("/1L1000R\r\n");
                    ZPort.ReadLineWithEvent();
                    ZPort.WriteLineWithEvent("/1m50R\r\n");
                    ZPort.ReadLineWithEvent();
                    ZPort.WriteLineWithEvent("/1h40R\r\n");
                    ZPort.ReadLineWithEvent();
                   
                }
            }
            catch (Exception ex)
            {
                if (ZPort.IsOpen)
                    ZPort.Close();
                ID_ERROR = ex.ToString();
                ret = 1;
            }
            return ret;
        }

        /// <summary>
        /// Discards pending input first, then reads and drops one line after the stop command.
        /// </summary>
        public void StopCommand(SerialPortSpecial ZPort)
        {
            ZPort.ReadExistingWithEvent();
            ZPort.Write("/1T\r\n");
            string echoline = ZPort.ReadLineWithEvent();
        }
        public void Home(int steps, SerialPortSpecial ZPort)
        {
            Console.WriteLine("ZSTEPS=" + steps.ToString());
            ZPort.WriteLineWithEvent("/1Z" + steps.ToString() + "R\r\n");
        }
        /// <summary>
        /// Accepts 1 to 99; other values are ignored without error.
        /// </summary>
        public void SetRunningCurrent(int Current, SerialPortSpecial ZPort)
        {
            if ((Current < 100) && (Current >= 1))
            {
                ZPort.ReadExistingWithEvent();
                ZPort.WriteLineWithEvent("/1m" + Current.ToString() + "R\r\n");
                ZPort.ReadLineWithEvent();
            }
        }
        /// <summary>
        /// Accepts 1 to 100, one more than SetRunningCurrent allows; other values are ignored.
        /// </summary>
        public void SetHoldCurrent(int Current, SerialPortSpecial ZPort)
        {
            if ((Current <= 100) && (Current >= 1))
            {
                ZPort.ReadExistingWithEvent();
                ZPort.WriteLineWithEvent("/1h" + Current.ToString() + "R\r\n");
                ZPort.ReadLineWithEvent();
            }
        }
        /// <summary>
        /// Values below 1 are ignored, and any exception during the exchange is swallowed.
        /// </summary>
        public void SetVelocity(int Velocity, SerialPortSpecial ZPort)
        {
            try
            {
                if ((Velocity < Math.Pow(2, 31)) && (Velocity >= 1))
                {
                    ZPort.ReadExistingWithEvent();
                    ZPort.WriteLineWithEvent("/1V" + Velocity.ToString() + "R\r\n");
                    ZPort.ReadLineWithEvent();
                }
            }
            catch
            {
            }
        }
        public void SetPosition(int PositionSteps, SerialPortSpecial ZPort)
        {
            ZPort.ReadExistingWithEvent();
            ZPort.WriteLineWithEvent("/1z" + PositionSteps.ToString() + "R\r\n");
            ZPort.ReadLineWithEvent();
        }

        /// <summary>
        /// Repeats the "/1?9" exchange from init, ignoring its failures, before asking "/1&amp;".
        /// </summary>
        private void QueryZStage(ref string iD_ERROR, SerialPortSpecial zPort)
        {
            try
            {
                try
                {
                    zPort.WriteLineWithEvent("/1?9\r\n");
                    zPort.ReadLineWithEvent();
                }
                catch
                {
                }
                zPort.WriteLineWithEvent("/1&\r\n");
                iD_ERROR = zPort.ReadLineWithEvent();
                if (iD_ERROR != null || iD_ERROR != "")
                {
                    // Keeps the reply from character 30 up to two characters before its end, so a
                    // 40-character reply leaves 8 characters. A reply shorter than 32 characters
                    // makes Remove throw, which surfaces as "Z Stage not found on given port".
                    iD_ERROR = iD_ERROR.Remove(0, 30);
                    iD_ERROR = iD_ERROR.Remove(iD_ERROR.Count() - 2, 2);
                }
                else
                {
                    throw new Exception("Z Stage not found on given port");
                }
            }
            catch
            {
                throw new Exception("Z Stage not found on given port");
            }
        }
        public void MoveAbsolute(int steps, SerialPortSpecial ZPort)
        {

            ZPort.ReadExistingWithEvent();
            ZPort.WriteLineWithEvent("/1A" + steps.ToString() + "R\r\n");
        }
        /// <summary>
        /// Positive steps use "P" and zero or negative steps use "D", both with the absolute value.
        /// For example, -200 sends "/1D200" and 0 sends "/1D0".
        /// </summary>
        public void MoveRelative(int steps, SerialPortSpecial ZPort)
        {
            if (steps > 0)
            {
                ZPort.ReadExistingWithEvent();
                ZPort.WriteLineWithEvent("/1P" + Math.Abs(steps).ToString() + "R\r\n");
            }
            else
            {
                ZPort.ReadExistingWithEvent();
                ZPort.WriteLineWithEvent("/1D" + Math.Abs(steps).ToString() + "R\r\n");
            }
        }

        public int CloseSession(SerialPortSpecial ZPort, ref string ERROR)
        {
            int ret = 0;
            try

            {
                ZPort.Close();
                ret = 0;
            }
            catch (Exception ex)
            {
                ERROR = ex.ToString();
                ret = 1;
            }
            return ret;
        }


    }
}
