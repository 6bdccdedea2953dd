/*
 * Drives a record-matching screen that pairs each source record, built from
 * IntegrationManager.TorbeRaData and kept as the keys of allMatches, with zero, one or several
 * candidate RE records. Load must run first. It restores saved selections, builds candidate lists,
 * links spouse and constituent dependencies, confirms saved and quick matches, and then buckets
 * each source record into groupedMatches by match count and grouping mode. The UI picks a bucket
 * with SetCurrentMatchList, then filters and searches it through CurrentMatchList, and confirms,
 * declines or re-targets matches through selectedMatches. MatchSelections, UnconfirmedRecords,
 * MatchConfirmations and ConfirmationNumbers read the resulting state back out.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Dynamic;
using Eltelix.Core.WindowsForms;
using Eltelix.PIA.DataAccess;
using clBLL.nEducation;
using clBLL.nEducation.nSimplifiedWorkflow;
using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.BBInterfaces.BBException;
using clBLL.nCustomTypeManagement;
using clBLL.nDataImport;
using clBLL.nSync;
using clBLL.nUserManagement;
using BelraNor.RE7DataObjects;
using BelraNor.RE7DataObjects.Contracts;
using clEnum.nCommon;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Xml.Serialization;
using Eltelix.PIA.RE7.BBExtensibility;
using Eltelix.PIA.RE7.BBInterfaces.BBControls.BBGridControls;
using ListView = System.Windows.Controls.ListView;
using System.Windows;
using MessageBox = System.Windows.Forms.MessageBox;
using ComboBox = System.Windows.Controls.ComboBox;
using System.Data.SqlTypes;
using System.Web.Services.Description;
using System.Xml.Linq;
using System.Configuration;

namespace BelraNor.Shell.Matching
{
	public class MatchRecordsViewModel : ViewModel
	{
		#region duplicate fields
		/// <summary>
		/// The constructor sets this from the BelraNor_QAMode app setting. Boolean.TryParse leaves
		/// it false when the setting is missing or unparsable. When true, CurrentMatchList shows up
		/// to 200 rows instead of 12.
		/// </summary>
		public bool isQAMode = false;
		/// <summary>
		/// Buckets of source records, keyed by match count type and then by grouping mode. The
		/// constructor creates an empty list for every pair of enum values, so GetMatchCount and
		/// SetCurrentMatchList can index without a missing-key check. Load_SortGroups later swaps
		/// each list for a sorted copy.
		/// </summary>
		private IDictionary<MatchCountType, IDictionary<GroupingMode, IList<SummaryItem>>> groupedMatches;
		/// <summary>
		/// Maps each source SummaryItem to its candidate RE records. Load_InitializeMatches builds
		/// it and LoadConfirmedRecords adds to it. SetExplicitMatch edits these lists in place, so
		/// a list handed out by SelectSummary shows the change.
		/// </summary>
		private IDictionary<SummaryItem, IList<SummaryItem>> allMatches { get; set; }
		/// <summary>
		/// Cache for TotalMatchCount. It is filled on the first read and is not cleared anywhere in
		/// this class.
		/// </summary>
		private int? _totalMatchCount;
		/// <summary>
		/// User IDs of source records whose match was flagged IsQuickMatch while
		/// TrustLinkedRecordsForMatching is on. Load_ConfirmAndSelect confirms them, but AddToGroup
		/// keeps them out of every bucket and MatchSelections leaves them out. RemoveQuickMatch
		/// takes an ID out and puts the record back into a bucket.
		/// </summary>
		private ISet<int> quickMatches { get; set; }
		
		/// <summary>
		/// Set by Load when saved selections were still marked as processing.
		/// </summary>
		public Boolean ErrorInProcessing { get; set; }

		/// <summary>
		/// Each count reads one bucket, so quick matches and records without a GroupingMode are not
		/// included.
		/// </summary>
		public int SingleMatchStudentCount { get { return GetMatchCount(MatchCountType.SingleMatch, GroupingMode.Student); } }
		public int SingleMatchFamilyCount { get { return GetMatchCount(MatchCountType.SingleMatch, GroupingMode.Family); } }
		public int SingleMatchFacultyStaffAlumniCount { get { return GetMatchCount(MatchCountType.SingleMatch, GroupingMode.FacultyStaffAlumni); } }
		public int MultipleMatchStudentCount { get { return GetMatchCount(MatchCountType.MultipleMatch, GroupingMode.Student); } }
		public int MultipleMatchFamilyCount { get { return GetMatchCount(MatchCountType.MultipleMatch, GroupingMode.Family); } }
		public int MultipleMatchFacultyStaffAlumniCount { get { return GetMatchCount(MatchCountType.MultipleMatch, GroupingMode.FacultyStaffAlumni); } }
		public int NoMatchStudentCount { get { return GetMatchCount(MatchCountType.NoMatch, GroupingMode.Student); } }
		public int NoMatchFamilyCount { get { return GetMatchCount(MatchCountType.NoMatch, GroupingMode.Family); } }
		public int NoMatchFacultyStaffAlumniCount { get { return GetMatchCount(MatchCountType.NoMatch, GroupingMode.FacultyStaffAlumni); } }
	
	

		public int TotalMatchCount
		{
			get
			{
				if (!_totalMatchCount.HasValue)
					_totalMatchCount = allMatches.Count();
				return _totalMatchCount.Value;
			}
		}

		/// <summary>
		/// Returns 0 before groupedMatches exists. Otherwise the constructor has already created
		/// every key, so both indexers succeed.
		/// </summary>
		private int GetMatchCount(MatchCountType countType, GroupingMode groupingMode)
		{
			if (groupedMatches == null)
			{
				return 0;
			}
			return groupedMatches[countType][groupingMode].Count;
		}

		public int UnconfirmedSingleMatchCount { get { return GetUnconfirmedMatchCount(MatchCountType.SingleMatch); } }
		public int UnconfirmedMultipleMatchCount { get { return GetUnconfirmedMatchCount(MatchCountType.MultipleMatch); } }
		public int UnconfirmedNoMatchCount { get { return GetUnconfirmedMatchCount(MatchCountType.NoMatch); } }

		/// <summary>
		/// Counts records of one match type across all grouping modes that are unconfirmed, or
		/// confirmed but still waiting on a spouse or constituent dependency.
		/// </summary>
		private int GetUnconfirmedMatchCount(MatchCountType countType)
		{
			if (groupedMatches == null)
			{
				return 0;
			}
			return groupedMatches[countType].SelectMany(v => v.Value).Where(g => !IsConfirmed(g) || g.HasUnfulfilledDependencies).Count();
		}

		/// <summary>
		/// Recomputed on every read from the bucket set by SetCurrentMatchList. It keeps the items
		/// that pass MatchFilterType and, while a search is active, EvaluateSearch. It orders them
		/// by RevisitLater and then LastName, keeps 12 (or 200 in QA mode), and wraps each with its
		/// confirmation state.
		/// </summary>
		public IList<MatchListItem> CurrentMatchList
		{
			get
			{
				// An empty list means no bucket has been chosen yet.
				if (_currentMatchList == null || (this.selectedMatches == null)) { return new List<MatchListItem>(); }
				return _currentMatchList
					.Where(q =>
					{
						var showItem = false;
						switch (MatchFilterType)
						{
							case MatchFilterType.All:
								showItem = true;
								break;
							case MatchFilterType.UnconfirmedMatches:
								showItem = !IsConfirmed(q);
								break;
							// OthersDependent is set by UpdateOthersDependent on a record that
							// some confirmed record lists among its unfulfilled dependencies.
							case MatchFilterType.UnconfirmedSupportingMatches:
								showItem = q.OthersDependent;
								break;
							case MatchFilterType.ConfirmedMatches:
								showItem = IsConfirmed(q);
								break;
							case MatchFilterType.ConfirmedMatchesWithDependencies:
								showItem = q.HasUnfulfilledDependencies;
								break;
						}

						// Search narrows the filtered set. It never widens it.
						return showItem && (!IsSearching || EvaluateSearch(q));
					})
					.OrderBy(q => q.RevisitLater).ThenBy(q => q.LastName).Take(isQAMode ? 200 : 12)
					.Select(q => new MatchListItem(q, IsConfirmed(q)))
					.ToList();
			}
		}

		/// <summary>
		/// Size of the whole bucket before filtering, search and the row cap, so it can be larger
		/// than CurrentMatchList.Count.
		/// </summary>
		public int CurrentMatchListCount
		{
			get
			{
				if (_currentMatchList == null)
					return 0;

				return _currentMatchList.Count;
			}
		}

		/// <summary>
		/// Only raises the change notification. The binding then re-reads the CurrentMatchList
		/// getter, which rebuilds the list.
		/// </summary>
		private void RefreshCurrentMatchList()
		{
			OnPropertyChanged(() => CurrentMatchList);
		}

		/// <summary>
		/// Stores a reference to the bucket list, not a copy, so later AddToGroup calls show up
		/// here. Call it after Load, because Load_SortGroups replaces the lists.
		/// </summary>
		public void SetCurrentMatchList(MatchCountType countType, GroupingMode groupingMode)
		{
			_currentMatchList = groupedMatches[countType][groupingMode];
			RefreshCurrentMatchList();
		}

		/// <summary>
		/// Write-only. It splits the text on spaces. One token goes to FullSearch. Two or three
		/// tokens are read as first, middle and last, unless the first ends in a comma, which marks
		/// it as the last name. Tokens after the third are ignored. For example, "Lee, Ann" gives
		/// last Lee and first Ann, and "Ann B Lee" gives first Ann, middle B and last Lee.
		/// </summary>
		public string SearchValue
		{
			set
			{
				if (!String.IsNullOrWhiteSpace(value))
				{
					IsSearching = true;
					var splitSearchValue = value.Trim().Split(' ');
					if (splitSearchValue.Length == 1)
					{
						FullSearch = splitSearchValue[0].TrimEnd(',').Trim();
						FirstNameSearch = null;
						MiddleNameSearch = null;
						LastNameSearch = null;
					}
					else if (splitSearchValue.Length == 2)
					{
						if (splitSearchValue[0].Last() == ',')
						{
							LastNameSearch = splitSearchValue[0].TrimEnd(',').Trim();
							FirstNameSearch = splitSearchValue[1].Trim();
						}
						else
						{
							FirstNameSearch = splitSearchValue[0].Trim();
							LastNameSearch = splitSearchValue[1].Trim();
						}
						FullSearch = null;
						MiddleNameSearch = null;
					}
					else
					{
						if (splitSearchValue[0].Last() == ',')
						{
							LastNameSearch = splitSearchValue[0].TrimEnd(',').Trim();
							FirstNameSearch = splitSearchValue[1].Trim();
							MiddleNameSearch = splitSearchValue[2].Trim();
						}
						else
						{
							FirstNameSearch = splitSearchValue[0].Trim();
							MiddleNameSearch = splitSearchValue[1].Trim();
							LastNameSearch = splitSearchValue[2].Trim();
						}
						FullSearch = null;
					}
				}
				else
				{
					// Blank input turns searching off but leaves the old terms in place. They are
					// ignored while IsSearching is false.
					IsSearching = false;
				}
				RefreshCurrentMatchList();
			}
		}

		private bool IsSearching { get; set; }

		private string FullSearch { get; set; }

		private string FirstNameSearch { get; set; }

		private string MiddleNameSearch { get; set; }

		private string LastNameSearch { get; set; }

		/// <summary>
		/// FullSearch matches anywhere in Name, or only as a prefix of LookupID. Otherwise each
		/// term that is given must match. The last-name term is also accepted as a prefix of
		/// MiddleName. For example, first "Ann" and last "Lee" match FirstName "Anna" with LastName
		/// "Leeds".
		/// </summary>
		private bool EvaluateSearch(SummaryItem item)
		{
			if (!string.IsNullOrWhiteSpace(FullSearch))
			{
				return item.Name.IndexOf(FullSearch, StringComparison.OrdinalIgnoreCase) >= 0
						|| item.LookupID.IndexOf(FullSearch, StringComparison.OrdinalIgnoreCase) == 0;
			}
			else
			{
				return (String.IsNullOrWhiteSpace(FirstNameSearch) || item.FirstName.IndexOf(FirstNameSearch, StringComparison.OrdinalIgnoreCase) >= 0)
					&& (String.IsNullOrWhiteSpace(LastNameSearch) || item.LastName.IndexOf(LastNameSearch, StringComparison.OrdinalIgnoreCase) >= 0 || item.MiddleName.IndexOf(LastNameSearch, StringComparison.OrdinalIgnoreCase) == 0)
					&& (String.IsNullOrWhiteSpace(MiddleNameSearch) || item.MiddleName.IndexOf(MiddleNameSearch, StringComparison.OrdinalIgnoreCase) >= 0);
			}
		}

		public SummaryItem SelectedSummary
		{
			get { return _selectedSummary; }
			set
			{
				_selectedSummary = value;
				OnPropertyChanged(() => SelectedSummary);
			}
		}

		/// <summary>
		/// Created lazily as an empty list. The setter refreshes the prompt and both button
		/// captions, which depend on how many options there are.
		/// </summary>
		public IList<SummaryItem> SelectedMatchOptions
		{
			get
			{
				if (this.selectedMatchOptions == null)
				{
					this.selectedMatchOptions = new List<SummaryItem>();
				}
				return this.selectedMatchOptions;
			}
			set
			{
				this.selectedMatchOptions = value;
				OnPropertyChanged(() => MatchPrompt);
				OnPropertyChanged(() => ConfirmButtonCaption);
				OnPropertyChanged(() => DeclineButtonCaption);
			}
		}

		/// <summary>
		/// While true, the prompt and buttons switch to the new-person wording even when candidates
		/// exist.
		/// </summary>
		public bool Searching
		{
			get { return _searching; }
			set
			{
				_searching = value;
				OnPropertyChanged(() => MatchPrompt);
				OnPropertyChanged(() => ConfirmButtonCaption);
				OnPropertyChanged(() => DeclineButtonCaption);
				OnPropertyChanged(() => VisitLaterVisibility);
			}
		}

		public string MatchPrompt
		{
			get
			{
				if (SelectedMatchOptions == null || SelectedMatchOptions.Count <= 0 || Searching)
				{
					return "Are you adding a new person?";
				}
				else
				{
					return "Are these the same person?";
				}
			}
		}

		public string ConfirmButtonCaption
		{
			get
			{
				if (SelectedMatchOptions == null || SelectedMatchOptions.Count <= 0 || Searching)
					return "Yes, this is a new person";
				else
					return "Yes, they are";
			}
		}

		/// <summary>
		/// With no options the decline button asks for a match. While searching with options, it
		/// offers to go back to them. Otherwise it declares the records different.
		/// </summary>
		public string DeclineButtonCaption
		{
			get
			{
				if (SelectedMatchOptions == null || SelectedMatchOptions.Count <= 0 || Searching)
				{
					if (selectedMatchOptions.Count == 0)
					{
						return "Nope, there should be a match";
					}
					return "Nope, go back to the matches";
				}
				return "Nope, these are different people";
			}
		}

		/// <summary>
		/// Visit later is hidden when the filtered list has at most one row, because deferring
		/// cannot change the order.
		/// </summary>
		public Visibility VisitLaterVisibility
		{
			get
			{
				if (CurrentMatchList == null || CurrentMatchList.Count() <= 1)
					return Visibility.Collapsed;
				else
					return Visibility.Visible;
			}
		}
		#endregion

		public MatchComparisonMethod MatchComparisonMode { get; set; }

		/// <summary>
		/// Clears the old selection and search state first. The options list is the live list from
		/// allMatches, or a new empty list for an unknown or null selection.
		/// </summary>
		public void SelectSummary(SummaryItem selection)
		{
			ResetSummaries();

			SelectedSummary = selection;
			SelectedMatchOptions = (SelectedSummary != null && allMatches.ContainsKey(SelectedSummary)) ? allMatches[SelectedSummary] : new List<SummaryItem>();
			return;
		}

		/// <summary>
		/// Writes the backing fields directly, so no notifications fire until the property setters
		/// in SelectSummary run. Searching goes through its setter and does notify.
		/// </summary>
		private void ResetSummaries()
		{
			_selectedSummary = null;
			selectedMatchOptions = null;
			Searching = false;
		}

		public MatchFilterType MatchFilterType
		{
			get { return _matchFilterType; }
			set { _matchFilterType = value; RefreshCurrentMatchList(); }
		}
		/// <summary>
		/// Builds a new dictionary on every read. It pairs each filter value with its display
		/// label.
		/// </summary>
		public static Dictionary<MatchFilterType, string> MatchFilterTypes
		{
			get
			{
				return new Dictionary<MatchFilterType, string>()
                {
                    { MatchFilterType.All, "All" },
                    { MatchFilterType.UnconfirmedMatches, "Unconfirmed matches" },
                    { MatchFilterType.UnconfirmedSupportingMatches, "Unconfirmed - dependencies" },
                    { MatchFilterType.ConfirmedMatches, "Confirmed matches" },
                    { MatchFilterType.ConfirmedMatchesWithDependencies, "Confirmed - dependencies" }
                };
			}
		}

		/// <summary>
		/// Confirmed count from selectedMatches subtracted from the cached total of source records.
		/// </summary>
		public int UnconfirmedMatchCount { get { return TotalMatchCount - selectedMatches.ConfirmedCount; } }

		public bool IsConfirmed(SummaryItem item)
		{
			return (item != null) && selectedMatches.IsConfirmed(item);
		}

		/// <summary>
		/// Checks run in this order. First, if match's ImportID is already linked to a different
		/// user ID, for example linked to 9 while source ID is 5, it throws AlreadyLinkedException.
		/// Next, if match is paired with another source that is confirmed, it throws
		/// DuplicateMatchException. If that other source is unconfirmed, the match is reassigned to
		/// this source. Only then is source confirmed and the neighbours' dependency flags
		/// recomputed. A null match means a new record and skips the link check.
		/// </summary>
		private void ConfirmMatch(SummaryItem source, SummaryItem match)
		{
			var currentConfirmationMatch = selectedMatches.GetWHSummary(match);
			int linkedID = 0;
			if ((match != null) && !string.IsNullOrEmpty(match.ImportID) && (IntegrationManager.LinkedUsers.TryGetValue(match.ImportID, out linkedID)) && (linkedID != source.ID))
			{
				throw new AlreadyLinkedException(match);
			}
			if (currentConfirmationMatch != source)
			{
				if (currentConfirmationMatch != null && IsConfirmed(currentConfirmationMatch))
				{
					throw new DuplicateMatchException(currentConfirmationMatch, source, match);
				}
				selectedMatches.Match(source, match);
			}
			selectedMatches.Confirm(source);
			UpdateDependenciesAfterConfirming(source);
		}

		/// <summary>
		/// With forceNewRecord, or with no candidates, the candidate list is emptied and the source
		/// is confirmed with no match. Otherwise it confirms the RE record currently paired with
		/// the selected source.
		/// </summary>
		public void ConfirmCurrentMatch(bool forceNewRecord = false)
		{
			if (forceNewRecord || SelectedMatchOptions.Count == 0)
			{
				SetExplicitMatch(null);
				ConfirmMatch(SelectedSummary, null);
			}
			else
			{
				ConfirmMatch(SelectedSummary, selectedMatches.GetRESummary(SelectedSummary));
			}
			RefreshCurrentMatchList();
		}

		/// <summary>
		/// For a source that is already confirmed, repointing goes through ConfirmMatch, so the
		/// link and duplicate checks and the dependency updates run again. An unconfirmed source is
		/// just paired.
		/// </summary>
		private void SelectMatch(SummaryItem source, SummaryItem match)
		{
			if (IsConfirmed(source))
			{
				ConfirmMatch(source, match);
			}
			else
			{
				selectedMatches.Match(source, match);
			}
		}

		public void SelectMatch(SummaryItem selection)
		{
			SelectMatch(SelectedSummary, selection);
		}

		/// <summary>
		/// Does something only for a confirmed selection: it empties its candidates, unconfirms it
		/// and pairs it with nothing. Returns false for an unconfirmed selection, so the caller can
		/// choose another action.
		/// </summary>
		public bool DeclineCurrentMatch()
		{
			if (IsConfirmed(SelectedSummary))
			{
				SetExplicitMatch(null);
				RefreshCurrentMatchList();
				return true;
			}
			
			return false;
		}
		/// <summary>
		/// SelectedSummary must be a key of allMatches, or the indexer throws KeyNotFoundException.
		/// The candidate list is replaced in place by the single given record, or left empty for
		/// null. Any confirmation is removed before repairing, so dependency flags are recomputed.
		/// </summary>
		public void SetExplicitMatch(SummaryItem match)
		{
			var matches = allMatches[SelectedSummary];
			matches.Clear();
			if (match != null)
				matches.Add(match);
			SelectedMatchOptions = matches;
			if (IsConfirmed(SelectedSummary))
				UnconfirmCurrentMatch();
			selectedMatches.Match(SelectedSummary, match);
		}

		/// <summary>
		/// Unconfirms by the source record, then clears its dependency flag and re-evaluates its
		/// neighbours.
		/// </summary>
		private void UnconfirmCurrentMatch()
		{
			var source = SelectedSummary;
			selectedMatches.UnconfirmByWHRecord(source);
			UpdateDependenciesAfterUnconfirming(source);
		}

		/// <summary>
		/// Works from the RE side. It finds the source paired with RESummary, returns that source
		/// to the buckets if it was a quick match, and then unconfirms.
		/// </summary>
		public void UnconfirmMatch(SummaryItem RESummary)
		{
			var WHSummary = selectedMatches.GetWHSummary(RESummary);
			RemoveQuickMatch(WHSummary);
			selectedMatches.UnconfirmByRERecord(RESummary);
			RefreshCurrentMatchList();
		}

		/// <summary>
		/// The ID has to leave quickMatches before AddToGroup runs, because AddToGroup skips IDs
		/// that are still in the set. The bucket is chosen from the current candidate count.
		/// </summary>
		private void RemoveQuickMatch(SummaryItem WHSummary)
		{
			if (quickMatches.Contains(WHSummary.ID))
			{
				quickMatches.Remove(WHSummary.ID);
				AddToGroup(WHSummary, allMatches[WHSummary].Count());
			}
		}

		/// <summary>
		/// Walks the whole current bucket, not the filtered or capped list. It confirms each
		/// unconfirmed source with its paired RE record and reports progress as it goes. A
		/// MatchingException is collected and the loop carries on. Any other exception stops the
		/// loop.
		/// </summary>
		public IList<MatchingException> ConfirmAllMatches()
		{
			var matchingErrors = new List<MatchingException>();
			if (_currentMatchList != null && _currentMatchList.Any())
			{
				int total = _currentMatchList.Count;
				int current = 0;
				foreach (var WHRecord in _currentMatchList)
				{
					current++;
					if (OnLoadProgress != null)
					{
						OnLoadProgress(this, new IntegrationManagerProgressEventArgs(IntegrationPhase.ConfirmingRecords, current, total, WHRecord.Name));
					}
					if (!IsConfirmed(WHRecord))
					{
						try
						{
							ConfirmMatch(WHRecord, selectedMatches.GetRESummary(WHRecord));
						}
						catch (MatchingException e)
						{
							matchingErrors.Add(e);
						}
					}
				}
				RefreshCurrentMatchList();
			}
			return matchingErrors;
		}

		public SummaryItem GetSelection(SummaryItem WHSource)
		{
			return selectedMatches.GetRESummary(WHSource);
		}

		/// <summary>
		/// Linear scan by ID. Returns null when no key has that ID, and SingleOrDefault throws if
		/// two keys share it.
		/// </summary>
		public SummaryItem GetWHSummaryItem(int id)
		{
			return allMatches.Keys.SingleOrDefault(r => (r.ID == id));
		}

		/// <summary>
		/// Notes whether the searched record was already confirmed to some source before it is made
		/// this selection's only candidate, then reselects to refresh the options and end search
		/// mode. The exceptions are thrown after the new pairing is already in place.
		/// </summary>
		public void SetSearchedRecord(SummaryItem searchedRecord)
		{
			var existingMatch = selectedMatches.GetWHSummary(searchedRecord);
			bool existingConfirmation = (existingMatch != null) && IsConfirmed(existingMatch);
			SetExplicitMatch(searchedRecord);
			SelectSummary(SelectedSummary);
			int linkedID = 0;
			if ((searchedRecord != null) && !string.IsNullOrEmpty(searchedRecord.ImportID) && (IntegrationManager.LinkedUsers.TryGetValue(searchedRecord.ImportID, out linkedID)) && (linkedID != SelectedSummary.ID))
			{
				throw new AlreadyLinkedException(searchedRecord);
			}
			if (existingConfirmation)
			{
				throw new DuplicateMatchException(existingMatch, SelectedSummary, searchedRecord);
			}
		}

		/// <summary>
		/// Confirmed pairings from manual work only, with quick matches left out. A null
		/// RaisersEdgeID marks a source that was confirmed as a new record.
		/// </summary>
		public List<MatchSelection> MatchSelections
		{
			get
			{
				List<MatchSelection> retVal = new List<MatchSelection>();
				foreach (var confirmedRecord in allMatches.Where(q => IsConfirmed(q.Key) && !quickMatches.Contains(q.Key.ID)).ToList())
				{
					var WHRecord = confirmedRecord.Key;
					var RERecord = selectedMatches.GetRESummary(WHRecord);
					retVal.Add(new MatchSelection
					{
						TorbeRaID = WHRecord.ID,
						RaisersEdgeID = (RERecord == null) ? (int?)null : RERecord.ID
					});
				}
				return retVal;
			}
		}

		/// <summary>
		/// Includes confirmed records that still have unfulfilled dependencies as well as plain
		/// unconfirmed ones.
		/// </summary>
		public List<UnconfirmedRecord> UnconfirmedRecords
		{
			get
			{
				List<UnconfirmedRecord> retVal = new List<UnconfirmedRecord>();
				foreach (var unconfirmedRecord in allMatches.Where(q => !IsConfirmed(q.Key) || q.Key.HasUnfulfilledDependencies).ToList())
				{
					var WHRecord = unconfirmedRecord.Key;
					retVal.Add(new UnconfirmedRecord
					{
						TorbeRaID = WHRecord.ID
					});
				}
				return retVal;
			}
		}

		/// <summary>
		/// Confirmed, dependency-free pairings keyed by the underlying source object, quick matches
		/// included. The value is null for new-record confirmations.
		/// </summary>
		public IDictionary<UserExtendedSync, int?> MatchConfirmations
		{
			get
			{
				Dictionary<UserExtendedSync, int?> retVal = new Dictionary<UserExtendedSync, int?>();
				foreach (var confirmedRecord in allMatches.Where(q => !q.Key.HasUnfulfilledDependencies && IsConfirmed(q.Key)))
				{
					var WHRecord = confirmedRecord.Key;
					var RERecord = selectedMatches.GetRESummary(WHRecord);
					retVal.Add(WHRecord.WHSourceObject, (RERecord == null) ? (int?)null : RERecord.ID);
				}
				return retVal;
			}
		}

		/// <summary>
		/// Stamps the current time on the selection. CurrentMatchList orders by this stamp, so
		/// later deferrals sort after earlier ones.
		/// </summary>
		public void MatchLater()
		{
			if (SelectedSummary != null)
			{
				SelectedSummary.RevisitLater = DateTime.Now;
				RefreshCurrentMatchList();
			}
		}

		#region duplicate methods
		/// <summary>
		/// Holds the source-to-RE pairings and the confirmed state of each source. Every
		/// IsConfirmed check reads it.
		/// </summary>
		MatchDictionary selectedMatches = new MatchDictionary();

		/// <summary>
		/// Pre-creates every bucket so that bucket lookups never miss.
		/// </summary>
		public MatchRecordsViewModel()
		{
			Boolean.TryParse(ConfigurationManager.AppSettings["BelraNor_QAMode"], out this.isQAMode);
			quickMatches = new HashSet<int>();
			groupedMatches = new Dictionary<MatchCountType, IDictionary<GroupingMode, IList<SummaryItem>>>();
			foreach (MatchCountType countType in Enum.GetValues(typeof(MatchCountType)).Cast<MatchCountType>())
			{
				groupedMatches[countType] = new Dictionary<GroupingMode, IList<SummaryItem>>();
				foreach (GroupingMode groupingMode in Enum.GetValues(typeof(GroupingMode)).Cast<GroupingMode>())
				{
					groupedMatches[countType][groupingMode] = new List<SummaryItem>();
				}
			}
		}
		/// <summary>
		/// Raised once per record by the load steps and by ConfirmAllMatches, with the phase,
		/// position and record name.
		/// </summary>
		public EventHandler<IntegrationManagerProgressEventArgs> OnLoadProgress;
		/// <summary>
		/// The order of steps matters. Candidate lists must exist before saved records are added.
		/// All keys must be present before LoadDependencies resolves relations through
		/// GetWHSummaryItem. Dependencies must be linked before confirmations compute their flags.
		/// Buckets are filled during confirmation and sorted last.
		/// </summary>
		internal void Load(RecordMatcher recordMatcher)
		{
			#region handle error in processing
			// A ProcessingMatches flag still set at load means an earlier processing pass did not
			// clear it. Selections without an RE ID are dropped, the flag is cleared and saved,
			// and ErrorInProcessing is raised.
			if (PluginMain.MatchSelections.ProcessingMatches)
			{
				foreach (var matchSelection in PluginMain.MatchSelections.SelectionList.Where(q => !q.RaisersEdgeID.HasValue).ToList())
				{
					PluginMain.MatchSelections.SelectionList.Remove(matchSelection);
				}
				PluginMain.MatchSelections.ProcessingMatches = false;
				PluginMain.MatchSelections.Save(PluginMain.SessionContext);
				ErrorInProcessing = true;
			}
			#endregion

			var matchSelections = PluginMain.MatchSelections.LoadSelections();
			// Splits the source data by whether each user_id has a saved selection. GroupBy gives
			// at most two groups, and the null-coalescing fallbacks cover the case where either
			// group is empty.
			var groupedConfirmationRecords = IntegrationManager.TorbeRaData.GroupBy(q => matchSelections.ContainsKey(q.user_id.Value));
			var confirmedRecords = groupedConfirmationRecords.Where(q => q.Key).Select(q => q.ToList()).FirstOrDefault() ?? new List<UserExtendedSync>();
			var unconfirmedRecords = groupedConfirmationRecords.Where(q => !q.Key).Select(q => q.ToList()).FirstOrDefault() ?? new List<UserExtendedSync>();

			// Only sources without a saved selection go through the matcher here.
			var matches = recordMatcher.FindSummaryMatches(unconfirmedRecords);
			if (PluginMain.ConnectionSettings.TrustLinkedRecordsForMatching)
			{
				quickMatches = new HashSet<int>(matches.Where(q => q.Value.IsQuickMatch).Select(q => q.Key.user_id.Value));
			}

			Load_InitializeMatches(matches);
			LoadConfirmedRecords(confirmedRecords, matchSelections, recordMatcher);
			LoadDependencies();
			// Selections are read again after LoadConfirmedRecords has removed any entries it
			// could not load and saved the result.
			Load_ConfirmAndSelect(new HashSet<int>(PluginMain.MatchSelections.LoadSelections().Keys));
			Load_SortGroups();
		}

		/// <summary>
		/// Replaces allMatches with one new SummaryItem per matched record, mapped to that record's
		/// candidate list.
		/// </summary>
		internal void Load_InitializeMatches(IDictionary<UserExtendedSync, SummaryMatchResult> matches)
		{
			this.allMatches = matches
					.ToDictionary(q => new SummaryItem(q.Key), q => q.Value.Matches);
		}

		/// <summary>
		/// Sets a flag that LoadConfirmedRecords and Load_ConfirmAndSelect check after each record.
		/// </summary>
		public void CancelLoad()
		{
			this.cancelLoad = true;
		}

		/// <summary>
		/// For each saved source, a stored RE ID loads that record as the single candidate, while a
		/// null RE ID stores an empty list meaning a new record. If loading fails, the error is
		/// logged, the saved selection is dropped, and the matcher's fresh candidates are used
		/// instead. Cancelling stops the loop, but the selections are still saved.
		/// </summary>
		private void LoadConfirmedRecords(IList<UserExtendedSync> confirmedRecords, IDictionary<int, int?> matchSelections, RecordMatcher recordMatcher)
		{
			int total = confirmedRecords.Count();
			int current = 0;
			foreach (var record in confirmedRecords)
			{
				var summaryItem = new SummaryItem(record);
				current++;
				if (OnLoadProgress != null)
				{
					OnLoadProgress(this, new IntegrationManagerProgressEventArgs(IntegrationPhase.LoadingSavedMatches, current, total, summaryItem.Name));
				}
				try
				{
					if (matchSelections[record.user_id.Value] != null)
					{
						var recordObject = ViewRecord.LoadRecord(PluginMain.SessionContext, matchSelections[record.user_id.Value].Value, PluginMain.FieldFormatter);
						allMatches[summaryItem] = new List<SummaryItem> { new SummaryItem(recordObject) };
					}
					else
					{
						allMatches[summaryItem] = new List<SummaryItem>();
					}
				}
				catch (Exception ex)
				{
					CommonLog.LogEvent(string.Format("Error loading previously matched record for {0}", summaryItem.Name), ex);
					var selection = PluginMain.MatchSelections.SelectionList.Where(q => q.TorbeRaID == record.user_id.Value).FirstOrDefault();
					if (selection != null)
					{
						PluginMain.MatchSelections.SelectionList.Remove(selection);
					}
					allMatches[summaryItem] = recordMatcher.FindSummaryMatches(record).Matches;
				}
				if (cancelLoad)
				{
					break;
				}
			}
			PluginMain.MatchSelections.Save(PluginMain.SessionContext);
		}

		/// <summary>
		/// Confirms saved and quick-matched sources with their first candidate. Every other source
		/// is just paired. When a confirmation conflicts, the source stays paired but unconfirmed,
		/// and the conflict is noted. After the loop, the noted RE records are unconfirmed and the
		/// other sources in the conflict lose quick-match status. Cancelling returns before this
		/// cleanup.
		/// </summary>
		internal void Load_ConfirmAndSelect(ISet<int> savedSelections)
		{
			int total = allMatches.Count;
			int current = 0;
			HashSet<SummaryItem> confirmationsToRemove = new HashSet<SummaryItem>();
			HashSet<SummaryItem> unconfirmationsToRemove = new HashSet<SummaryItem>();
			foreach (var match in allMatches)
			{
				SummaryItem WHSummaryItem = match.Key;
				IList<SummaryItem> possibleMatches = match.Value;
				int matchCount = match.Value.Count();
				current++;
				if (OnLoadProgress != null)
				{
					OnLoadProgress(this, new IntegrationManagerProgressEventArgs(IntegrationPhase.LoadingDependencies, current, total, WHSummaryItem.Name));
				}
				// matchCount was taken before confirming, so the bucket reflects the original
				// number of candidates.
				if (savedSelections.Contains(WHSummaryItem.ID) || quickMatches.Contains(WHSummaryItem.ID))
				{
					try
					{
						ConfirmMatch(WHSummaryItem, possibleMatches.FirstOrDefault());
					}
					catch (DuplicateMatchException e)
					{
						confirmationsToRemove.Add(e.CurrentWHRecord);
						unconfirmationsToRemove.Add(e.RERecord);
						selectedMatches.Match(WHSummaryItem, possibleMatches.FirstOrDefault());
					}
					catch (AlreadyLinkedException e)
					{
						unconfirmationsToRemove.Add(e.RERecord);
						selectedMatches.Match(WHSummaryItem, possibleMatches.FirstOrDefault());
					}
				}
				else
				{
					selectedMatches.Match(WHSummaryItem, possibleMatches.FirstOrDefault());
				}
				AddToGroup(WHSummaryItem, matchCount);
				if (cancelLoad)
				{
					return;
				}
			}
			foreach (var r in unconfirmationsToRemove)
			{
				UnconfirmMatch(r);
			}
			foreach (var r in confirmationsToRemove)
			{
				RemoveQuickMatch(r);
			}
		}

		/// <summary>
		/// Chooses the bucket from the candidate count: 0 gives NoMatch, 1 gives SingleMatch, and
		/// any higher count gives MultipleMatch, so 3 candidates give MultipleMatch. Records
		/// without a GroupingMode, or still in quickMatches, are kept out of every bucket and their
		/// MatchCountType is left unchanged.
		/// </summary>
		private void AddToGroup(SummaryItem WHSummaryItem, int REItemCount)
		{
			MatchCountType matchCountType;
			switch (REItemCount)
			{
				case 0:
					matchCountType = MatchCountType.NoMatch;
					break;
				case 1:
					matchCountType = MatchCountType.SingleMatch;
					break;
				default:
					matchCountType = MatchCountType.MultipleMatch;
					break;
			}
			if (WHSummaryItem.GroupingMode.HasValue && !quickMatches.Contains(WHSummaryItem.ID))
			{
				groupedMatches[matchCountType][WHSummaryItem.GroupingMode.Value].Add(WHSummaryItem);
				WHSummaryItem.MatchCountType = matchCountType;
			}
		}

		/// <summary>
		/// Iterates by index rather than with foreach because it assigns into the dictionaries
		/// being walked. In .NET Framework, setting a Dictionary value during enumeration makes the
		/// enumerator throw.
		/// </summary>
		private void Load_SortGroups()
		{
			for (int i = 0; i < groupedMatches.Count; i++)
			{
				var countGroup = groupedMatches.ElementAt(i);
				for (int j = 0; j < countGroup.Value.Count; j++)
				{
					var group = countGroup.Value.ElementAt(j);
					groupedMatches[countGroup.Key][group.Key] = group.Value
						.OrderBy(q => q.LastName).ThenBy(q => q.FirstName)
						.ToList();
				}
			}
		}
		/// <summary>
		/// Links each source's first spouse relation in both directions. A source that need not be
		/// a constituent then gets constituent dependencies on every related loaded record, typed
		/// by whether that record should be a constituent. These are skipped when the source
		/// relates to an outside vendor record, not in the source data, that is already a
		/// constituent. Dependencies go on the source and dependents on the related record.
		/// </summary>
		private void LoadDependencies()
		{
			foreach (var matchedRecord in allMatches.Keys)
			{
				var user = matchedRecord.WHSourceObject;
				if (user.RelationshipList.Any())
				{
					var spouseRelation = user.RelationshipList.FirstOrDefault(r => r.IsSpouse());
					if (spouseRelation != null)
					{
						var spouseSummaryItem = GetWHSummaryItem(spouseRelation.GetRelationId());
						if (spouseSummaryItem != null)
						{
							matchedRecord.MatchingDependencies.Add(new MatchingDependency { Record = spouseSummaryItem, DependencyType = MatchingDependencyType.Spouse });
							spouseSummaryItem.MatchingDependents.Add(new MatchingDependency { Record = matchedRecord, DependencyType = MatchingDependencyType.Spouse });
						}
					}
					if (!matchedRecord.ShouldUserBeConstituent)
					{
						//Third party records this user *may* have a relationship with as constituents.  If there is a relationship set for this record, don't look for one of these.
						var hasMayBeConstituentRelationship = false;
						foreach (var relation in user.RelationshipList)
						{
							var possibleVendorID = relation.RelatedUserVendorId;
							if (!String.IsNullOrEmpty(possibleVendorID))
							{
								var possibleVendorRelationID = relation.GetRelationId();
								RecordConstituency recordConstituency = null;
								if (!IntegrationManager.TorbeRaData.Any(w => possibleVendorRelationID == w.user_id.Value) && IntegrationManager.RecordConstituencies.TryGetValue(possibleVendorID, out recordConstituency))
								{
									if (recordConstituency.IsConstituent)
									{
										hasMayBeConstituentRelationship = true;
										break;
									}
								}
							}
						}
						if (!hasMayBeConstituentRelationship)
						{
							foreach (var relation in user.RelationshipList)
							{
								var relationID = relation.GetRelationId();
								var summaryItem = GetWHSummaryItem(relationID);
								if (summaryItem != null)
								{
									var dependencyType = summaryItem.ShouldUserBeConstituent ? MatchingDependencyType.ShouldBeConstituent : MatchingDependencyType.MayBeConstituent;
									matchedRecord.MatchingDependencies.Add(new MatchingDependency { Record = summaryItem, DependencyType = dependencyType });
									summaryItem.MatchingDependents.Add(new MatchingDependency { Record = matchedRecord, DependencyType = dependencyType });
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns null, not an empty list, when nothing is unfulfilled. Callers test for null to
		/// set HasUnfulfilledDependencies.
		/// </summary>
		public List<MatchingDependency> GetUnfulfilledDependencies(SummaryItem summaryItem)
		{
			List<MatchingDependency> unfulfilled = null;
			MatchingDependency spouse = GetUnfulfilledSpouseDependency(summaryItem);
			if (spouse != null)
				unfulfilled = new List<MatchingDependency> { spouse };

			List<MatchingDependency> constituents = GetUnfulfilledConstituentDependencies(summaryItem);
			if (constituents != null)
			{
				if (unfulfilled == null)
					unfulfilled = new List<MatchingDependency>();
				unfulfilled.AddRange(constituents);
			}

			return unfulfilled;
		}

		/// <summary>
		/// Applies only to confirmed records. LoadDependencies adds at most one spouse dependency
		/// per record, so SingleOrDefault finds one or none. The dependency counts as unfulfilled
		/// until the spouse is confirmed.
		/// </summary>
		public MatchingDependency GetUnfulfilledSpouseDependency(SummaryItem summaryItem)
		{
			if (IsConfirmed(summaryItem))
			{
				var spouse = summaryItem.MatchingDependencies.SingleOrDefault(m => m.DependencyType == MatchingDependencyType.Spouse);
				if (spouse != null && !IsConfirmed(spouse.Record))
					return spouse;
			}
			return null;
		}

		/// <summary>
		/// Applies only when the record is confirmed as a new record and no may-be-constituent
		/// relation is confirmed to a constituent RE record. For example, with two
		/// ShouldBeConstituent relations both unconfirmed, both are returned, and confirming either
		/// one satisfies the rule.
		/// </summary>
		public List<MatchingDependency> GetUnfulfilledConstituentDependencies(SummaryItem summaryItem)
		{
			if (IsConfirmed(summaryItem) && GetSelection(summaryItem) == null && !MayBeConstituentConfirmationFound(summaryItem))
			{
				var constituents = summaryItem.MatchingDependencies.Where(m => m.DependencyType == MatchingDependencyType.ShouldBeConstituent).ToList();
				if (constituents.Any() && (!constituents.Any(s => IsConfirmed(s.Record))))
				{
					return constituents;
				}
			}
			return null;
		}

		/// <summary>
		/// Looks for a may-be-constituent relation whose confirmed RE record has an ImportID that
		/// RecordConstituencies marks as a constituent.
		/// </summary>
		private bool MayBeConstituentConfirmationFound(SummaryItem summaryItem)
		{
			foreach (var mayBeConstituent in summaryItem.MatchingDependencies.Where(m => m.DependencyType == MatchingDependencyType.MayBeConstituent))
			{
				if (IsConfirmed(mayBeConstituent.Record))
				{
					var mayBeConstituentConfirmedRecord = GetSelection(mayBeConstituent.Record);
					if ((mayBeConstituentConfirmedRecord != null) && !String.IsNullOrEmpty(mayBeConstituentConfirmedRecord.ImportID))
					{
						RecordConstituency recordConstituency = null;
						if (IntegrationManager.RecordConstituencies.TryGetValue(mayBeConstituentConfirmedRecord.ImportID, out recordConstituency))
						{
							if (recordConstituency.IsConstituent)
							{
								return true;
							}
						}
					}
				}
			}
			return false;
		}
		/// <summary>
		/// Splits records into dependency-free confirmations and records with unfulfilled
		/// dependencies, and separates quick matches from manual ones. The two dependency counts do
		/// not test IsConfirmed themselves.
		/// </summary>
		public MatchConfirmationTotals ConfirmationNumbers()
		{
			return new MatchConfirmationTotals
			{
				DataShuttleDependencyFree = allMatches.Where(a => !a.Key.HasUnfulfilledDependencies && IsConfirmed(a.Key) && quickMatches.Contains(a.Key.ID)).Count(),
				ManuallyConfirmedDependencyFree = allMatches.Where(a => !a.Key.HasUnfulfilledDependencies && IsConfirmed(a.Key) && !quickMatches.Contains(a.Key.ID)).Count(),
				Unconfirmed = allMatches.Where(a => !IsConfirmed(a.Key)).Count(),
				DataShuttleDependencies = allMatches.Where(a => a.Key.HasUnfulfilledDependencies && quickMatches.Contains(a.Key.ID)).Count(),
				ManuallyConfirmedDependencies = allMatches.Where(a => a.Key.HasUnfulfilledDependencies && !quickMatches.Contains(a.Key.ID)).Count()
			};
		}
		/// <summary>
		/// A record that has just been confirmed is no longer something others wait on. Its own
		/// dependency flag is recomputed and then its neighbours are updated.
		/// </summary>
		private void UpdateDependenciesAfterConfirming(SummaryItem summaryItem)
		{
			summaryItem.OthersDependent = false;
			summaryItem.HasUnfulfilledDependencies = GetUnfulfilledDependencies(summaryItem) != null;
			UpdateDependencies(summaryItem);
		}

		private void UpdateDependenciesAfterUnconfirming(SummaryItem summaryItem)
		{
			summaryItem.HasUnfulfilledDependencies = false;
			UpdateDependencies(summaryItem);
		}

		/// <summary>
		/// Propagates in both directions. Unconfirmed records this one depends on re-check
		/// OthersDependent. Confirmed records that depend on this one recompute their flag, and
		/// their unconfirmed dependencies re-check too. For example, confirming record A as new
		/// with an unconfirmed spouse B flags A and marks B. Confirming B then clears A's flag
		/// through B's dependents.
		/// </summary>
		private void UpdateDependencies(SummaryItem summaryItem)
		{
			foreach (var unconfirmed in summaryItem.MatchingDependencies.Select(m => m.Record).Where(m => !IsConfirmed(m)))
			{
				UpdateOthersDependent(unconfirmed);
			}
			foreach (var confirmedDependent in summaryItem.MatchingDependents.Select(m => m.Record).Where(m => IsConfirmed(m)))
			{
				confirmedDependent.HasUnfulfilledDependencies = GetUnfulfilledDependencies(confirmedDependent) != null;
				foreach (var unconfirmedDependency in confirmedDependent.MatchingDependencies.Select(m => m.Record).Where(m => !IsConfirmed(m)))
				{
					UpdateOthersDependent(unconfirmedDependency);
				}
			}
		}

		/// <summary>
		/// Set to true when any record depending on this one lists it among its unfulfilled
		/// dependencies. Reset first so that a dependency which has since been fulfilled clears the
		/// flag.
		/// </summary>
		private void UpdateOthersDependent(SummaryItem summaryItem)
		{
			summaryItem.OthersDependent = false;
			foreach (var confirmationRecord in summaryItem.MatchingDependents.Select(m => m.Record))
			{
				var unconfirmedDependencies = GetUnfulfilledDependencies(confirmationRecord);
				if (unconfirmedDependencies != null)
				{
					if (unconfirmedDependencies.Any(u => u.Record == summaryItem))
					{
						summaryItem.OthersDependent = true;
						break;
					}
				}
			}
		}
		#endregion

		#region duplicate fields
		/// <summary>
		/// Points at one bucket list of groupedMatches, or null before SetCurrentMatchList.
		/// </summary>
		private IList<SummaryItem> _currentMatchList;
		private SummaryItem _selectedSummary;
		private IList<SummaryItem> selectedMatchOptions;
		private bool _searching = false;
		private MatchFilterType _matchFilterType = MatchFilterType.All;
		/// <summary>
		/// Set by CancelLoad and checked after each record during load.
		/// </summary>
		private bool cancelLoad = false;
		#endregion
	}
}
