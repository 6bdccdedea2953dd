/*
 * Matches incoming users to existing records. A user is first tried with FindQuickMatch. If that
 * gives nothing and linking is allowed, candidate record ids from the potential-match cache are
 * scored against the user's information in stages: bio, then organization, then address plus
 * phone, then education. Weak candidates are pruned after each stage until one clear winner
 * remains, none remain, or a score-ordered list is returned. The batch methods report progress
 * through OnProgress and stop early when CancelLoad sets a shared flag. The record cache is shared
 * with the record information cache and is emptied on disposal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eltelix.PIA.RE7.BBInterfaces;
using clBLL.nSync;
using clDAL.Sync.Model;
using BelraNor.RE7DataObjects;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor
{
    internal partial class RecordMatcher : IDisposable
    {
        /// <summary>
        /// Raised by NotifyProgress with a null sender and the MatchingRecords phase.
        /// </summary>
        public EventHandler<IntegrationManagerProgressEventArgs> OnProgress;
        private RecordCache _recordCache;
        private PotentialMatchCache _potentialMatchCache;
        private WHRecordInformationCache _whRecordInfo;
        private RERecordInformationCache _reRecordInfo;
        private RecordMatcherOptions _options;
        /// <summary>
        /// Set by CancelLoad and read by both batch loops, which reset it when they stop. If it is
        /// set while no batch is running, it stays set and the next batch stops after its first
        /// user.
        /// </summary>
        private bool cancelLoad;
        private bool disposed;

        public void NotifyProgress(int index, int totalCount, string description)
        {
            // The handler is copied to a local so that an unsubscribe between the null check and
            // the call cannot leave a null delegate to invoke.
            var h = OnProgress;
            if (h != null)
                h(null, new IntegrationManagerProgressEventArgs(IntegrationPhase.MatchingRecords, index, totalCount, description));
        }

        public RecordMatcher(RecordMatcherOptions options)
        {
            this.SessionContext = PluginMain.SessionContext;
            // Uses the plugin-wide session and formatter; the other constructor takes them as
            // arguments.
            _recordCache = new RecordCache(this.SessionContext, PluginMain.FieldFormatter);
            _potentialMatchCache = new PotentialMatchCache(this.SessionContext);
            _whRecordInfo = new WHRecordInformationCache();
            // The RE information cache wraps the same record cache, so evicting or clearing
            // records affects both.
            _reRecordInfo = new RERecordInformationCache(_recordCache); 
            _options = options;
        }

        public RecordMatcher(RecordMatcherOptions options,
                             IBBSessionContext sessionContext,
                             FieldFormatter fieldFormatter)
        {
            this.SessionContext = sessionContext;
            _recordCache = new RecordCache(this.SessionContext, fieldFormatter);
            _potentialMatchCache = new PotentialMatchCache(this.SessionContext);
            _whRecordInfo = new WHRecordInformationCache();
            _reRecordInfo = new RERecordInformationCache(_recordCache);
            _options = options;
        }

        protected virtual IBBSessionContext SessionContext { get; set; }
        
        public Dictionary<UserExtendedSync, SummaryMatchResult> FindSummaryMatches(IList<UserExtendedSync> users)
        {
            var matchResults = new Dictionary<UserExtendedSync, SummaryMatchResult>();

            // A null list yields an empty dictionary, and the record cache is still cleared.
            if (users != null)
            {
                // Numbering starts at 1 here, so the last report reads count of count; the
                // FindMatches batch starts at 0.
                int index = 1;
                int count = users.Count();
                foreach (var user in users)
                {
                    // Dictionary.Add throws if the same user object appears twice in the list.
                    matchResults.Add(user, FindSummaryMatches(user));
                    NotifyProgress(index, count, user.StudentDisplay);
                    index++;
                    // The flag is checked only after a user is fully matched and reported. On
                    // cancel the partial results are returned, and the record cache is not
                    // cleared.
                    if (cancelLoad)
                    {
                        cancelLoad = false;
                        return matchResults;
                    }
                }
            }

            // Reached only when the whole list was processed.
            _recordCache.Clear();

            return matchResults;
        }

        public void CancelLoad()
        {
            cancelLoad = true;
        }

        public SummaryMatchResult FindSummaryMatches(UserExtendedSync user)
        {
            var matchResult = FindMatches(user);
            return new SummaryMatchResult(matchResult);
        }

        public Dictionary<UserExtendedSync, MatchResult> FindMatches(IList<UserExtendedSync> users)
        {
            var matchResults = new Dictionary<UserExtendedSync, MatchResult>();

            if (users != null)
            {
                // Progress indexes run from 0 to count - 1, and this batch never clears the record
                // cache.
                int index = 0;
                int count = users.Count();
                foreach (var user in users)
                {
                    matchResults.Add(user, FindMatches(user));
                    NotifyProgress(index, count, user.StudentDisplay);
                    index++;
                    if (cancelLoad)
                    {
                        cancelLoad = false;
                        return matchResults;
                    }
                }
            }

            return matchResults;
        }

        public MatchResult FindMatches(UserExtendedSync user)
        {
            string hostId = user.vendor_external_id;
            // host_id is used only when vendor_external_id is null or empty and the options allow
            // host ids. Otherwise the vendor id, even if empty, is passed on.
            if (string.IsNullOrEmpty(user.vendor_external_id) && _options.ConsiderHostId)
                hostId = user.host_id;

            var matchResult = FindQuickMatch(user, hostId);

            // A quick match is returned even when the link behavior is DoNotLinkRecords; that
            // setting only suppresses scored matching.
            if (matchResult != null)
                return matchResult;

            switch (_options.LinkBehavior)
            {
                case LinkBehavior.DoNotLinkRecords:
                    return new MatchResult();

                default:
                    matchResult = new MatchResult();
                    matchResult.Matches = FindBestMatches(user, _potentialMatchCache, _recordCache, _whRecordInfo, _reRecordInfo, _options.FallbackMatchingBehavior);
                    return matchResult;
            }
        }

        public static IList<IViewRecord> FindBestMatches(UserExtendedSync user,
                                                         PotentialMatchCache potentialMatchCache,
                                                         RecordCache recordCache,
                                                         WHRecordInformationCache whInfoCache,
                                                         RERecordInformationCache reInfoCache,
                                                         FallbackMatchingBehavior fallbackMatchingBehavior)
        {
            // The first pass uses the narrower candidate set (false). The second pass (true) runs
            // only when the first returned no records and fallback matching is permitted.
            var result = FindBestMatches(user, potentialMatchCache.GetPotentialMatches(user, false), recordCache, whInfoCache, reInfoCache);

            if (result.Count <= 0 && fallbackMatchingBehavior != FallbackMatchingBehavior.DoNotAllowFallbackMatching)
            {
                result = FindBestMatches(user, potentialMatchCache.GetPotentialMatches(user, true), recordCache, whInfoCache, reInfoCache);
            }

            return result;
        }

        public static IList<IViewRecord> FindBestMatches(UserExtendedSync user,
                                                         IEnumerable<int> potentialMatches,
                                                         RecordCache recordCache,
                                                         WHRecordInformationCache whInfoCache,
                                                         RERecordInformationCache reInfoCache)
        {
            // potentialMatches is enumerated several times (Count, the information lookup, the
            // loop), so it should be a stable collection.
            if (potentialMatches.Count() > 0)
            {
                Dictionary<int, int> matchScores = new Dictionary<int, int>();

                Dictionary<int, RecordInformation> consideredMatches = new Dictionary<int, RecordInformation>();
                var reInfo = reInfoCache.GetRecordInformation(potentialMatches);
                foreach (int id in potentialMatches)
                {
                    // Ids whose information lookup gave null are silently skipped. A repeated id
                    // in potentialMatches makes Add throw.
                    var recordInfo = reInfo[id];
                    if (recordInfo != null)
                    {
                        recordInfo.RefreshRecord();
                        matchScores.Add(id, 0);
                        consideredMatches.Add(id, recordInfo);
                    }
                }

                if (consideredMatches.Count == 0)
                {
                    // None of the potential matches were viable.
                    // Return an empty list
                    return new List<IViewRecord>();
                }

                var whInfo = whInfoCache.GetRecordInformation(user);

                IList<IViewRecord> filteredMatches = null;

                // Scores accumulate across stages. Each later stage adds to the totals of the
                // candidates that survived FilterMatches, which removes losers from
                // consideredMatches in place.
                foreach (var rec in consideredMatches)
                {
                    matchScores[rec.Key] += GetMatchScore(whInfo, rec.Value, MatchDefinitions.BioMatchCriteria);
                }

                // Bio stage thresholds: drop below 100, drop anything under 350 that trails the
                // best by 200 or more, and accept a lone survivor at 250 or more. Example: scores
                // A 300, B 120, C 90 give max 300. C is dropped (90 < 100), B is dropped (120 <=
                // 100), and A alone with 300 >= 250 is returned.
                filteredMatches = FilterMatches(matchScores, consideredMatches, recordCache, 100, 200, 350, 250);
                if (filteredMatches != null)
                {
                    return filteredMatches;
                }

                // Only reached when FilterMatches returned null, meaning several candidates
                // survived or the lone one scored too low.
                foreach (var rec in consideredMatches)
                {
                    matchScores[rec.Key] += GetMatchScore(whInfo, rec.Value, MatchDefinitions.OrganizationMatchCriteria);
                }

                filteredMatches = FilterMatches(matchScores, consideredMatches, recordCache, 100, 200, 350, 250);
                if (filteredMatches != null)
                {
                    return filteredMatches;
                }

                // Address and phone are scored together before one filter, and the later stages
                // use stricter floors (200 to continue, 400 exemption, 300 gap) with a lower
                // lone-acceptance bar of 200.
                foreach (var rec in consideredMatches)
                {
                    matchScores[rec.Key] += GetMatchScore(whInfo, rec.Value, MatchDefinitions.AddressMatchCriteria);
                    matchScores[rec.Key] += GetMatchScore(whInfo, rec.Value, MatchDefinitions.PhoneMatchCriteria);
                }

                filteredMatches = FilterMatches(matchScores, consideredMatches, recordCache, 200, 300, 400, 200);
                if (filteredMatches != null)
                {
                    return filteredMatches;
                }

                foreach (var rec in consideredMatches)
                {
                    matchScores[rec.Key] += GetMatchScore(whInfo, rec.Value, MatchDefinitions.EducationMatchCriteria);
                }

                filteredMatches = FilterMatches(matchScores, consideredMatches, recordCache, 200, 300, 400, 200);
                if (filteredMatches != null)
                {
                    return filteredMatches;
                }

                // No stage produced a verdict, so every survivor is returned, best total score
                // first.
                return consideredMatches.Keys.OrderByDescending(q => matchScores[q]).Select(q => recordCache.GetRecordById(q)).ToList();
            }
            else
            {
                return new List<IViewRecord>();
            }
        }

        /// <summary>
        /// Returns a decision or null. A one-record list means a single survivor met
        /// singleAcceptThreshold, an empty list means every candidate was dropped, and null means
        /// keep scoring. Candidates scoring at or above exclusionThreshold are never dropped for
        /// trailing the leader.
        /// </summary>
        private static IList<IViewRecord> FilterMatches(Dictionary<int, int> matchScores, 
                                                        Dictionary<int, RecordInformation> consideredMatches,
                                                        RecordCache recordCache,
                                                        int continueThreshold,
                                                        int exclusionDifference,
                                                        int exclusionThreshold,
                                                        int singleAcceptThreshold)
        {
            // Removed ids keep their last score in matchScores, so they still take part in this
            // maximum. Removing an id that is already gone does nothing.
            var maxScore = matchScores.Values.Max();
            foreach (var key in from q in matchScores
                                where q.Value < continueThreshold || (q.Value < exclusionThreshold && q.Value <= maxScore - exclusionDifference)
                                select q.Key)
            {
                consideredMatches.Remove(key);
            }

            if (consideredMatches.Count == 1)
            {
                int creatureId = consideredMatches.Single().Key;
                int score = matchScores[creatureId];
                // A lone survivor below the bar returns null, letting the next stage add points
                // before it is judged again.
                if (score >= singleAcceptThreshold)
                {
                    return new List<IViewRecord>() { recordCache.GetRecordById(consideredMatches.First().Key) };
                }
            }
            else if (consideredMatches.Count == 0)
            {
                return new List<IViewRecord>();
            }

            return null;
        }

        internal static int GetMatchScore(UserExtendedSync user, IViewRecord record, IEnumerable<MatchCriteria> matchCriteria)
        {
            return GetMatchScore(new WHRecordInformation(user), new RERecordInformation(record), matchCriteria);
        }

        private static int GetMatchScore(RecordInformation whInfo, RecordInformation reInfo, IEnumerable<MatchCriteria> matchCriteria)
        {
            int matchPoints = 0;
            foreach (var criterion in matchCriteria)
            {
                matchPoints += GetMatchScore(whInfo, reInfo, criterion);
            }
            return matchPoints;
        }

        private static int GetMatchScore(RecordInformation whInfo, RecordInformation reInfo, MatchCriteria matchCriterion, bool penalizeForNoInfo = false)
        {
            int matchPoints = 0;

            // Both sides are asked for items of the same criterion, so each criterion compares
            // like with like.
            var whGottenItems = whInfo.GetItems(matchCriterion);
            var reGottenItems = reInfo.GetItems(matchCriterion);
            if (whGottenItems.Count == 0 || reGottenItems.Count == 0)
            {
                // Missing information scores 0 at the top level. A penalty applies only when this
                // call is evaluating a fallback criterion.
                if (penalizeForNoInfo)
                    return matchCriterion.NonMatchPenalty;
                return 0;
            }

            var matched = false;

            foreach (object itemA in whGottenItems)
            {
                // Each user-side item that equals any record-side item adds PointsPerMatch. Two
                // matching user items therefore add twice the points, while duplicates on the
                // record side add nothing extra.
                if (reGottenItems.Any(q => matchCriterion.SuccessComparison(q, itemA)))
                {
                    matchPoints += matchCriterion.PointsPerMatch;
                    matched = true;
                }
            }

            // When nothing matched, a fallback criterion's score (which may itself carry a
            // penalty) is added in place of the primary NonMatchPenalty. Fallbacks chain
            // recursively.
            if (!matched)
            {
                if (matchCriterion.FallbackCriteria != null)
                {
                    matchPoints += GetMatchScore(whInfo, reInfo, matchCriterion.FallbackCriteria, true);
                }
                else
                {
                    matchPoints += matchCriterion.NonMatchPenalty;
                }
            }

            return matchPoints;
        }

        /// <summary>
        /// Evicts one record from the cache shared with the RE information cache.
        /// </summary>
        internal void RemoveFromRecordCache(int id)
        {
            _recordCache.Remove(id);
        }

        #region IDisposable implementation
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the record cache is cleared and released; the other caches are left as they are.
        /// After this, matching calls that use _recordCache would hit a null reference. Repeat
        /// calls return at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (_recordCache != null)
            {
                _recordCache.Clear();
                _recordCache = null;
            }

            disposed = true;
        }

        ~RecordMatcher()
        {
            // Finalizer path; runs the same cleanup as an explicit Dispose unless that already
            // happened.
            Dispose(false);
        }
        #endregion IDisposable implementation
    }
}
