/*
 * Holds the optic type (zoom by default), a Z offset and a two-element XY return position.
 */
using System.Xml.Serialization;

namespace MiteRex.Properties
{
    public class OpticalProperties
    {


        /// <summary>
        /// Sets all three fields from the arguments; the XYReturnPositions array is the caller's
        /// own, not a copy.
        /// </summary>
        public OpticalProperties(OpticTypes opticTypes, double ZOffsets, decimal[] XYReturnPositions)
        {
            this.ZOffsets = ZOffsets;
            this.OpticType = opticTypes;
            this.XYReturnPositions = XYReturnPositions;
        }

        public OpticTypes OpticType = OpticTypes.Zoom;
        public double ZOffsets = 0;
        public decimal[] XYReturnPositions = new decimal[2];

    }

}
