/*
 * Declares an empty class with no fields or methods.
 */
using System.Xml.Serialization;

namespace MiteRex.Properties
{
    public class SetupConfig
    {





    }
}
