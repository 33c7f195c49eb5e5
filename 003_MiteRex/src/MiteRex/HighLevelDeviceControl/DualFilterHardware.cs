/*
 * Coordinates two FilterHardware units behind one set of moving, in-position and error events: fw1
 * serves the illumination path and fw2 the emission path. Init takes the two FilterSpec settings
 * and initialises each unit marked as used. It returns nonzero if any used unit failed to connect.
 * Each unit's moving event sets a per-unit flag and its in-position event clears it. The combined
 * in-position event is raised only when the other unit's flag is clear. An error from either unit
 * also disconnects the other unit, when that one is used and connected, before the combined Error
 * event is raised.
 */
using System;
using System.Runtime.CompilerServices;

namespace MiteRex.HighLevelDeviceControl
{
    public class DualFilter
    {
        public Properties properties;

        public class Properties
        {
            bool isConnected = false;
        }
        /// <summary>
        /// Both are assigned by Init, and the error handlers read isUsed from them without a null
        /// check, so those handlers rely on Init having run.
        /// </summary>
        public FilterSpec illuminationFilter;
        public FilterSpec emmisionFilter;

        public class FilterSpec
        {
            public string COMPORT = "NONE";

            public FilterHardware.FilterType FilterType = FilterHardware.FilterType.Simulation;
            public FilterHardware.MoveEnum StartPosition = FilterHardware.MoveEnum.Filter1;
            public bool isUsed = false;
            /// <summary>
            /// COMPORT is stored exactly as given, so the constructor's empty-string default
            /// replaces the field initialiser's "NONE".
            /// </summary>
            public FilterSpec(bool isUsed = false, String COMPORT = "",
                FilterHardware.FilterType FilterType = FilterHardware.FilterType.Simulation,
                FilterHardware.MoveEnum startPos = FilterHardware.MoveEnum.Filter1)
            {
                this.isUsed = isUsed;
                this.COMPORT = COMPORT;
                this.FilterType = FilterType;
                this.StartPosition = startPos;
            }
        }
        public delegate void FilterInPosition();

        public event FilterInPosition filterInPosition;

        public virtual void InvokeInPosition()
        {
            if (filterInPosition != null)
            {
                filterInPosition();
            }
        }

        public delegate void FilterIsMoving();

        public event FilterIsMoving filterMoving;

        public virtual void InvokeIsMoving()
        {
            if (filterMoving != null)
            {
                filterMoving();
            }
        }

        public event EventHandler<String> Error;

        public virtual void InvokeError(String Status)
        {
            if (Error != null)
            {
                Error(this, Status);
            }
        }

        /// <summary>
        /// Set by the unit's moving event and cleared by its in-position event; the other unit's
        /// in-position handler reads it to decide whether the combined event may fire.
        /// </summary>
        public bool fw1Moving = false;
        public bool fw2Moving = false;
        public FilterHardware fw1 = new FilterHardware();
        public FilterHardware fw2 = new FilterHardware();

        public bool fw1Connected = false;
        public bool fw2Connected = false;

        /// <summary>
        /// -1 means no in-position report since the last Init; otherwise it holds the unit's
        /// FilterPosition, copied when that unit reports in position.
        /// </summary>
        public int filter1Position = -1;
        public int filter2Position = -1;

        /// <summary>
        /// fw1 and fw2 are never replaced in this class, so these subscriptions last for the
        /// object's lifetime and cover every later Init.
        /// </summary>
        public DualFilter()
        {
            fw1.filterInPosition += Fw1_filterInPosition;
            fw2.filterInPosition += Fw2_filterInPosition;
            fw1.filterError += Fw1_filterError;
            fw2.filterError += Fw2_filterError;
            fw1.filterIsMoving += Fw1_filterIsMoving;
            fw2.filterIsMoving += Fw2_filterIsMoving;
        }

        /// <summary>
        /// Only units that Init marked connected are disconnected, and the error text each unit
        /// writes is discarded.
        /// </summary>
        public void Disconnect()
        {
            String error = "OK";
            if (fw1Connected)
                fw1.Disconnect(ref error);
            if (fw2Connected)
                fw2.Disconnect(ref error);
        }

        /// <summary>
        /// An unused filter counts as connected, a used one counts only if its unit's properties
        /// report isConnected, and a null spec counts as not connected. Example: illumination used
        /// and connected with emission unused gives true; either spec left null gives false.
        /// </summary>
        public bool CheckIfConnected()
        {
            bool leftIsConnected = false;
            bool rightIsConnected = false;
            if(this.illuminationFilter != null)
            {
                if(this.illuminationFilter.isUsed)
                {
                    leftIsConnected = false;
                    if(fw1.properties != null)
                    {
                        if(fw1.properties.isConnected)
                        {
                            leftIsConnected= true;
                        }
                    }
                }
                else
                {
                    leftIsConnected = true;
                }
            }
            if (this.emmisionFilter != null)
            {
                if (this.emmisionFilter.isUsed )
                {
                    rightIsConnected = false;
                    if (fw2.properties != null)
                    {
                        if (fw2.properties.isConnected)
                        {
                            rightIsConnected = true;
                        }
                    }
                }
                else
                {
                    rightIsConnected = true;
                }
            }
            return leftIsConnected && rightIsConnected;
        }

        private void Fw2_filterIsMoving()
        {
            fw2Moving = true;
            InvokeIsMoving();
        }

