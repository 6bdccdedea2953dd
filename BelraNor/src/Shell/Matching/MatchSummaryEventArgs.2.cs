/*
 * Event data holding one SummaryItem, raised by MatchComparisonPanel's selection, search and link
 * events.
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
