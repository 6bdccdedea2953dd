using System.Collections.Generic;
using System.Linq;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor
{
    /// <summary>
    /// Matching results for the review changes window.
    /// </summary>
    internal class SummaryMatchResult
    {
        /// <summary>
        /// The matching records found.
        /// </summary>
        public IList<SummaryItem> Matches { get; set; }

        /// <summary>
        /// True if the matching was performed in quick mode.
        /// </summary>
        public bool IsQuickMatch { get; set; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public SummaryMatchResult()
        {

        }

        /// <summary>
        /// Initializes the match result from a matchresult object.
        /// </summary>
        /// <param name="result"></param>
        public SummaryMatchResult(MatchResult result)
        {
            // Copies each match into a SummaryItem, in the same order. result must not be null;
            // its Matches is never null. The default constructor leaves Matches null.
            this.Matches = new List<SummaryItem>();

            foreach (IViewRecord record in result.Matches)
            {
                this.Matches.Add(new SummaryItem(record));
            }

            this.IsQuickMatch = result.IsQuickMatch;
        }
    }
}
