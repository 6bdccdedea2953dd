/*
 * Keeps a two-way pairing between WH and RE summary items, plus a separate set of confirmed WH
 * items. Match writes both directions, but first drops any earlier pairing whose WH key has the
 * same ID. The Get methods find entries by scanning for a matching ID, while the Contains methods
 * use the dictionaries' own key lookup.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace BelraNor.Shell.Matching
{
    class MatchDictionary
    {
        IDictionary<SummaryItem, SummaryItem> WHToRE = new ConcurrentDictionary<SummaryItem, SummaryItem>();

        IDictionary<SummaryItem, SummaryItem> REToWH = new ConcurrentDictionary<SummaryItem, SummaryItem>();

        IDictionary<SummaryItem, bool> ConfirmedMatches = new ConcurrentDictionary<SummaryItem, bool>();

        public int ConfirmedCount
        {
            get
            {
                return ConfirmedMatches.Count;
            }
        }

        public void Match(SummaryItem WHSummary, SummaryItem RESummary)
        {
            if (WHSummary != null)
            {
                // This is a linear scan by ID, so a different instance with the same ID is found
                // and replaced. For example, Match(a, r1) then Match(a2, r2) with a2.ID == a.ID
                // leaves only a2→r2 and r2→a2.
                SummaryItem priorWHSummary = WHToRE.Where(q => q.Key.ID == WHSummary.ID).Select(r => r.Key).FirstOrDefault();

                if (priorWHSummary != null)
                {
                    SummaryItem priorREResult = WHToRE[priorWHSummary];

                    WHToRE.Remove(priorWHSummary);

                    // A WH item can be paired with null, in which case it has no reverse entry to
                    // remove.
                    if (priorREResult != null)
                    {
                        REToWH.Remove(priorREResult);
                    }
                }
            }

            WHToRE[WHSummary] = RESummary;

            // A null RE records the WH item as unmatched, and no reverse entry is added.
            if (RESummary != null)
            {
                REToWH[RESummary] = WHSummary;
            }
        }

        public void Confirm(SummaryItem WHSummary)
        {
            ConfirmedMatches[WHSummary] = true;
        }

        public void UnconfirmByWHRecord(SummaryItem WHSummary)
        {
            ConfirmedMatches.Remove(WHSummary);
        }
        
        public void UnconfirmByRERecord(SummaryItem RESummary)
        {
            // The WH side is resolved first because confirmation is stored by WH item.
            SummaryItem WHSummary = GetWHSummary(RESummary);

            if (WHSummary != null)
            {
                ConfirmedMatches.Remove(WHSummary);
            }
        }

        public bool IsConfirmed(SummaryItem WHSummary)
        {
            return ConfirmedMatches.ContainsKey(WHSummary);
        }

        public SummaryItem GetRESummary(SummaryItem WHSummary)
        {
            if (WHSummary == null)
            {
                return null;
            }

            KeyValuePair<SummaryItem, SummaryItem> valuePair = WHToRE.Where(q => q.Key.ID == WHSummary.ID).FirstOrDefault();

            // When no ID matches, FirstOrDefault yields a default pair with a null Key. Value can
            // still be null when the WH item is unmatched.
            if (valuePair.Key == null)
            {
                return null;
            }

            return valuePair.Value;
        }

        public SummaryItem GetWHSummary(SummaryItem RESummary)
        {
            if (RESummary == null)
            {
                return null;
            }

            // Several RE keys can share an ID. Ordering by confirmation lets a confirmed WH
            // partner win over unconfirmed ones.
            KeyValuePair<SummaryItem, SummaryItem> valuePair = REToWH.Where(q => q.Key.ID == RESummary.ID).OrderByDescending(q => IsConfirmed(q.Value)).FirstOrDefault();

            if (valuePair.Key == null)
            {
                return null;
            }

            return valuePair.Value;
        }

        public bool ContainsWHSummary(SummaryItem WHSummary)
        {
            return WHToRE.ContainsKey(WHSummary);
        }

        public bool ContainsRESummary(SummaryItem RESummary)
        {
            return REToWH.ContainsKey(RESummary);
        }
    }
}
