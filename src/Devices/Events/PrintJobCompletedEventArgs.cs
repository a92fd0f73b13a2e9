/*
 * Holds a completed print job's string ID; the type does not derive from EventArgs.
 */
using System;

namespace Connect.Core.Devices.Events
{
    public class PrintJobCompletedEventArgs
    {
        public PrintJobCompletedEventArgs(String jobID)
        {
            JobID = jobID;
        }

        public String JobID { get; private set; }
    }
}
