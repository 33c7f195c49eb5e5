/*
 * Describes an experiment through three nested parts: the Z step size, the image property arrays,
 * and options such as the number of XY positions and the XY imaging mode. Each part is created
 * with its defaults when the object is constructed.
 */
using System.Xml.Serialization;

namespace MiteRex.Properties
{
    public class ExperimentProperties
    {
        public class Z
        {
            public decimal StepSize = .3M;
        }
        public class Experiment
        {
            public int NumberofXYPositions;
            /// <summary>
            /// The values are explicit, so MultiPositionMontage is 3 and NotInUse is 4 whatever the
            /// declaration order. Any code that stores or casts these integers depends on them.
            /// </summary>
            public enum XYMode
            {
                Still = 0,
                Montage = 1,
                MultiPosition = 2,
                NotInUse = 4,
                MultiPositionMontage = 3,

            }

            public bool isPrepare = false;
            public XYMode xyMode = XYMode.Montage;
        }

        public Z ZProperties = new Z();
        public ImagePropertiesArray ImageArrays = new ImagePropertiesArray();
        public Experiment MiscProperties = new Experiment();



    }
}
