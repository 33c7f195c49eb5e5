/*
 * Checks whether the devices an experiment needs are ready, and reports a status for each one.
 * CheckDevices walks the flags in a DeviceUseCollection. For every enabled device it inspects the
 * matching entry of the ExperimentDeviceProperties and adds one named status to a dictionary.
 * Disabled devices get no entry at all. The ref flag starts true and any non-Ok status clears it,
 * so callers can test the flag alone or read the dictionary for the per-device reason.
 */
using MiteRex.Experiment;
using MiteRex.Properties;
using SeldeTia.Properties;
using System.Collections.Generic;

namespace MiteRex.Experiment
{
    public class Experiment
    {
        /// <summary>
        /// Flags choosing which devices CheckDevices inspects; the defaults enable the X stage, Z
        /// stage, GPIO controller and camera, and leave the other five off.
        /// </summary>
        public class DeviceUseCollection
        {
            public bool XStage = true;
            public bool ZStage = true;
            public bool XYStage = false;
            public bool ZEncoder = false;
            public bool GPIOController = true;
            public bool FilterWheel = false;
            public bool Camera = true;
            public bool Focus = false;
            public bool TurretChanger = false;
        }
        /// <summary>
        /// Per-device result stored as the dictionary value; in CheckDevices every value other than
        /// Ok also clears the overall flag.
        /// </summary>
        public enum DeviceReturnStatus
        {
            Ok,
            NotConnected,
            NotNesseceryError,
            Moving,
            OriginSearchRequired
        }

