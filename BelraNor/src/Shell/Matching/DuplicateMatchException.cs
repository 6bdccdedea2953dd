/*
 * Exception for a matching conflict that carries two WH records alongside the RE record held by
 * the base MatchingException, so a handler can inspect all three.
 */
namespace BelraNor.Shell.Matching
{
    public class DuplicateMatchException : MatchingException
    {
        public SummaryItem PriorWHRecord { get; private set; }

        public SummaryItem CurrentWHRecord { get; private set; }

        public DuplicateMatchException(SummaryItem priorWHRecord, SummaryItem currentWHRecord, SummaryItem RERecord)
            : base(RERecord)
        {
            this.PriorWHRecord = priorWHRecord;
            this.CurrentWHRecord = currentWHRecord;
        }
    }
}
