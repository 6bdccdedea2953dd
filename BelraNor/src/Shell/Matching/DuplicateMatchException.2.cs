/*
 * Exception that carries two WH summaries, an earlier one and a current one, beside the RE summary
 * it passes to the MatchingException base.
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