        /// <summary>
        /// Returns a map from display name to status for each enabled device, and sets OK to
        /// whether all of them are Ok. Example with the default flags: if the X stage is connected,
        /// idle and has its origin, and the Z stage, light controller and camera are connected, the
        /// map holds four Ok entries and OK stays true. If only the camera is unplugged, the map
        /// still holds four entries, "Camera" is NotConnected and OK is false. No check stops
        /// early, so every enabled device is reported.
        /// </summary>
        public static Dictionary<string, DeviceReturnStatus> CheckDevices(ExperimentDeviceProperties experimentDeviceProperties, DeviceUseCollection deviceUseCollection, ref bool OK)
        {
            // Reset here because ref brings in whatever value the caller held; after this line it
            // is only ever cleared.
            OK = true;
            // Each device block adds at most one entry under its own literal key, so keys never
            // repeat within a call; Dictionary.Add throws on a duplicate, so a new block must not
            // reuse an existing key.
            Dictionary<string, DeviceReturnStatus> returnStatuses = new Dictionary<string, DeviceReturnStatus>();

            if (deviceUseCollection.XStage)
            {
                // A null Properties object is reported the same as a disconnected device, not as a
                // separate status.
                if (experimentDeviceProperties.XStage.Properties != null)
                {
                    if (experimentDeviceProperties.XStage.Properties.isConnected)
                    {
                        // Checks run connection first, then motion, then origin, and the first
                        // failure decides the status. A connected stage that is both moving and
                        // without an origin reports Moving, not OriginSearchRequired. A running
                        // sequence counts the same as motion.
                        if (!experimentDeviceProperties.XStage.Properties.SequenceRunning && !experimentDeviceProperties.XStage.Properties.Moving)
                        {
                            // Origin state is only consulted once the stage is connected and idle.
                            if (!experimentDeviceProperties.XStage.isOriginComplete)
                            {
                                returnStatuses.Add("X Stage", DeviceReturnStatus.OriginSearchRequired);
                                OK = false;
                            }
                            else
                            {
                                returnStatuses.Add("X Stage", DeviceReturnStatus.Ok);
                            }
                        }
                        else
                        {
                            returnStatuses.Add("X Stage", DeviceReturnStatus.Moving);
                            OK = false;
                        }
                    }
                    else
                    {
                        returnStatuses.Add("X Stage", DeviceReturnStatus.NotConnected);
                        OK = false;
                    }
                }
                else
                {
                    returnStatuses.Add("X Stage", DeviceReturnStatus.NotConnected);
                    OK = false;
                }
            }

            // The Z stage is judged on connection alone; motion and origin state are not examined,
            // so a moving Z stage still reports Ok.
            if (deviceUseCollection.ZStage)
            {
                if (experimentDeviceProperties.ZStage.Properties != null)
                {
                    if (experimentDeviceProperties.ZStage.Properties.isConnected)
                    {
                        returnStatuses.Add("Z Stage", DeviceReturnStatus.Ok);
                    }
                    else
                    {
                        returnStatuses.Add("Z Stage", DeviceReturnStatus.NotConnected);
                        OK = false;
                    }
                }
                else
                {
                    returnStatuses.Add("Z Stage", DeviceReturnStatus.NotConnected);
                    OK = false;
                }
            }

            if (deviceUseCollection.XYStage)
            {
                // The XY stage object is tested for null before its Properties, and each null
                // level gives NotConnected.
                if (experimentDeviceProperties.XYStage != null)
                {
                    if (experimentDeviceProperties.XYStage.Properties != null)
                    {
                        if (experimentDeviceProperties.XYStage.Properties.isConnected)
                        {
                            // Same order as the X stage: connection, then motion, then origin.
                            if (!experimentDeviceProperties.XYStage.Properties.SequenceRunning && !experimentDeviceProperties.XYStage.Properties.Moving)
                            {
                                if (experimentDeviceProperties.XYStage.isOriginComplete)
                                {
                                    returnStatuses.Add("XY Stage", DeviceReturnStatus.Ok);
                                }
                                else
                                {
                                    returnStatuses.Add("XY Stage", DeviceReturnStatus.OriginSearchRequired);
                                    OK = false;
                                }
                            }
                            else
                            {
                                returnStatuses.Add("XY Stage", DeviceReturnStatus.Moving);
                                OK = false;
                            }
                        }
                        else
                        {
                            returnStatuses.Add("XY Stage", DeviceReturnStatus.NotConnected);
                            OK = false;
                        }
                    }
                    else
                    {
                        returnStatuses.Add("XY Stage", DeviceReturnStatus.NotConnected);
                        OK = false;
                    }
                }
                else
                {
                    returnStatuses.Add("XY Stage", DeviceReturnStatus.NotConnected);
                    OK = false;
                }
            }

            // The encoder, focus, light controller and camera blocks share one shape: a null
            // object, null properties or a false connection flag all give NotConnected, and only a
            // true flag gives Ok.
            if (deviceUseCollection.ZEncoder)
            {
                if (experimentDeviceProperties.ZEncoder != null)
                {
                    if (experimentDeviceProperties.ZEncoder.properties != null)
                    {
                        if (experimentDeviceProperties.ZEncoder.properties.isConnected)
                        {
                            returnStatuses.Add("Z Encoder", DeviceReturnStatus.Ok);
                        }
                        else
                        {
                            returnStatuses.Add("Z Encoder", DeviceReturnStatus.NotConnected);
                            OK = false;
                        }
                    }
                    else
                    {
                        returnStatuses.Add("Z Encoder", DeviceReturnStatus.NotConnected);
                        OK = false;
                    }
                }
                else
                {
                    returnStatuses.Add("Z Encoder", DeviceReturnStatus.NotConnected);
                    OK = false;
                }
            }

            if (deviceUseCollection.FilterWheel)
            {
                if (experimentDeviceProperties.FilterController != null)
                {
                    // Connection for the filter device comes from a CheckIfConnected call rather
                    // than a Properties flag. The result is filed under the key "Filter Slider".
                    if (experimentDeviceProperties.FilterController.CheckIfConnected())
                    {
                        returnStatuses.Add("Filter Slider", DeviceReturnStatus.Ok);
                    }
                    else
                    {
                        returnStatuses.Add("Filter Slider", DeviceReturnStatus.NotConnected);
                        OK = false;
                    }
                }
                else
                {
                    returnStatuses.Add("Filter Slider", DeviceReturnStatus.NotConnected);
                    OK = false;
                }
            }

            if (deviceUseCollection.Focus)
            {
                if (experimentDeviceProperties.OptoFocus != null)
                {
                    if (experimentDeviceProperties.OptoFocus.Properties != null)
                    {
                        if (experimentDeviceProperties.OptoFocus.Properties.isConnected)
                        {
                            returnStatuses.Add("Focus", DeviceReturnStatus.Ok);
                        }
                        else
                        {
                            returnStatuses.Add("Focus", DeviceReturnStatus.NotConnected);
                            OK = false;
                        }
                    }
                    else
                    {
                        returnStatuses.Add("Focus", DeviceReturnStatus.NotConnected);
                        OK = false;
                    }
                }
                else
                {
                    returnStatuses.Add("Focus", DeviceReturnStatus.NotConnected);
                    OK = false;
                }
            }

            // The GPIOController flag is reported under the key "Light Controller".
            if (deviceUseCollection.GPIOController)
            {
                if (experimentDeviceProperties.GPIOControl != null)
                {
                    if (experimentDeviceProperties.GPIOControl.properties != null)
                    {
                        if (experimentDeviceProperties.GPIOControl.properties.isConnected)
                        {
                            returnStatuses.Add("Light Controller", DeviceReturnStatus.Ok);
                        }
                        else
                        {
                            returnStatuses.Add("Light Controller", DeviceReturnStatus.NotConnected);
                            OK = false;
                        }
                    }
                    else
                    {
                        returnStatuses.Add("Light Controller", DeviceReturnStatus.NotConnected);
                        OK = false;
                    }
                }
                else
                {
                    returnStatuses.Add("Light Controller", DeviceReturnStatus.NotConnected);
                    OK = false;
                }
            }

            if (deviceUseCollection.Camera)
            {
                if (experimentDeviceProperties.Camera != null)
                {
                    if (experimentDeviceProperties.Camera.GenericCameraProperties != null)
                    {
                        // Camera readiness rests on the connection flag only; no busy state is
                        // examined.
                        if (experimentDeviceProperties.Camera.GenericCameraProperties.Connected)
                        {
                            returnStatuses.Add("Camera", DeviceReturnStatus.Ok);
                        }
                        else
                        {
                            returnStatuses.Add("Camera", DeviceReturnStatus.NotConnected);
                            OK = false;
                        }
                    }
                    else
                    {
                        returnStatuses.Add("Camera", DeviceReturnStatus.NotConnected);
                        OK = false;
                    }
                }
                else
                {
                    returnStatuses.Add("Camera", DeviceReturnStatus.NotConnected);
                    OK = false;
                }
            }
            if (deviceUseCollection.TurretChanger)
            {
                if (experimentDeviceProperties.TurretChanger != null)
                {
                    // The turret adds a motion check after connection but has no origin check; a
                    // connected turret that is moving reports Moving and clears OK.
                    if (experimentDeviceProperties.TurretChanger.CheckIfConnected())
                    {
                        if (experimentDeviceProperties.TurretChanger.Properties.isMoving)
                        {
                            returnStatuses.Add("Turret Changer", DeviceReturnStatus.Moving);
                            OK = false;
                        }
                        else
                        {
                            returnStatuses.Add("Turret Changer", DeviceReturnStatus.Ok);
                        }
                    }
                    else
                    {
                        returnStatuses.Add("Turret Changer", DeviceReturnStatus.NotConnected);
                        OK = false;
                    }
                }
                else
                {
                    returnStatuses.Add("Turret Changer", DeviceReturnStatus.NotConnected);
                    OK = false;
                }
            }
            // Devices with a false flag are absent from the map, so an empty map with OK true
            // means no device was requested.
            return returnStatuses;
        }
    }
}
