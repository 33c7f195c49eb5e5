/*
 * Lists three stage kinds, XY, Z and X, whose values are 0, 1 and 2 in declaration order.
 */
using System.Collections.Concurrent;
using SeldeTia.Properties;
using Newtonsoft.Json;
using NLog;

namespace MiteRex.Properties
{
    public enum ControllerReadType
    {
        XY_Stage,
        Z_Stage,
        X_Stage
    }


}
