/*
 * Keeps pairings of WH and RE summaries in two opposite maps, plus a set of confirmed WH
 * summaries. Match replaces any earlier pairing for the same WH ID in both maps before storing the
 * new pair. The Get methods find entries by comparing IDs over the keys, while the Contains and
 * confirmation methods use the dictionaries' own key equality. Confirmation is stored separately
 * and is not changed by Match.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace BelraNor.Shell.Matching
{
    internal class MatchDictionary
    {
        /// <summary>
        /// Maps a WH summary to its RE summary. The value may be null, and in that case no reverse
        /// entry is written.
        /// </summary>
        private IDictionary<SummaryItem, SummaryItem> WHToRE = new ConcurrentDictionary<SummaryItem, SummaryItem>();
        private IDictionary<SummaryItem, SummaryItem> REToWH = new ConcurrentDictionary<SummaryItem, SummaryItem>();
        /// <summary>
        /// Used as a set: every stored value is true.
        /// </summary>
        private IDictionary<SummaryItem, bool> ConfirmedMatches = new ConcurrentDictionary<SummaryItem, bool>();

        public int ConfirmedCount
        {
            get { return ConfirmedMatches.Count; }
        }

        public void Match(SummaryItem WHSummary, SummaryItem RESummary)
        {
            if (WHSummary != null)
            {
                // Finds an existing WH key with the same ID, even if it is a different object. Its
                // RE value is removed from REToWH and the old WH key is dropped. For example, if
                // WH 7 is paired with A, then Match(WH 7', B) removes 7→A and A→7 before adding
                // 7'→B and B→7'.
                SummaryItem priorRESummary = WHToRE.Where(q => q.Key.ID == WHSummary.ID).Select(r => r.Key).FirstOrDefault();
                if(priorRESummary != null)
                {
                    SummaryItem priorWHSummary = WHToRE[priorRESummary];
                    WHToRE.Remove(priorRESummary);

                    if (priorWHSummary != null)
                    {
                        REToWH.Remove(priorWHSummary);
                    }
                }
            }

            WHToRE[WHSummary] = RESummary;
            if (RESummary != null)
            {
                // If RESummary was already paired with another WH summary, this re-points the
                // reverse entry, while that other WH summary's entry in WHToRE keeps RESummary.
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
            // The WH summary is found through the ID-based lookup, so the removal uses the object
            // stored as the pair's value.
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
            else
            {
                // Matches by ID rather than by key equality. The variable holds the WH key found,
                // and its value is returned.
                SummaryItem RESummary = WHToRE.Where(q => q.Key.ID == WHSummary.ID).Select(r => r.Key).FirstOrDefault();
                if (RESummary != null)
                {
                    return WHToRE[RESummary];
                }
                else
                {
                    return null;
                }
            }
        }

        public SummaryItem GetWHSummary(SummaryItem RESummary)
        {
            if (RESummary == null)
            {
                return null;
            }
            else
            {
                //DANGER: It's possible for more than one WH summary to match a single RE summary.
                //This scenario should be exceedingly rare, though (the only time I ran into it during my
                //testing was with easily duplicated records). Basically, we're just going to pick one. The sorting
                //is to try and set them consistently. Find something that is matched to our record and is confirmed and return it.
                //If not just use anything matched.

                SummaryItem WHSummary = REToWH.Where(q => q.Key.ID == RESummary.ID)
                                              .OrderByDescending(q => IsConfirmed(q.Value))
                                              .Select(r => r.Key)
                                              .FirstOrDefault();
                // The variable holds the RE key that was found, and REToWH gives its WH value.
                if (WHSummary != null)
                {
                    return REToWH[WHSummary];
                }
                else
                {
                    return null;
                }
            }
        }

        public bool ContainsWHSummary(SummaryItem WHSummary)
        {
            // Uses key equality rather than the ID comparison used by GetRESummary.
            return WHToRE.ContainsKey(WHSummary);
        }

        public bool ContainsRESummary(SummaryItem RESummary)
        {
            return REToWH.ContainsKey(RESummary);
        }
    }
}
