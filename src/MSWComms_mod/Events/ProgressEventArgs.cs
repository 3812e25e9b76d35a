/*
 * Carries progress counts and an optional message for syncProgress. Percent is the plain ratio
 * Current/Total, so 3 of 12 gives 0.25, not 25.
 */
using System;

namespace MSWComms.Events
{
    public class ProgressEventArgs:EventArgs
    {
        public double Total { get; set; }
        public double Current { get; set; }
        public double Percent
        {
            get
            {
                // This is a double division, so a Total of 0 yields infinity or NaN instead of
                // throwing.
                return (Current/Total);
            }
        }
        public string Message { get; set; }

        public ProgressEventArgs()
        {
        }

        public ProgressEventArgs(double current, double total)
        {
            Total = total;
            Current = current;
        }
    }
}
