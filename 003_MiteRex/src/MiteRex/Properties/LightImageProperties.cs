/*
 * Stores an on/off flag and an integer level for each of eight lights. LightN pairs with LightNInt
 * by number, and every light starts off at level 0.
 */
using System.Xml.Serialization;

namespace MiteRex.Properties
{
    public class LightImageProperties
    {
        public bool Light1 = false;
        public bool Light2 = false;
        public bool Light3 = false;
        public bool Light4 = false;
        public bool Light5 = false;
        public bool Light6 = false;
        public bool Light7 = false;
        public bool Light8 = false;
        /// <summary>
        /// Integer levels, one per light, matched to the flags above by their number.
        /// </summary>
        public int Light1Int = 0;
        public int Light2Int = 0;
        public int Light3Int = 0;
        public int Light4Int = 0;
        public int Light5Int = 0;
        public int Light6Int = 0;
        public int Light7Int = 0;
        public int Light8Int = 0;

    }
}
