/*
 * Defines a matching exception that carries the summary record involved, and a subtype that
 * callers can catch separately for already linked records.
 */
using System;

namespace BelraNor.Shell.Matching {
    public class MatchingException : Exception {
        public SummaryItem RERecord { get; private set; }

        public MatchingException(SummaryItem RERecord) : base("Matching Exception") {
            this.RERecord = RERecord;
        }
    }

    public class AlreadyLinkedException : MatchingException {
        public AlreadyLinkedException(SummaryItem RERecord) : base(RERecord) {
        }
    }
}
