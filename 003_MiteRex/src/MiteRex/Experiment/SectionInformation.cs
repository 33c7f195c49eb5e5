using System;
using System.Collections.Generic;

namespace MiteRex.Experiment
{
    /// <summary>
    /// A mutable progress snapshot for the running experiment. All counters and spans start at
    /// zero.
    /// </summary>
    public class SectionInformation
    {
        public int SectionNumber = 0;                                   //Current Number of cuts in Image Profile
        public int SectionMax = 0;                                      //Max Number of cuts in Image Profile
        public int ImageProfileIndex = 0;                               //Index in Image Profile List, What profile are we using now for max sections.
        public int AutoExposureCounter = 0;                             //When we reach exposure sections, resets to 0.
        public decimal ZStartPositionSteps = 0;                         //Max Zaxis steps at Image Profile x
        public decimal ZStartPositionMM = 0;                            //Zaxis Step to MM. Avoid doing conversion later since ZController can be changed.
        public decimal ZCurrentCutPositionSteps = 0;                    //Current Cut position steps
        public decimal ZCurrentCutPositionMM = 0;                       //Current Cut Position MM
        public decimal ZCurrentFocusPositionSteps = 0;                  //Current Focus position Steps.
        public decimal ZCurrentFocusPositionMM = 0;                     //Current Focus Position MM
        public decimal ZEncoderPosition = 0;                            //Current Zencoder position in Steps
        public decimal ZEncoderTotal = 0;                               //Current total number of steps the Zencoder experienced over the experiment
        public decimal ZEncoderAvgStep = 0;                             //Average number of steps over the experiment.
        /// <summary>
        /// This is a double, while the other Z values are decimal, so mixing them needs an explicit
        /// conversion.
        /// </summary>
        public double ZEncoderLastMeasuredStep = 0;                     //Last recorded step.
        /// <summary>
        /// Both times stay DateTime.MinValue until set, so a span taken before then is meaningless.
        /// </summary>
        public DateTime CurrentTime;                                    //Current time
        public DateTime ExperimentStartTime;                            //Time of start
        public TimeSpan AvgTime = new TimeSpan(0);                      //Average time for each section
        public TimeSpan SectionTimeSpan = new TimeSpan(0);
        public TimeSpan ExperimentTimeSpan = new TimeSpan(0);            //Total Section Time Span
        public string CurrentStatus = "";                               //Current status report of the experiment
        public bool isPrepare = false;                                  //Are we preparing?
        /// <summary>
        /// This starts at 3 rather than 0, so step comparisons have a value before any measurement.
        /// </summary>
        public double ExpectedStepSize = 3;                             //Expected stepsize
        public int SectionsRemaining = 0;                               //How many sections until max section count.
        public TimeSpan TimeRemaining = new TimeSpan(0);                //How much time left in this profile.
        public bool isRunning = false;                                  //Is Z Motor Still running (Use for Extra Wait Time).
        public int MaxProfiles = 0;                                     //Quantity of Profiles for Profile name and Sections Remaining
        /// <summary>
        /// "N/A" is shown until a profile name is assigned.
        /// </summary>
        public string CurrentProfileName = "N/A";                       //Name of experiment for View.
        public int AbsoluteImgProfile = 0;
        public int AutoPauseCounter = 0;
    }
}
