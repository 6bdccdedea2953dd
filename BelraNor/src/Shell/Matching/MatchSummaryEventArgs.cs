/*
 * Event payload carrying a single SummaryItem to handlers.
 */
using System;

namespace BelraNor.Shell.Matching
{
    public class MatchSummaryEventArgs : EventArgs
    {
        public SummaryItem SummaryItem { get; private set; }

        public MatchSummaryEventArgs(SummaryItem summaryItem)
        {
            this.SummaryItem = summaryItem;
        }
    }
}
