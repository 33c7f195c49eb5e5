/*
 * Holds the settings of eight light channels for one imaging target: an on/off flag LightN and an
 * int LightNInt for each channel from 1 to 8. The constructor copies all sixteen values from a
 * Properties.LightImageProperties through the setters. Each setter stores a value and raises
 * PropertyChanged only when it differs from the current one. Flags and ints are independent;
 * nothing here links LightNInt to whether LightN is on, or limits its range.
 */
namespace MiteRex
{
    /// <summary>
    /// Contains data for lighting source (<see cref="MiteRex.HighLevelDeviceControl.RadiantLight1"/>) settings needed for a set of Jenoptok camera images.
    /// </summary>
    public class LightImagePropertiesViewModel : ViewModelBase
    {
        /// <summary>
        /// Assigns through the properties; the backing fields start at false and 0, so source
        /// values equal to those defaults raise no event, and no listener can be attached yet in
        /// any case. A null lightProperties throws NullReferenceException on the first read.
        /// </summary>
        public LightImagePropertiesViewModel(Properties.LightImageProperties lightProperties)
        {
            Light1 = lightProperties.Light1;
            Light2 = lightProperties.Light2;
            Light3 = lightProperties.Light3;
            Light4 = lightProperties.Light4;
            Light5 = lightProperties.Light5;
            Light6 = lightProperties.Light6;
            Light7 = lightProperties.Light7;
            Light8 = lightProperties.Light8;
            Light1Int = lightProperties.Light1Int;
            Light2Int = lightProperties.Light2Int;
            Light3Int = lightProperties.Light3Int;
            Light4Int = lightProperties.Light4Int;
            Light5Int = lightProperties.Light5Int;
            Light6Int = lightProperties.Light6Int;
            Light7Int = lightProperties.Light7Int;
            Light8Int = lightProperties.Light8Int;
        }
        #region PNP
        /// <summary>
        /// One on/off field per channel; lightN pairs with LightN in the source properties and with
        /// lightNInt below.
        /// </summary>
        private bool light1;
        private bool light2;
        private bool light3;
        private bool light4;
        private bool light5;
        private bool light6;
        private bool light7;
        private bool light8;
        /// <summary>
        /// One int per channel, paired by number with lightN; the value is kept even while that
        /// channel's flag is false.
        /// </summary>
        private int light1Int;
        private int light2Int;
        private int light3Int;
        private int light4Int;
        private int light5Int;
        private int light6Int;
        private int light7Int;
        private int light8Int;

        public bool Light1
        {
            get { return this.light1; }
            set
            {
                // Bool comparison: assigning the same state again is a no-op, so re-applying saved
                // settings notifies only the channels that actually flip.
                if (this.light1 != value)
                {
                    this.light1 = value;
                    this.OnPropertyChanged("Light1");
                }
            }
        }
        public bool Light2
        {
            get { return this.light2; }
            set
            {
                if (this.light2 != value)
                {
                    this.light2 = value;
                    this.OnPropertyChanged("Light2");
                }
            }
        }
        public bool Light3
        {
            get { return this.light3; }
            set
            {
                if (this.light3 != value)
                {
                    this.light3 = value;
                    this.OnPropertyChanged("Light3");
                }
            }
        }
        public bool Light4
        {
            get { return this.light4; }
            set
            {
                if (this.light4 != value)
                {
                    this.light4 = value;
                    this.OnPropertyChanged("Light4");
                }
            }
        }
        public bool Light5
        {
            get { return this.light5; }
            set
            {
                if (this.light5 != value)
                {
                    this.light5 = value;
                    this.OnPropertyChanged("Light5");
                }
            }
        }
        public bool Light6
        {
            get { return this.light6; }
            set
            {
                if (this.light6 != value)
                {
                    this.light6 = value;
                    this.OnPropertyChanged("Light6");
                }
            }
        }
        public bool Light7
        {
            get { return this.light7; }
            set
            {
                if (this.light7 != value)
                {
                    this.light7 = value;
                    this.OnPropertyChanged("Light7");
                }
            }
        }
        /// <summary>
        /// Channel 8 is the last one; the channels are separate members rather than a collection,
        /// so a further channel needs its own field, property and constructor line.
        /// </summary>
        public bool Light8
        {
            get { return this.light8; }
            set
            {
                if (this.light8 != value)
                {
                    this.light8 = value;
                    this.OnPropertyChanged("Light8");
                }
            }
        }
        public int Light1Int
        {
            get { return this.light1Int; }
            set
            {
                // Integer compare with no clamping: 0, negative or very large values are stored as
                // given. For example, setting 40 over 40 raises nothing, while setting 40 over 35
                // raises Light1Int.
                if (this.light1Int != value)
                {
                    this.light1Int = value;
                    this.OnPropertyChanged("Light1Int");
                }
            }
        }
        public int Light2Int
        {
            get { return this.light2Int; }
            set
            {
                if (this.light2Int != value)
                {
                    this.light2Int = value;
                    this.OnPropertyChanged("Light2Int");
                }
            }
        }
        public int Light3Int
        {
            get { return this.light3Int; }
            set
            {
                if (this.light3Int != value)
                {
                    this.light3Int = value;
                    this.OnPropertyChanged("Light3Int");
                }
            }
        }
        public int Light4Int
        {
            get { return this.light4Int; }
            set
            {
                if (this.light4Int != value)
                {
                    this.light4Int = value;
                    this.OnPropertyChanged("Light4Int");
                }
            }
        }
        public int Light5Int
        {
            get { return this.light5Int; }
            set
            {
                if (this.light5Int != value)
                {
                    this.light5Int = value;
                    this.OnPropertyChanged("Light5Int");
                }
            }
        }
        public int Light6Int
        {
            get { return this.light6Int; }
            set
            {
                if (this.light6Int != value)
                {
                    this.light6Int = value;
                    this.OnPropertyChanged("Light6Int");
                }
            }
        }
        public int Light7Int
        {
            get { return this.light7Int; }
            set
            {
                if (this.light7Int != value)
                {
                    this.light7Int = value;
                    this.OnPropertyChanged("Light7Int");
                }
            }
        }
        public int Light8Int
        {
            get { return this.light8Int; }
            set
            {
                if (this.light8Int != value)
                {
                    this.light8Int = value;
                    this.OnPropertyChanged("Light8Int");
                }
            }
        }
        #endregion
    }
}
