/*
 * Holds a linear encoder's connection state, its measurement flag, and its position in the two
 * fields CurrentPositionUM and PositionMM.
 */
using System.Xml.Serialization;

namespace MiteRex.Properties
{
    public class LinearEncoderProperties
    {

        public int CurrentPositionUM = 0;
        public bool isConnected = false;
        public bool MeasurementEnabled = false;
        public decimal PositionMM;


    }
}
