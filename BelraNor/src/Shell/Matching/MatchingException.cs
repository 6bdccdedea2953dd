/*
 * Base matching exception that holds the RE record involved and uses a fixed message text.
 */
using System;

namespace BelraNor.Shell.Matching
{
    public class MatchingException : Exception
    {
        public SummaryItem RERecord { get; private set; }

        public MatchingException(SummaryItem RERecord)
            : base("Matching Exception")
        {
            this.RERecord = RERecord;
        }
    }
}
