/*
 * Holds a fixed snapshot of one print job: its job id and two tag counts. The constructor sets all
 * three without validation, and read-only properties expose them.
 */
namespace Connect.Core.Devices.Printer
{
    public class PrintJobState
    {
        private string jobId;
        private int tagCount;
        private int numberOfTags;

        public PrintJobState(string jobId, int tagCount, int numberOfTags)
        {
            this.jobId = jobId;
            this.tagCount = tagCount;
            this.numberOfTags = numberOfTags;
        }

        public string JobId
        {
            get { return jobId; }
        }

        public int TagCount
        {
            get { return tagCount; }
        }

        public int NumberOfTags
        {
            get { return numberOfTags; }
        }
    }
}
