using System;

namespace Connect.Core.Devices.Events
{
    /// <summary>
    /// Levels appear to count from 1, so with 5 levels, level 3 gives (3 - 1) * 25 = 50 percent.
    /// </summary>
    public class BatteryLevelChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the current battery level
        /// </summary>
        public int ActLevel { get; private set; }
        /// <summary>
        /// Gets the total number of battery levels.
        /// E.g. with 5 levels you calculate the percentage value like this:
        /// (actLevel - 1) * (100 / 4)
        /// </summary>
        public int NumberOfLevels { get; private set; }

        public BatteryLevelChangedEventArgs(int actLevel, int numberOfLevels)
        {
            ActLevel = actLevel;
            NumberOfLevels = numberOfLevels;
        }
    }
}
