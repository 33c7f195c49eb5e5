/*
 * Declares two optic kinds and three timeout behaviours, None, Abort and Retry, with default
 * zero-based values.
 */
using System.Collections.Concurrent;
using SeldeTia.Properties;
using Newtonsoft.Json;
using NLog;
using CameraLib;

namespace MiteRex.Properties
{
    public enum OpticTypes
    {
        Zoom,
        Compound
    }

    public enum TimeoutType
    {
        None,
        Abort,
        Retry
    }
}
