/*
 * Tracks a filter device's connection flag and its current position index, starting disconnected
 * at position 0.
 */
using System.Xml.Serialization;

namespace MiteRex.Properties
{
    public class FilterProperties
    {

        public bool isConnected = false;
        public int FilterPosition = 0;

    }

}
