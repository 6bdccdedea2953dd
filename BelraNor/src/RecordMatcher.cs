/*
 * Matches sync users against existing records. FindMatches first tries a quick match by looking up
 * the user's external id as an import id. If that finds nothing and linking is enabled, it scores
 * the candidates from the potential-match cache over up to four rounds of criteria, and after each
 * round FilterMatches either settles the result or lets the survivors go on to the next round. The
 * batch methods report progress through OnProgress and stop early when CancelLoad sets a shared
 * flag. The caches are built once per instance and shared by every call, and Dispose clears the
 * record cache.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using BelraNor.RE7DataObjects;
using BelraNor.RE7DataObjects.Contracts;
using clBLL.nSync;
using Eltelix.PIA.RE7.BBInterfaces;
using clBLL;

#endregion

namespace BelraNor
{
    class RecordMatcher : IDisposable
    {	
		/// <summary>
		/// A public delegate field, so any caller can replace it outright; NotifyProgress copies it
		/// into a local before the null check and always passes a null sender.
		/// </summary>
		public EventHandler<IntegrationManagerProgressEventArgs> OnProgress;

		private RecordCache _recordCache;
		private PotentialMatchCache _potentialMatchCache;
		private WHRecordInformationCache _whRecordInfo;
		private RERecordInformationCache _reRecordInfo;
		private RecordMatcherOptions _options;

		#region Notify


		public void NotifyProgress(int index, int totalCount, string description)
		{
			var handler = OnProgress;
			if (handler != null)
			{
				handler(null, new IntegrationManagerProgressEventArgs(IntegrationPhase.MatchingRecords, index, totalCount, description));
			}
		}
		#endregion

		/// <summary>
		/// Takes the session context and field formatter from PluginMain's statics; the other
		/// constructor takes them as arguments. In both, the record-information cache wraps the
		/// same record cache, so they share loaded records.
		/// </summary>
		public RecordMatcher(RecordMatcherOptions options)
		{
            SessionContext = PluginMain.SessionContext;
            _recordCache = new RecordCache(SessionContext, PluginMain.FieldFormatter);
			_potentialMatchCache = new PotentialMatchCache(SessionContext);
			_whRecordInfo = new WHRecordInformationCache();
			_reRecordInfo = new RERecordInformationCache(_recordCache);
			_options = options;
		}

		public RecordMatcher(RecordMatcherOptions options, IBBSessionContext sessionContext, FieldFormatter fieldFormatter)
		{
			SessionContext = sessionContext;
			_recordCache = new RecordCache(SessionContext, fieldFormatter);
			_potentialMatchCache = new PotentialMatchCache(SessionContext);
			_whRecordInfo = new WHRecordInformationCache();
			_reRecordInfo = new RERecordInformationCache(_recordCache);
			_options = options;
		}

		protected virtual IBBSessionContext SessionContext { get; set; }

        /// <summary>
        /// Progress indexes run from 1 to N here, and the record cache is cleared only when the
        /// loop completes, not after a cancel. Dictionary.Add throws if a user equal to an earlier
        /// key appears twice.
        /// </summary>
        public Dictionary<UserExtendedSync, SummaryMatchResult> FindSummaryMatches(IList<UserExtendedSync> users)
		{
			var ret = new Dictionary<UserExtendedSync, SummaryMatchResult>();
			if (users != null)
			{
				int idx = 1;
				int totalCount = users.Count();
				foreach (UserExtendedSync user in users)
				{
					ret.Add(user, FindSummaryMatches(user));
					NotifyProgress(idx, totalCount, user.StudentDisplay);
					idx++;
					// The flag is checked after the current user is finished and added, and is
					// reset so the next batch starts uncancelled; the partial dictionary is
					// returned.
					if (cancelLoad)
					{
						cancelLoad = false;
						return ret;
					}
				}
			}
			_recordCache.Clear();
			return ret;
		}

		/// <summary>
		/// Shared by both batch overloads; CancelLoad only sets it, and the running loop notices it
		/// at its next check.
		/// </summary>
		private bool cancelLoad;
		public void CancelLoad()
		{
			cancelLoad = true;
		}

        public SummaryMatchResult FindSummaryMatches(UserExtendedSync user)
		{
			return new SummaryMatchResult(FindMatches(user));
		}

        public Dictionary<UserExtendedSync, MatchResult> FindMatches(IList<UserExtendedSync> users)
		{
            var ret = new Dictionary<UserExtendedSync, MatchResult>();
			if (users != null)
			{
				// Unlike the summary batch, the first progress report carries index 0, and this
				// overload never clears the record cache.
				int idx = 0;
				int totalCount = users.Count();
				foreach (UserExtendedSync user in users)
				{
					ret.Add(user, FindMatches(user));
					NotifyProgress(idx, totalCount, user.StudentDisplay);
					idx++;
					if (cancelLoad)
					{
						cancelLoad = false;
						return ret;
					}
				}
			}
			return ret;
		}

        /// <summary>
        /// host_id replaces an empty vendor_external_id only when ConsiderHostId is set. A quick
        /// match always wins, and with LinkBehavior None an empty MatchResult comes back without
        /// any scoring.
        /// </summary>
        public MatchResult FindMatches(UserExtendedSync user)
		{
			string externalId = user.vendor_external_id;
			if (string.IsNullOrEmpty(user.vendor_external_id) && _options.ConsiderHostId)
			{
				externalId = user.host_id;
			}
			var quickMatch = FindQuickMatch(user, externalId);
			if (quickMatch != null)
			{
				return quickMatch;
			}
			if (_options.LinkBehavior == RecordMatcherLinkBehavior.None)
			{
				return new MatchResult();
			}
			return new MatchResult
			       	{
			       		Matches = FindBestMatches(user, _potentialMatchCache, _recordCache, _whRecordInfo, _reRecordInfo, _options.FallbackMatchingBehavior)
			       	};
		}

        /// <summary>
        /// A record id above zero counts as a link. With TreatLinkAsAHint, the linked record is
        /// scored as the only candidate, and if scoring rejects it, FirstOrDefault yields null and
        /// the caller goes on to full matching.
        /// </summary>
        private MatchResult FindQuickMatch(UserExtendedSync user, string externalId)
		{
			IViewRecord match = null;
			if (!string.IsNullOrEmpty(externalId))
			{
				int recordId = SQLHelper.GetRecordsIDFromImportID(SessionContext, externalId);
				if (recordId > 0)
				{
					match = _recordCache.GetRecordById(recordId);

                    if (match != null && _options.LinkBehavior == RecordMatcherLinkBehavior.TreatLinkAsAHint)
					{
                        match = FindBestMatches(user, new List<int> { recordId }, _recordCache, _whRecordInfo, _reRecordInfo).FirstOrDefault();
					}
				}
				
			}

            if(match == null)
                return null;
            else
                return new MatchResult
                {
                    IsQuickMatch = true,
                    Matches = new List<IViewRecord> { match }
                };
		}

        /// <summary>
        /// The broader candidate set, fetched with true, is tried only when the normal set yields
        /// no match and fallback matching is not disallowed.
        /// </summary>
        public static IList<IViewRecord> FindBestMatches(UserExtendedSync user, PotentialMatchCache potentialMatchCache, RecordCache recordCache, WHRecordInformationCache whInfoCache, RERecordInformationCache reInfoCache, FallbackMatchingBehavior fallbackMatchingBehavior)
		{
			// first try normal
			var ret = FindBestMatches(user, potentialMatchCache.GetPotentialMatches(user, false), recordCache, whInfoCache,
			                          reInfoCache);
			if (ret.Count <= 0 && fallbackMatchingBehavior != FallbackMatchingBehavior.DoNotAllowFallbackMatching) // fallback!
			{
				return FindBestMatches(user, potentialMatchCache.GetPotentialMatches(user, true), recordCache, whInfoCache, reInfoCache);
			}
			return ret;
		}

        public static IList<IViewRecord> FindBestMatches(UserExtendedSync user, IEnumerable<int> potentialMatches, RecordCache recordCache, WHRecordInformationCache whInfoCache, RERecordInformationCache reInfoCache)
		{
				// potentialMatches is enumerated several times (Count, the cache lookup and the
				// loop), so a lazily computed sequence runs once per pass.
				if (potentialMatches.Count() > 0) //this is a list of record id's
				{
					var matchScores = new Dictionary<int, int>();
					var consideredMatches = new Dictionary<int, RecordInformation>();
					var reInfos = reInfoCache.GetRecordInformation(potentialMatches);
					foreach (int recordId in potentialMatches)
					{
						var reInfo = reInfos[recordId];
						// This can happen if a potential match was selected but then later deleted.
						// Avoids exception from occurring:
						if (reInfo != null)
						{
							// The record is refreshed before scoring, and each kept candidate
							// starts with a score of 0.
							reInfo.RefreshRecord();
							matchScores.Add(recordId, 0);
							consideredMatches.Add(recordId, reInfo);
						}
					}

					if (consideredMatches.Count == 0)
					{
                        return new List<IViewRecord>();
					}
         
					// Scores accumulate from round to round, and FilterMatches removes rejected
					// candidates from consideredMatches, so later rounds score only survivors.
					// matchScores keeps entries for removed ids, and they still count toward the
					// maximum in later filters.
					var whInfo = whInfoCache.GetRecordInformation(user);
					IList<IViewRecord> possibleMatches = null;
					foreach (var record in consideredMatches)
					{
						matchScores[record.Key] += GetMatchScore(whInfo, record.Value, MatchDefinitions.BioMatchCriteria);
					}
					// Bio and organization rounds use the looser thresholds (continue 100,
					// difference 200, exclusion 350, single accept 250); address/phone and
					// education use 200, 300, 400 and 200.
					possibleMatches = FilterMatches(matchScores, consideredMatches, recordCache, 100, 200, 350, 250);
					if (possibleMatches != null) { return possibleMatches; }
					foreach (var record in consideredMatches)
					{
						matchScores[record.Key] += GetMatchScore(whInfo, record.Value, MatchDefinitions.OrganizationMatchCriteria);
					}
					possibleMatches = FilterMatches(matchScores, consideredMatches, recordCache, 100, 200, 350, 250);
					if (possibleMatches != null) { return possibleMatches; }
					foreach (var record in consideredMatches)
					{
						matchScores[record.Key] += GetMatchScore(whInfo, record.Value, MatchDefinitions.AddressMatchCriteria);
						matchScores[record.Key] += GetMatchScore(whInfo, record.Value, MatchDefinitions.PhoneMatchCriteria);
					}
					possibleMatches = FilterMatches(matchScores, consideredMatches, recordCache, 200, 300, 400, 200);
					if (possibleMatches != null) { return possibleMatches; }
					foreach (var record in consideredMatches)
					{
						matchScores[record.Key] += GetMatchScore(whInfo, record.Value, MatchDefinitions.EducationMatchCriteria);
					}
					possibleMatches = FilterMatches(matchScores, consideredMatches, recordCache, 200, 300, 400, 200);
					if (possibleMatches != null) { return possibleMatches; }
					// We've performed all possible checks and are still not sure.
					return consideredMatches.Keys.OrderByDescending(q => matchScores[q]).Select(q => recordCache.GetRecordById(q)).ToList();
				}
                return new List<IViewRecord>();
        }

        /// <summary>
        /// Returns a one-record list when a single survivor reaches singleAcceptThreshold, an empty
        /// list when nothing survives (the caller treats that as final), and null when undecided.
        /// consideredMatches is the caller's dictionary and is changed in place.
        /// </summary>
        private static IList<IViewRecord> FilterMatches(Dictionary<int, int> matchScores,
                                                        Dictionary<int, RecordInformation> consideredMatches,
                                                        RecordCache recordCache, int continueThreshold,
                                                        int exclusionDifference, int exclusionThreshold,
                                                        int singleAcceptThreshold)
        {
            // Never empty here, because the caller returns before filtering if no candidate was
            // kept.
            var maxScore = matchScores.Values.Max();
            // && binds tighter than ||, so a candidate is dropped if it is below
            // continueThreshold, or below exclusionThreshold and at most max minus
            // exclusionDifference. With 100/200/350: scores 400, 150 and 90 give a max of 400; 90
            // is below 100, and 150 is below 350 and at most 200, so only 400 stays. With scores
            // 300 and 150, 150 is above 100, so both stay.
            foreach (var item in matchScores.Where(q => (q.Value < continueThreshold || q.Value < exclusionThreshold && !(q.Value > maxScore - exclusionDifference))))
            {
                consideredMatches.Remove(item.Key);
            }
            if (consideredMatches.Count == 1)
            {
                // The only match has been found that reaches this point in consideration but scores below our threshold
                // for automatically dealing with single matches
                if (matchScores[consideredMatches.Single().Key] >= singleAcceptThreshold)
                {
                    return new List<IViewRecord> { recordCache.GetRecordById(consideredMatches.First().Key) };
                }
            }
            if (consideredMatches.Count == 0)
            {
                return new List<IViewRecord>();
            }
            return null;
        }

		/// <summary>
		/// Builds the information wrappers straight from a user and a record, without the caches.
		/// </summary>
		internal static int GetMatchScore(UserExtendedSync user, IViewRecord record, IEnumerable<MatchCriteria> matchCriteria)
		{
            return GetMatchScore(new WHRecordInformation(user), new RERecordInformation(record), matchCriteria);
		}

        /// <summary>
        /// Sums each criterion's score independently, in order.
        /// </summary>
        private static int GetMatchScore(RecordInformation whInfo, RecordInformation reInfo, IEnumerable<MatchCriteria> matchCriteria)
        {
            int matchScore = 0;
            foreach (var item in matchCriteria)
            {
                matchScore += GetMatchScore(whInfo, reInfo, item);
            }
            return matchScore;
        }

        /// <summary>
        /// penalizeForNoInfo is true only when a criterion is evaluated as another criterion's
        /// fallback.
        /// </summary>
        private static int GetMatchScore(RecordInformation whInfo, RecordInformation reInfo, MatchCriteria matchCriterion, bool penalizeForNoInfo = false)
        {
            int matchScore = 0;
			
            var whInfoItems = whInfo.GetItems(matchCriterion);
            var reInfoItems = reInfo.GetItems(matchCriterion);
            // If there is no information on either side then there will be no match, and in fact,
            // what we have considered a match will not have any basis for continued consideration.
            if(whInfoItems.Count == 0 || reInfoItems.Count == 0)
            {
                // Logic in the criteria can tell us not to return a mismatch because of LACK OF INFORMATION
                // and rather tell us to try another criteria (same requirement as a mismatch).
                if(!penalizeForNoInfo)
                    return 0; 
                // We have been told we CANNOT PROCEED WITHOUT SOME INFORMATION
                return matchCriterion.NonMatchPenalty; 
            }

		    // Each user-side item that matches any record-side item adds PointsPerMatch, so two
		    // matching items on the user side score twice.
		    bool matchFound = false;
			foreach(var whItem in whInfoItems)
			{
				if(reInfoItems.Any(g => matchCriterion.SuccessComparison(g, whItem)))
				{
                    //Match scores for matches
					matchScore += matchCriterion.PointsPerMatch;
					matchFound = true;
				}
			}

            if (!matchFound)
            {
                // A fallback criterion runs with a penalty for missing information, and its own
                // fallback can chain further; NonMatchPenalty is added only when no fallback
                // exists.
                if (matchCriterion.FallbackCriteria != null)
                {
                    matchScore += GetMatchScore(whInfo, reInfo, matchCriterion.FallbackCriteria, true);
                }
                else
                {
                    //Match scores for mismatches
                    matchScore += matchCriterion.NonMatchPenalty;
                }
            }
            return matchScore;
        }

		/// <summary>
		/// Evicts one id from the record cache that this instance's matching calls share.
		/// </summary>
		internal void RemoveFromRecordCache(int id)
		{
			_recordCache.Remove(id);
		}

		private bool disposed;
		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// The disposed flag makes repeat calls no-ops. The record cache is cleared and released
		/// whether or not disposing is true, including from the finalizer.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if(disposed) return;
			if(_recordCache != null){_recordCache.Clear();_recordCache = null;}
			disposed = true;
		}
		~RecordMatcher()
		{
			Dispose(false);
		}

		#endregion
    }
}