        private void Fw1_filterIsMoving()
        {
            fw1Moving = true;
            InvokeIsMoving();
        }

        /// <summary>
        /// Commands for a unit that Init did not connect are silently dropped; completion is
        /// signalled later through the in-position event, not by this call returning.
        /// </summary>
        public void MoveFilter1(FilterHardware.MoveEnum move)
        {
            if (fw1Connected)
            {
                fw1.Move(move);
            }
        }

        public void MoveFilter2(FilterHardware.MoveEnum move)
        {
            if (fw2Connected)
            {
                fw2.Move(move);
            }
        }

        /// <summary>
        /// Joins the reported positions with a comma and skips any still at -1. Positions 2 and 0
        /// give "2,0", only filter 2 at 3 gives "3", and neither reported gives an empty string.
        /// </summary>
        public String GetReadableFilterValues()
        {
            String retVal = "";
            if (filter1Position != -1)
            {
                retVal += filter1Position.ToString();
            }
            if (filter2Position != -1)
            {
                if (retVal != "")
                {
                    retVal += "," + filter2Position.ToString();
                }
                else
                {
                    retVal += filter2Position.ToString();
                }
            }
            return retVal;
        }

        /// <summary>
        /// Filter 2's unit has already disconnected itself before raising this event, so this
        /// handler also disconnects filter 1 when it is used and still connected, then reports
        /// fw2's stored error text.
        /// </summary>
        private void Fw2_filterError()
        {
            String ERROR = "";
            if (this.illuminationFilter.isUsed)
            {
                if (fw1.CheckIfConnected())
                    fw1.Disconnect(ref ERROR);
            }
            InvokeError("Error from filter 2: " + fw2.ErrorString);
        }

        private void Fw1_filterError()
        {
            String ERROR = "";
            if (this.emmisionFilter.isUsed)
            {
                if (fw2.CheckIfConnected())
                    fw2.Disconnect(ref ERROR);
            }
            InvokeError("Error from filter 1: " + fw1.ErrorString);
        }

        /// <summary>
        /// Synchronized locks on this instance, so the two units' in-position callbacks, which come
        /// from serial or timer threads, cannot interleave. Example: both moving, fw2 reports first
        /// and clears its flag, but fw1Moving is still true, so nothing is raised; when fw1
        /// reports, fw2Moving is false and the combined event fires once.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void Fw2_filterInPosition()
        {
            fw2Moving = false;
            // This is the value FilterHardware.Move stored for the commanded target, not a
            // position read back from the device.
            filter2Position = fw2.properties.FilterPosition;
            if (fw1Moving == false)
                InvokeInPosition();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void Fw1_filterInPosition()
        {
            fw1Moving = false;
            filter1Position = fw1.properties.FilterPosition;
            if (fw2Moving == false)
                InvokeInPosition();
        }

        /// <summary>
        /// Both commands go out back to back without waiting; the combined in-position event marks
        /// when both have finished.
        /// </summary>
        public void Move(FilterHardware.MoveEnum FW1, FilterHardware.MoveEnum FW2)
        {
            if (fw1Connected)
            {
                fw1.Move(FW1);
            }
            if (fw2Connected)
            {
                fw2.Move(FW2);
            }
        }

        public void Home()
        {
            if (fw1Connected)
            {
                fw1.Home();
            }
            if (fw2Connected)
            {
                fw2.Home();
            }
        }

        /// <summary>
        /// Both specs must be non-null, since isUsed is read directly. Flags and positions are
        /// reset first so state from an earlier session does not carry into the moving checks or
        /// GetReadableFilterValues.
        /// </summary>
        public int Init(FilterSpec illuminationFilter, FilterSpec emmisionFilter, ref String ID_ERROR)
        {
            this.filter1Position = -1;
            this.filter2Position = -1;
            this.fw1Moving = false;
            this.fw2Moving = false;
            this.fw1Connected = false;
            this.fw2Connected = false;
            int retVal = 0;

            this.illuminationFilter = illuminationFilter;
            this.emmisionFilter = emmisionFilter;

            String errorStatus1 = "";
            String errorStatus2 = "";

            if(this.illuminationFilter.isUsed)
            {
                retVal = fw1.Init(ref errorStatus1, illuminationFilter.COMPORT, illuminationFilter.FilterType, illuminationFilter.StartPosition);
                // Each unit's status text is appended as its own line to whatever text the caller
                // passed in.
                ID_ERROR = (ID_ERROR + "Illumination Filter = " + errorStatus1 + "\r\n");
                if (retVal == 0)
                {
                    fw1Connected = true;
                }
                else
                {
                    fw1Connected = false;
                }
            }
            
            if(this.emmisionFilter.isUsed)
            {
                // If filter 1 failed, retVal is already nonzero, so filter 2 is not initialised
                // and is marked disconnected.
                if (retVal == 0)
                {
                    retVal = fw2.Init(ref errorStatus2, emmisionFilter.COMPORT, emmisionFilter.FilterType, emmisionFilter.StartPosition);
                    ID_ERROR = (ID_ERROR + "Emission Filter = " + errorStatus2 + "\r\n");
                }
                if (retVal == 0)
                {
                    fw2Connected = true;
                }
                else
                {
                    fw2Connected = false;
                }
            }

            // Any used filter that is not connected turns the result into -1, overriding a unit's
            // own code; with both filters unused the result is 0.
            if (!CheckIfConnected())
            {
                retVal = -1;
            }

            return retVal;
        }
    }
}
