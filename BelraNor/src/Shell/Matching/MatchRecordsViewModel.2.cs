/*
 * Drives the record-matching screen, pairing each source user with one candidate record and
 * tracking whether that pairing is confirmed. Load splits the users by whether they have a saved
 * selection and asks the RecordMatcher for candidates for those without one. It then builds the
 * allMatches map, links related records with dependency edges, confirms saved and quick matches,
 * and files every other record into a grid of groups by candidate count and grouping mode. The UI
 * reads counts, a filtered and searched current list, and prompt captions, and calls confirm,
 * decline and search methods that update the selectedMatches store and the dependency flags.
 * MatchSelections, UnconfirmedRecords and MatchConfirmations report the results.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Windows;
using BelraNor.RE7DataObjects;
using BelraNor.Shell.Matching;
using clBLL.nSync;
using clBLL.nUserManagement;

namespace BelraNor.Shell.Matching
{
    public partial class MatchRecordsViewModel : ViewModel
    {
        #region fields

        /// <summary>
        /// The constructor reads this app setting with bool.TryParse, so a missing or unparsable
        /// value leaves QA mode off. In QA mode CurrentMatchList shows up to 200 rows instead of
        /// 12.
        /// </summary>
        private const string QAModeKey = "BelraNor_QAMode";
        private const int QAModeRowLimit = 200;
        private const int DefaultRowLimit = 12;

        /// <summary>
        /// MatchPrompt and the two button caption properties choose among these captions. The match
        /// wording applies only when the selected record has candidate options and no search is in
        /// progress.
        /// </summary>
        private const string ConfirmMatchCaption = "Are these the same person?";
        private const string ConfirmNoMatchCaption = "Are you adding a new person?";
        private const string ConfirmButtonMatchCaption = "Yes, they are";
        private const string ConfirmButtonNoMatchCaption = "Yes, this is a new person";
        private const string DeclineButtonMatchCaption = "Nope, these are different people";
        private const string DeclineButtonInvalidMatchCaption = "Nope, there should be a match";
        private const string DeclineButtonNoMatchCaption = "Nope, go back to the matches";

        /// <summary>
        /// This is a field rather than a property because the constructor passes it as an out
        /// argument to bool.TryParse.
        /// </summary>
        public bool isQAMode;
        /// <summary>
        /// A two-level grid of count type, then grouping mode, then list of records. The
        /// constructor creates an empty list for every enum combination, so the indexers in
        /// GetMatchCount and SetCurrentMatchList find every key. Load_SortGroups later replaces
        /// each list with a sorted copy.
        /// </summary>
        private IDictionary<MatchCountType, IDictionary<GroupingMode, IList<SummaryItem>>> groupedMatches;
        /// <summary>
        /// Holds the same list object as one cell of groupedMatches, so records that AddToGroup
        /// later adds to that cell also show up here.
        /// </summary>
        private IList<SummaryItem> _currentMatchList;
        private SummaryItem _selectedSummary;
        /// <summary>
        /// SelectSummary usually sets this to the candidate list stored in allMatches, so
        /// SetExplicitMatch's Clear and Add change both at once.
        /// </summary>
        private IList<SummaryItem> selectedMatchOptions;
        private bool _searching;
        private MatchFilterType _matchFilterType;
        /// <summary>
        /// Invoked with a phase, the running count, the total and the record name, once per record
        /// in Load_ConfirmAndSelect and in ConfirmAllMatches. Both places skip it when it is null.
        /// </summary>
        public EventHandler<IntegrationManagerProgressEventArgs> OnLoadProgress;
        /// <summary>
        /// Set by CancelLoad. Load_ConfirmAndSelect checks it after each record is grouped and
        /// returns early, which skips the remaining records and the cleanup of already-linked and
        /// duplicate matches.
        /// </summary>
        private bool cancelLoad;

        #endregion

        #region summary item count and grouping properties

        /// <summary>
        /// Maps each source user's summary to its candidate list. Load_InitializeMatches fills it,
        /// and most of the members below require it to have been loaded.
        /// </summary>
        private IDictionary<SummaryItem, IList<SummaryItem>> allMatches { get; set; }
        /// <summary>
        /// IDs of source users whose candidate counted as a quick match while linked records were
        /// trusted. Load_ConfirmAndSelect confirms these users. AddToGroup keeps them out of the
        /// review groups and MatchSelections leaves them out, until RemoveQuickMatch takes the ID
        /// out.
        /// </summary>
        private ISet<int> quickMatches { get; set; }

        /// <summary>
        /// Load sets this when the saved selections were still flagged as being processed.
        /// </summary>
        public bool ErrorInProcessing { get; set; }

        /// <summary>
        /// Each of the nine count properties returns the size of one grid cell. For example, three
        /// family records with no candidates give NoMatchFamilyCount 3.
        /// </summary>
        public int SingleMatchStudentCount
        {
            get { return GetMatchCount(MatchCountType.SingleMatch, GroupingMode.Student); }
        }

        public int SingleMatchFamilyCount
        {
            get { return GetMatchCount(MatchCountType.SingleMatch, GroupingMode.Family); }
        }

        public int SingleMatchFacultyStaffAlumniCount
        {
            get { return GetMatchCount(MatchCountType.SingleMatch, GroupingMode.FacultyStaffAlumni); }
        }

        public int MultipleMatchStudentCount
        {
            get { return GetMatchCount(MatchCountType.MultipleMatch, GroupingMode.Student); }
        }

        public int MultipleMatchFamilyCount
        {
            get { return GetMatchCount(MatchCountType.MultipleMatch, GroupingMode.Family); }
        }

        public int MultipleMatchFacultyStaffAlumniCount
        {
            get { return GetMatchCount(MatchCountType.MultipleMatch, GroupingMode.FacultyStaffAlumni); }
        }

        public int NoMatchStudentCount
        {
            get { return GetMatchCount(MatchCountType.NoMatch, GroupingMode.Student); }
        }

        public int NoMatchFamilyCount
        {
            get { return GetMatchCount(MatchCountType.NoMatch, GroupingMode.Family); }
        }

        public int NoMatchFacultyStaffAlumniCount
        {
            get { return GetMatchCount(MatchCountType.NoMatch, GroupingMode.FacultyStaffAlumni); }
        }

        /// <summary>
        /// The count is taken on the first read and then reused. It needs allMatches to be loaded
        /// first, and later changes to allMatches do not update it.
        /// </summary>
        private int? _totalMatchCount = null;
        public int TotalMatchCount
        {
            get
            {
                if (!_totalMatchCount.HasValue)
                {
                    _totalMatchCount = allMatches.Count();
                }
                return _totalMatchCount.Value;
            }
        }

        /// <summary>
        /// Returns 0 only while the grid is null. After the constructor has run, every cell exists
        /// and an unfilled cell counts as 0.
        /// </summary>
        private int GetMatchCount(MatchCountType countType, GroupingMode groupingMode)
        {
            if (groupedMatches == null)
            {
                return 0;
            }
            return groupedMatches[countType][groupingMode].Count();
        }

        public int UnconfirmedSingleMatchCount
        {
            get { return GetUnconfirmedMatchCount(MatchCountType.SingleMatch); }
        }

        public int UnconfirmedMultipleMatchCount
        {
            get { return GetUnconfirmedMatchCount(MatchCountType.MultipleMatch); }
        }

        public int UnconfirmedNoMatchCount
        {
            get { return GetUnconfirmedMatchCount(MatchCountType.NoMatch); }
        }

        /// <summary>
        /// Merges the three grouping-mode lists of one count type and counts the records that are
        /// unconfirmed or confirmed with unfulfilled dependencies. For example, with three
        /// single-match students (one confirmed and clean, one confirmed with dependencies, one
        /// unconfirmed) the count is 2. Quick matches are not in the grid, so they are never
        /// counted.
        /// </summary>
        private int GetUnconfirmedMatchCount(MatchCountType countType)
        {
            if (groupedMatches == null)
            {
                return 0;
            }
            return groupedMatches[countType].SelectMany(v => v.Value)
                .Where(g => !IsConfirmed(g) || g.HasUnfulfilledDependencies).Count();
        }

        #endregion

        #region match management properties

        /// <summary>
        /// Builds a new list on every read. It keeps the current group's records that pass the
        /// filter and, while searching, EvaluateSearch, then sorts them by RevisitLater and then
        /// LastName. It takes at most the row limit and wraps each record with its confirmed state.
        /// An enum value with no case leaves evaluateFilter false, so that filter shows nothing.
        /// </summary>
        public IList<MatchListItem> CurrentMatchList
        {
            get
            {
                if (_currentMatchList == null || selectedMatches == null)
                {
                    return new List<MatchListItem>();
                }
                return _currentMatchList
                    .Where(q =>
                    {
                        bool evaluateFilter = false;
                        switch (this.MatchFilterType)
                        {
                            case MatchFilterType.All:
                                evaluateFilter = true;
                                break;
                            case MatchFilterType.UnconfirmedMatches:
                                evaluateFilter = !IsConfirmed(q);
                                break;
                            case MatchFilterType.UnconfirmedSupportingMatches:
                                evaluateFilter = q.OthersDependent;
                                break;
                            case MatchFilterType.ConfirmedMatches:
                                evaluateFilter = IsConfirmed(q);
                                break;
                            case MatchFilterType.ConfirmedMatchesWithDependencies:
                                evaluateFilter = q.HasUnfulfilledDependencies;
                                break;
                        }
                        // The row limit is applied after filtering and sorting. Records stamped by
                        // MatchLater are ordered by the time they were stamped, so the most
                        // recently deferred of them comes last.
                        return evaluateFilter && (!this.IsSearching || this.EvaluateSearch(q));
                    })
                    .OrderBy(q => q.RevisitLater)
                    .ThenBy(q => q.LastName)
                    .Take(isQAMode ? QAModeRowLimit : DefaultRowLimit)
                    .Select(q => new MatchListItem(q, IsConfirmed(q)))
                    .ToList();
            }
        }

        /// <summary>
        /// Counts the whole current group, ignoring the filter, the search and the row limit
        /// applied by CurrentMatchList.
        /// </summary>
        public int CurrentMatchListCount
        {
            get
            {
                if (_currentMatchList == null)
                {
                    return 0;
                }
                return _currentMatchList.Count;
            }
        }

        /// <summary>
        /// Raising the change notification makes bindings read the getter again, which rebuilds the
        /// filtered list.
        /// </summary>
        private void RefreshCurrentMatchList()
        {
            OnPropertyChanged<IList<MatchListItem>>(() => this.CurrentMatchList);
        }

        /// <summary>
        /// Shares the grid's list object rather than copying it. Call it after Load, because
        /// Load_SortGroups swaps in new list objects.
        /// </summary>
        public void SetCurrentMatchList(MatchCountType countType, GroupingMode groupingMode)
        {
            _currentMatchList = groupedMatches[countType][groupingMode];
            RefreshCurrentMatchList();
        }

        /// <summary>
        /// Write-only. The text is trimmed and split on single spaces. "smith" becomes a full
        /// search. "Smith, John" sets last Smith and first John, and "John Smith" sets first John
        /// and last Smith. "Smith, John Q" and "John Q Smith" both set first John, middle Q and
        /// last Smith. Words beyond the third are ignored. Double spaces give empty parts, which
        /// EvaluateSearch skips as blank. Blank text turns searching off. Every path refreshes the
        /// list.
        /// </summary>
        public string SearchValue
        {
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    IsSearching = true;
                    string[] searchValues = value.Trim().Split(' ');
                    if (searchValues.Length == 1)
                    {
                        FullSearch = searchValues[0].TrimEnd(',').Trim();
                        FirstNameSearch = null;
                        MiddleNameSearch = null;
                        LastNameSearch = null;
                    }
                    else if (searchValues.Length == 2)
                    {
                        // The first part cannot be empty here, because the text was trimmed before
                        // the split, so Last() always has a character to read.
                        if (searchValues[0].Last() == ',')
                        {
                            LastNameSearch = searchValues[0].TrimEnd(',').Trim();
                            FirstNameSearch = searchValues[1].Trim();
                        }
                        else
                        {
                            FirstNameSearch = searchValues[0].Trim();
                            LastNameSearch = searchValues[1].Trim();
                        }
                        FullSearch = null;
                        MiddleNameSearch = null;
                    }
                    else
                    {
                        if (searchValues[0].Last() == ',')
                        {
                            LastNameSearch = searchValues[0].TrimEnd(',').Trim();
                            FirstNameSearch = searchValues[1].Trim();
                            MiddleNameSearch = searchValues[2].Trim();
                        }
                        else
                        {
                            FirstNameSearch = searchValues[0].Trim();
                            MiddleNameSearch = searchValues[1].Trim();
                            LastNameSearch = searchValues[2].Trim();
                        }
                        FullSearch = null;
                    }
                }
                else
                {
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
        /// A full-search term matches a Name that contains it anywhere, or a LookupID that starts
        /// with it. Otherwise every non-blank part must match: the first name is contained in
        /// FirstName, and the middle name is contained in MiddleName. The last-name term matches if
        /// LastName contains it or MiddleName starts with it, so "John Ann" finds John with middle
        /// name Ann. All comparisons ignore case.
        /// </summary>
        private bool EvaluateSearch(SummaryItem item)
        {
            if (!string.IsNullOrWhiteSpace(FullSearch))
            {
                return item.Name.IndexOf(FullSearch, StringComparison.OrdinalIgnoreCase) >= 0
                    || item.LookupID.IndexOf(FullSearch, StringComparison.OrdinalIgnoreCase) == 0;
            }
            bool foundFirstName = string.IsNullOrWhiteSpace(FirstNameSearch) || item.FirstName.IndexOf(FirstNameSearch, StringComparison.OrdinalIgnoreCase) >= 0;
            bool foundLastName = foundFirstName && (string.IsNullOrWhiteSpace(LastNameSearch) || item.LastName.IndexOf(LastNameSearch, StringComparison.OrdinalIgnoreCase) >= 0 || item.MiddleName.IndexOf(LastNameSearch, StringComparison.OrdinalIgnoreCase) == 0);
            return foundLastName && (string.IsNullOrWhiteSpace(MiddleNameSearch) || item.MiddleName.IndexOf(MiddleNameSearch, StringComparison.OrdinalIgnoreCase) >= 0);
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
        /// The getter creates an empty list on demand, so callers can read Count before any
        /// selection. The setter notifies the three captions, which depend on this list.
        /// </summary>
        public IList<SummaryItem> SelectedMatchOptions
        {
            get
            {
                if (selectedMatchOptions == null)
                {
                    selectedMatchOptions = new List<SummaryItem>();
                }
                return selectedMatchOptions;
            }
            set
            {
                selectedMatchOptions = value;
                OnPropertyChanged(() => MatchPrompt);
                OnPropertyChanged(() => ConfirmButtonCaption);
                OnPropertyChanged(() => DeclineButtonCaption);
            }
        }

        /// <summary>
        /// Notifies the captions and VisitLaterVisibility, whose values all depend on the search
        /// state.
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
                return (SelectedMatchOptions != null && SelectedMatchOptions.Count > 0 && !Searching)
                    ? ConfirmMatchCaption : ConfirmNoMatchCaption;
            }
        }

        public string ConfirmButtonCaption
        {
            get
            {
                return (SelectedMatchOptions != null && SelectedMatchOptions.Count > 0 && !Searching)
                    ? ConfirmButtonMatchCaption : ConfirmButtonNoMatchCaption;
            }
        }

        /// <summary>
        /// With options and no search, the caption says the records are different people. Otherwise
        /// zero options gives "there should be a match", and options during a search give "go back
        /// to the matches". The second test reads the backing field directly.
        /// </summary>
        public string DeclineButtonCaption
        {
            get
            {
                return (SelectedMatchOptions != null && SelectedMatchOptions.Count > 0 && !Searching)
                    ? DeclineButtonMatchCaption
                    : selectedMatchOptions.Count == 0 ? DeclineButtonInvalidMatchCaption : DeclineButtonNoMatchCaption;
            }
        }

        /// <summary>
        /// Visible only when the filtered, limited list has more than one row, because with a
        /// single row there is nothing to move it behind. Each read rebuilds CurrentMatchList
        /// twice.
        /// </summary>
        public Visibility VisitLaterVisibility
        {
            get 
            {
                return (CurrentMatchList != null && CurrentMatchList.Count() > 1) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public MatchComparisonMethod MatchComparisonMode { get; set; }

        /// <summary>
        /// ResetSummaries runs first to clear the old selection and end any search. The new options
        /// are the record's candidate list from allMatches, or an empty list for null or unknown
        /// records.
        /// </summary>
        public void SelectSummary(SummaryItem selection)
        {
            ResetSummaries();
            SelectedSummary = selection;
            SelectedMatchOptions = SelectedSummary != null && allMatches.ContainsKey(SelectedSummary) ? allMatches[SelectedSummary] : new List<SummaryItem>();
        }

        /// <summary>
        /// Writes the fields directly without notifications. Only Searching goes through its setter
        /// and raises caption changes.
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
            set
            {
                _matchFilterType = value;
                RefreshCurrentMatchList();
            }
        }

        /// <summary>
        /// Returns a new dictionary of filter display labels on every read.
        /// </summary>
        public static Dictionary<MatchFilterType, string> MatchFilterTypes
        {
            get
            {
                return new Dictionary<MatchFilterType, string>
                {
                    {MatchFilterType.All, "All"},
                    {MatchFilterType.UnconfirmedMatches, "Unconfirmed matches"},
                    {MatchFilterType.UnconfirmedSupportingMatches, "Unconfirmed - dependencies"},
                    {MatchFilterType.ConfirmedMatches, "Confirmed matches"},
                    {MatchFilterType.ConfirmedMatchesWithDependencies, "Confirmed - dependencies"}
                };
            }
        }

        /// <summary>
        /// Subtracts the confirmed count kept by selectedMatches from the cached total.
        /// </summary>
        public int UnconfirmedMatchCount
        {
            get { return TotalMatchCount - selectedMatches.ConfirmedCount; }
        }

        /// <summary>
        /// A null item counts as unconfirmed, so callers can pass an unpaired candidate or a
        /// missing selection.
        /// </summary>
        public bool IsConfirmed(SummaryItem item)
        {
            return item != null && selectedMatches.IsConfirmed(item);
        }

        #endregion

        #region user management

        /// <summary>
        /// Holds each source record's paired candidate and its confirmed state. Match re-pairs,
        /// Confirm and the two Unconfirm methods change the state, and GetWHSummary and
        /// GetRESummary look up either side of a pair.
        /// </summary>
        private MatchDictionary selectedMatches = new MatchDictionary();

        #endregion

        #region constructor

        /// <summary>
        /// Fills the grid with empty lists for every enum combination, so the count properties
        /// return 0 before Load runs.
        /// </summary>
        public MatchRecordsViewModel()
        {
            bool.TryParse(ConfigurationManager.AppSettings[QAModeKey], out isQAMode);
            quickMatches = new HashSet<int>();
            groupedMatches = new Dictionary<MatchCountType, IDictionary<GroupingMode, IList<SummaryItem>>>();
            foreach (MatchCountType matchType in Enum.GetValues(typeof(MatchCountType)).Cast<MatchCountType>())
            {
                groupedMatches[matchType] = new Dictionary<GroupingMode, IList<SummaryItem>>();
                foreach (GroupingMode group in Enum.GetValues(typeof(GroupingMode)).Cast<GroupingMode>())
                {
                    groupedMatches[matchType][group] = new List<SummaryItem>();
                }
            }
        }

        #endregion

        #region load functions

        /// <summary>
        /// If a previous run left ProcessingMatches set, saved selections without a candidate ID
        /// are dropped. The flag is then cleared and saved, and ErrorInProcessing is raised. ToList
        /// copies the selections to remove first, so the removal does not change the sequence being
        /// looped over.
        /// </summary>
        internal void Load(RecordMatcher recordMatcher)
        {
            if (PluginMain.MatchSelections.ProcessingMatches)
            {
                foreach (var q in PluginMain.MatchSelections.SelectionList.Where(q => !q.RaisersEdgeID.HasValue).ToList())
                {
                    PluginMain.MatchSelections.SelectionList.Remove(q);
                }
                PluginMain.MatchSelections.ProcessingMatches = false;
                PluginMain.MatchSelections.Save(PluginMain.SessionContext);
                this.ErrorInProcessing = true;
            }

            var matchSelections = PluginMain.MatchSelections.LoadSelections();
            // Groups the source users by whether they have a saved selection. The ?? fallbacks
            // give an empty list when one of the groups is absent, for example when nothing is
            // saved yet.
            var orderedUsersForMatch = from user in IntegrationManager.TorbeRaData
                                       group user by matchSelections.ContainsKey(user.user_id.Value) into g
                                       select g;
            var matchableUsers = orderedUsersForMatch.Where(g => g.Key).Select(g => g.ToList()).FirstOrDefault() ?? new List<UserExtendedSync>();
            var unmatchableUsers = orderedUsersForMatch.Where(g => !g.Key).Select(g => g.ToList()).FirstOrDefault() ?? new List<UserExtendedSync>();

            //Load unconfirmed records and get match options
            var matches = recordMatcher.FindSummaryMatches(unmatchableUsers);
            // Quick matches are recorded only when linked records are trusted. Otherwise
            // quickMatches stays empty and every record goes through review.
            if (PluginMain.ConnectionSettings.TrustLinkedRecordsForMatching)
            {
                this.quickMatches = new HashSet<int>(from q in matches where q.Value.IsQuickMatch select q.Key.user_id.Value);
            }

            //Begin general initialization
            this.Load_InitializeMatches(matches);
            // The order matters. allMatches must exist before the later steps loop over it.
            // Dependency edges must exist before confirming, because ConfirmMatch recomputes
            // dependency flags from them. Grouping happens during confirmation, so sorting comes
            // last.
            this.LoadConfirmedRecords(matchableUsers, matchSelections, recordMatcher);
            //Generate edges
            this.LoadDependencies();
            //Mark all confirmed records then mark all unconfirmed
            this.Load_ConfirmAndSelect(new HashSet<int>(PluginMain.MatchSelections.LoadSelections().Keys));
            //Final setup for GUI - generate groups
            this.Load_SortGroups();
        }

        /// <summary>
        /// Wraps each user in a new SummaryItem and keeps the result's candidate list object itself
        /// as the value, replacing any previous map.
        /// </summary>
        internal void Load_InitializeMatches(IDictionary<UserExtendedSync, SummaryMatchResult> matches)
        {
            allMatches = matches.ToDictionary(
                q => new SummaryItem(q.Key),
                q => q.Value.Matches);
        }

        public void CancelLoad()
        {
            cancelLoad = true;
        }

        /// <summary>
        /// For each record it reports progress, then confirms saved or quick-matched records
        /// against their first candidate (null when there are none). Any other record is only
        /// paired with that candidate, without confirming. The record is then grouped by its
        /// candidate count. A record whose confirmation throws is still paired, but stays
        /// unconfirmed. After the loop, already-linked candidates are unconfirmed, and duplicate
        /// records lose quick-match status so that they appear for review.
        /// </summary>
        internal void Load_ConfirmAndSelect(ISet<int> savedSelections)
        {
            var totalRecordCount = allMatches.Count;
            var recordsProcessed = 0;

            var duplicateMatches = new HashSet<SummaryItem>();
            var alreadyLinkedMatches = new HashSet<SummaryItem>();
            foreach (var match in allMatches)
            {
                var WHSummary = match.Key;
                var REMatches = match.Value;
                var matchCount = match.Value.Count;

                recordsProcessed++;
                if (OnLoadProgress != null)
                {
                    OnLoadProgress(this, new IntegrationManagerProgressEventArgs(IntegrationPhase.LoadingDependencies, recordsProcessed, totalRecordCount, WHSummary.Name));
                }
                // A record with no candidates that is saved or quick-matched is confirmed with a
                // null candidate, meaning a new person.
                if (savedSelections.Contains(WHSummary.ID) || quickMatches.Contains(WHSummary.ID))
                {
                    try
                    {
                        ConfirmMatch(WHSummary, REMatches.FirstOrDefault());
                    }
                    catch (DuplicateMatchException ex)
                    {
                        duplicateMatches.Add(ex.CurrentWHRecord);
                        alreadyLinkedMatches.Add(ex.RERecord);
                        selectedMatches.Match(WHSummary, REMatches.FirstOrDefault());
                    }
                    catch (AlreadyLinkedException ex)
                    {
                        alreadyLinkedMatches.Add(ex.RERecord);
                        selectedMatches.Match(WHSummary, REMatches.FirstOrDefault());
                    }
                }
                else
                {
                    selectedMatches.Match(WHSummary, REMatches.FirstOrDefault());
                }
                // The count was taken before confirming, so the group reflects the original
                // candidate list. AddToGroup skips quick matches, so those stay out of the groups.
                AddToGroup(WHSummary, matchCount);

                if (cancelLoad)
                    return;
            }

            foreach (var alreadyLinkedMatch in alreadyLinkedMatches)
            {
                UnconfirmMatch(alreadyLinkedMatch);
            }
            foreach (var dup in duplicateMatches)
            {
                RemoveQuickMatch(dup);
            }
        }

        /// <summary>
        /// Zero candidates means NoMatch, one means SingleMatch, and two or more mean
        /// MultipleMatch. For example, a family record with three candidates goes to MultipleMatch
        /// and Family. Records with no GroupingMode, or still in quickMatches, are not grouped and
        /// keep their MatchCountType.
        /// </summary>
        private void AddToGroup(SummaryItem WHSummaryItem, int REItemCount)
        {
            MatchCountType typeOfMatch;
            switch (REItemCount)
            {
                case 0:
                    typeOfMatch = MatchCountType.NoMatch;
                    break;
                case 1:
                    typeOfMatch = MatchCountType.SingleMatch;
                    break;
                default:
                    typeOfMatch = MatchCountType.MultipleMatch;
                    break;
            }
            if (WHSummaryItem.GroupingMode.HasValue && !this.quickMatches.Contains(WHSummaryItem.ID))
            {
                groupedMatches[typeOfMatch][WHSummaryItem.GroupingMode.Value].Add(WHSummaryItem);
                WHSummaryItem.MatchCountType = typeOfMatch;
            }
        }

        /// <summary>
        /// Loops by index with ElementAt instead of foreach, because assigning a value into a
        /// dictionary while enumerating it with foreach would throw. Each list is replaced by a new
        /// list sorted by LastName, then FirstName.
        /// </summary>
        private void Load_SortGroups()
        {
            for (var matchCountIndex = 0; matchCountIndex < groupedMatches.Count; matchCountIndex++)
            {
                var grouping = groupedMatches.ElementAt(matchCountIndex);
                for (var groupMatchIndex = 0; groupMatchIndex < grouping.Value.Count; groupMatchIndex++)
                {
                    var matchGroup = grouping.Value.ElementAt(groupMatchIndex);
                    groupedMatches[grouping.Key][matchGroup.Key] =
                        matchGroup.Value.OrderBy(q => q.LastName).ThenBy(q => q.FirstName).ToList();
                }
            }
        }

        /// <summary>
        /// Builds dependency edges in both directions. Only the first spouse relationship is used.
        /// Constituent edges are added only when this record should not be a constituent itself,
        /// and only when no related user outside TorbeRa data is already a constituent. Such a
        /// constituent already meets the requirement.
        /// </summary>
        private void LoadDependencies()
        {
            foreach (var summaryItem in allMatches.Keys)
            {
                var WHUser = summaryItem.WHSourceObject;
                if (WHUser.RelationshipList.Any())
                {
                    // Add spouse edges
                    var spouseRelationship = WHUser.RelationshipList.FirstOrDefault(r => r.IsSpouse());
                    if (spouseRelationship != null)
                    {
                        // The spouse gets an edge only if it is itself a key of allMatches. When
                        // both spouses list each other, each gets its own pair of edges.
                        var relatedSpouse = GetWHSummaryItem(spouseRelationship.GetRelationId());
                        if (relatedSpouse != null)
                        {
                            summaryItem.MatchingDependencies.Add(
                                new MatchingDependency
                                {
                                    Record = relatedSpouse,
                                    DependencyType = MatchingDependencyType.Spouse
                                });
                            relatedSpouse.MatchingDependents.Add(
                                new MatchingDependency
                                {
                                    Record = summaryItem,
                                    DependencyType = MatchingDependencyType.Spouse
                                });
                        }
                    }
                    // Add constituent edges
                    if (!summaryItem.ShouldUserBeConstituent)
                    {
                        // Scans for a related user that is not in the TorbeRa data but is already
                        // a constituent. Relationships without a vendor ID cannot be checked and
                        // are skipped.
                        var anyRequired = false;

                        foreach (var relationship in WHUser.RelationshipList)
                        {
                            var vendorID = relationship.RelatedUserVendorId;
                            if (String.IsNullOrEmpty(vendorID))
                                continue;

                            var relationID = relationship.GetRelationId();
                            BelraNor.RE7DataObjects.RecordConstituency constituency = null;
                            
                            // The importID might not have been linked if the summaryItem doesn't have a match, so do an extra check here.
                            if (!IntegrationManager.TorbeRaData.Any(w => relationID == w.user_id.Value)
                                && IntegrationManager.RecordConstituencies.TryGetValue(vendorID, out constituency)
                                && constituency.IsConstituent)
                            {
                                anyRequired = true;
                                break;
                            }
                        }

                        if (!anyRequired)
                        {
                            // Links every related record present in allMatches, including a
                            // spouse, which may then carry both a spouse edge and a constituent
                            // edge.
                            foreach (var relationship in WHUser.RelationshipList)
                            {
                                var relationID = relationship.GetRelationId();
                                var relationItem = GetWHSummaryItem(relationID);
                                if (relationItem != null)
                                {
                                    var dependencyType = relationItem.ShouldUserBeConstituent
                                                        ? MatchingDependencyType.ShouldBeConstituent
                                                        : MatchingDependencyType.MayBeConstituent;
                                    summaryItem.MatchingDependencies.Add(new MatchingDependency { Record = relationItem, DependencyType = dependencyType });
                                    relationItem.MatchingDependents.Add(new MatchingDependency { Record = summaryItem, DependencyType = dependencyType });
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null, not an empty list, when nothing is unfulfilled, and callers test for null.
        /// Otherwise it lists the spouse dependency first, followed by any constituent
        /// dependencies.
        /// </summary>
        public List<MatchingDependency> GetUnfulfilledDependencies(SummaryItem summaryItem)
        {
            List<MatchingDependency> dependencies = null;
            var spouseDependency = GetUnfulfilledSpouseDependency(summaryItem);
            if (spouseDependency != null)
            {
                dependencies = new List<MatchingDependency> { spouseDependency };
            }
            var constituentDependencies = GetUnfulfilledConstituentDependencies(summaryItem);
            if (constituentDependencies != null)
            {
                if (dependencies == null)
                {
                    dependencies = new List<MatchingDependency>();
                }
                dependencies.AddRange(constituentDependencies);
            }
            return dependencies;
        }

        /// <summary>
        /// Reported only for a confirmed record whose spouse is unconfirmed. LoadDependencies adds
        /// at most one spouse edge per record, which SingleOrDefault relies on.
        /// </summary>
        public MatchingDependency GetUnfulfilledSpouseDependency(SummaryItem summaryItem)
        {
            if (IsConfirmed(summaryItem))
            {
                var spouseDependency =
                    summaryItem.MatchingDependencies.SingleOrDefault(m => m.DependencyType == MatchingDependencyType.Spouse);
                if (spouseDependency != null && !this.IsConfirmed(spouseDependency.Record))
                {
                    return spouseDependency;
                }
            }
            return null;
        }

        /// <summary>
        /// Applies only to a confirmed record paired with no candidate (a new person) when no
        /// related record that may be a constituent is confirmed to a constituent. The
        /// ShouldBeConstituent edges then count as unfulfilled if there is at least one and none of
        /// their records is confirmed. For example, edges to B and C with both unconfirmed return
        /// both, and confirming C returns null.
        /// </summary>
        public List<MatchingDependency> GetUnfulfilledConstituentDependencies(SummaryItem summaryItem)
        {
            List<MatchingDependency> constituentDependencies;
            if (IsConfirmed(summaryItem) && this.GetSelection(summaryItem) == null && !this.MayBeConstituentConfirmationFound(summaryItem))
            {
                constituentDependencies = summaryItem.MatchingDependencies.Where(
                        m => m.DependencyType == MatchingDependencyType.ShouldBeConstituent).ToList();
                if (constituentDependencies.Any() && !constituentDependencies.Any(s => this.IsConfirmed(s.Record)))
                {
                    return constituentDependencies;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true once a related record with a MayBeConstituent edge is confirmed to a
        /// candidate whose ImportID is a constituent in RecordConstituencies.
        /// </summary>
        private bool MayBeConstituentConfirmationFound(SummaryItem summaryItem)
        {
            foreach (var constituentDependency in
                summaryItem.MatchingDependencies.Where(m => m.DependencyType == MatchingDependencyType.MayBeConstituent))
            {
                if (IsConfirmed(constituentDependency.Record))
                {
                    var record = GetSelection(constituentDependency.Record);
                    if (record != null && !String.IsNullOrEmpty(record.ImportID))
                    {
                        BelraNor.RE7DataObjects.RecordConstituency constituency = null;
                        if (IntegrationManager.RecordConstituencies.TryGetValue(record.ImportID, out constituency) && constituency.IsConstituent)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Quick matches are counted as the DataShuttle totals and all other records as manual. The
        /// dependency totals test only the unfulfilled-dependencies flag, while the dependency-free
        /// totals also require confirmation.
        /// </summary>
        public MatchConfirmationTotals ConfirmationNumbers()
        {
            return new MatchConfirmationTotals
            {
                DataShuttleDependencyFree = allMatches.Where(a => !a.Key.HasUnfulfilledDependencies && IsConfirmed(a.Key) && this.quickMatches.Contains(a.Key.ID)).Count(),
                ManuallyConfirmedDependencyFree = allMatches.Where(a => !a.Key.HasUnfulfilledDependencies && IsConfirmed(a.Key) && !this.quickMatches.Contains(a.Key.ID)).Count(),
                Unconfirmed = allMatches.Where(a => !IsConfirmed(a.Key)).Count(),
                DataShuttleDependencies = allMatches.Where(a => a.Key.HasUnfulfilledDependencies && this.quickMatches.Contains(a.Key.ID)).Count(),
                ManuallyConfirmedDependencies = allMatches.Where(a => a.Key.HasUnfulfilledDependencies && !this.quickMatches.Contains(a.Key.ID)).Count()
            };
        }

        /// <summary>
        /// A confirmed record no longer holds up others, so OthersDependent is cleared before its
        /// own flag and its neighbours' flags are recomputed.
        /// </summary>
        private void UpdateDependenciesAfterConfirming(SummaryItem summaryItem)
        {
            summaryItem.OthersDependent = false;
            summaryItem.HasUnfulfilledDependencies = this.GetUnfulfilledDependencies(summaryItem) != null;
            this.UpdateDependencies(summaryItem);
        }

        /// <summary>
        /// An unconfirmed record cannot have unfulfilled dependencies, because both dependency
        /// checks require confirmation, so the flag is cleared directly.
        /// </summary>
        private void UpdateDependenciesAfterUnconfirming(SummaryItem summaryItem)
        {
            summaryItem.HasUnfulfilledDependencies = false;
            this.UpdateDependencies(summaryItem);
        }

        /// <summary>
        /// Recomputes OthersDependent for each unconfirmed record this one depends on. It then
        /// rechecks each confirmed record that depends on this one, and the unconfirmed records
        /// those depend on. For example, if A is confirmed with unconfirmed spouse B, confirming B
        /// clears A's flag and its OthersDependent.
        /// </summary>
        private void UpdateDependencies(SummaryItem summaryItem)
        {
            foreach (var dependencySummary in summaryItem.MatchingDependencies.Select(m => m.Record).Where(m => !IsConfirmed(m)))
            {
                UpdateOthersDependent(dependencySummary);
            }
            var relatedConfirmedItems = summaryItem.MatchingDependents.Select(m => m.Record).Where(m => IsConfirmed(m));
            foreach (var dependentSummary in relatedConfirmedItems)
            {
                dependentSummary.HasUnfulfilledDependencies = this.GetUnfulfilledDependencies(dependentSummary) != null;
                foreach (var confirmedDependentSummary in dependentSummary.MatchingDependencies.Select(m => m.Record).Where(m => !IsConfirmed(m)))
                {
                    UpdateOthersDependent(confirmedDependentSummary);
                }
            }
        }

        /// <summary>
        /// True when at least one dependent's unfulfilled list names this record, so it shows under
        /// the supporting-matches filter.
        /// </summary>
        private void UpdateOthersDependent(SummaryItem summaryItem)
        {
            summaryItem.OthersDependent = false;
            var dependents = summaryItem.MatchingDependents.Select(m => m.Record);
            foreach (var dependent in dependents)
            {
                var unfulfilledDependencies = this.GetUnfulfilledDependencies(dependent);
                if (unfulfilledDependencies != null && unfulfilledDependencies.Any(u => u.Record == summaryItem))
                {
                    summaryItem.OthersDependent = true;
                    break;
                }
            }
        }

        #endregion

        #region confirmation functions

        /// <summary>
        /// Both exceptions are thrown before selectedMatches changes. AlreadyLinkedException means
        /// the candidate's ImportID is already linked to a different user. DuplicateMatchException
        /// means a confirmed source already holds the candidate. Otherwise the candidate moves to
        /// this source if needed, the source is confirmed, and the dependency flags are updated.
        /// </summary>
        private void ConfirmMatch(SummaryItem source, SummaryItem match)
        {
            //First, resolve if there was another source object associated with this match
            SummaryItem sourceOfMatch = this.selectedMatches.GetWHSummary(match);

            int alreadyMatchedUserID;
            if (match != null && !String.IsNullOrEmpty(match.ImportID) && IntegrationManager.LinkedUsers.TryGetValue(match.ImportID, out alreadyMatchedUserID) && alreadyMatchedUserID != source.ID)
            {
                throw new AlreadyLinkedException(match);
            }

            if (sourceOfMatch != source)
            {
                //Key Concept - two items are considered mathcing if 1) they are confirmed and the match is equal, 
                // or 2) they both have no match.  This means that sourceOfMatch and Source have no match at this point.
                // if sourceOfMatch is not yet confirmed, we're safe to change that association
                if (sourceOfMatch != null && IsConfirmed(sourceOfMatch))
                {
                    throw new DuplicateMatchException(sourceOfMatch, source, match);
                }
                else
                {
                    this.selectedMatches.Match(source, match);
                }
            }
            this.selectedMatches.Confirm(source);
            this.UpdateDependenciesAfterConfirming(source);
        }

        /// <summary>
        /// When forced, or when there are no options, it clears the candidates and confirms the
        /// record as a new person. Otherwise it confirms whichever candidate is currently paired.
        /// Exceptions from ConfirmMatch reach the caller before the list refreshes.
        /// </summary>
        public void ConfirmCurrentMatch(bool forceNewRecord = false)
        {
            if (forceNewRecord || SelectedMatchOptions.Count == 0)
            {
                this.SetExplicitMatch(null);
                this.ConfirmMatch(SelectedSummary, null);
            }
            else
            {
                this.ConfirmMatch(SelectedSummary, this.selectedMatches.GetRESummary(SelectedSummary));
            }
            RefreshCurrentMatchList();
        }

        /// <summary>
        /// Choosing a candidate for a confirmed record re-confirms it and can throw. For an
        /// unconfirmed record it only changes the pairing.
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
        /// For a confirmed record it clears the candidates, unconfirms it and leaves it unpaired,
        /// then returns true. Otherwise it changes nothing and returns false.
        /// </summary>
        public bool DeclineCurrentMatch()
        {
            if (this.IsConfirmed(SelectedSummary))
            {
                this.SetExplicitMatch(null);
                this.RefreshCurrentMatchList();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Requires SelectedSummary to be a key of allMatches. The stored candidate list is cleared
        /// in place, leaving just the given match or nothing, so three candidates become one.
        /// Reassigning SelectedMatchOptions refreshes the captions. A confirmed record is
        /// unconfirmed before re-pairing. The record stays in its original count group.
        /// </summary>
        public void SetExplicitMatch(SummaryItem match)
        {
            var matches = allMatches[SelectedSummary];
            matches.Clear();
            if (match != null)
            {
                matches.Add(match);
            }
            SelectedMatchOptions = matches;
            if (IsConfirmed(SelectedSummary))
            {
                this.UnconfirmCurrentMatch();
            }
            this.selectedMatches.Match(SelectedSummary, match);
        }

        private void UnconfirmCurrentMatch()
        {
            var summaryItem = SelectedSummary;
            selectedMatches.UnconfirmByWHRecord(summaryItem);
            this.UpdateDependenciesAfterUnconfirming(summaryItem);
        }

        /// <summary>
        /// Finds the source paired with the candidate and drops it from quickMatches, so it returns
        /// to the groups, before unconfirming it through the candidate.
        /// </summary>
        public void UnconfirmMatch(SummaryItem RESummary)
        {
            var WHSummary = selectedMatches.GetWHSummary(RESummary);
            RemoveQuickMatch(WHSummary);
            selectedMatches.UnconfirmByRERecord(RESummary);
            RefreshCurrentMatchList();
        }

        /// <summary>
        /// The ID must be removed before AddToGroup runs, because AddToGroup skips records still in
        /// quickMatches. The group is chosen from the current candidate count.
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
        /// Goes through the whole current group, not just the filtered or visible rows, and
        /// confirms each unconfirmed record with its paired candidate. Any MatchingException is
        /// collected and the loop continues. The result is empty when the group is empty or
        /// missing.
        /// </summary>
        public IList<MatchingException> ConfirmAllMatches()
        {
            List<MatchingException> errors = new List<MatchingException>();
            if (_currentMatchList != null && _currentMatchList.Any())
            {
                int totalCount = _currentMatchList.Count;
                int confirmCount = 0;
                foreach (SummaryItem q in _currentMatchList)
                {
                    confirmCount++;
                    if (OnLoadProgress != null) { OnLoadProgress(this, new IntegrationManagerProgressEventArgs(IntegrationPhase.ConfirmingRecords, confirmCount, totalCount, q.Name)); }
                    if (!IsConfirmed(q))
                    {
                        try
                        {
                            ConfirmMatch(q, selectedMatches.GetRESummary(q));
                        }
                        catch (MatchingException ex)
                        {
                            errors.Add(ex);
                        }
                    }
                }
                RefreshCurrentMatchList();
            }
            return errors;
        }

        public SummaryItem GetSelection(SummaryItem WHSource)
        {
            return selectedMatches.GetRESummary(WHSource);
        }

        /// <summary>
        /// A linear search over the allMatches keys by ID. It returns null when no key matches.
        /// </summary>
        public SummaryItem GetWHSummaryItem(int id)
        {
            return allMatches.Keys.SingleOrDefault(r => r.ID == id);
        }

        /// <summary>
        /// It first notes whether the searched candidate was already confirmed to a source. It then
        /// pairs it with the selected record, unconfirmed, and reloads the selection, which now has
        /// just that one option and ends the search. The pairing stays in place even when an
        /// exception follows. AlreadyLinkedException is checked before DuplicateMatchException.
        /// </summary>
        public void SetSearchedRecord(SummaryItem searchedRecord)
        {
            var wasAlreadyConfirmed = false;

            var matchedWHRecord = this.selectedMatches.GetWHSummary(searchedRecord);

            if (matchedWHRecord != null && IsConfirmed(matchedWHRecord))
            {
                wasAlreadyConfirmed = true;
            }

            SetExplicitMatch(searchedRecord);
            SelectSummary(SelectedSummary);

            int alreadyMatchedUserID;
            if (searchedRecord != null && !String.IsNullOrEmpty(searchedRecord.ImportID) && IntegrationManager.LinkedUsers.TryGetValue(searchedRecord.ImportID, out alreadyMatchedUserID) && alreadyMatchedUserID != SelectedSummary.ID)
            {
                throw new AlreadyLinkedException(searchedRecord);
            }

            if (wasAlreadyConfirmed)
            {
                throw new DuplicateMatchException(matchedWHRecord, SelectedSummary, searchedRecord);
            }
        }

        /// <summary>
        /// Lists confirmed records, including those with unfulfilled dependencies, but leaves out
        /// quick matches. A new-person confirmation gets a null candidate ID.
        /// </summary>
        public List<MatchSelection> MatchSelections
        {
            get
            {
                var selections = new List<MatchSelection>();

                foreach (var allMatch in
                    allMatches.Where(q => IsConfirmed(q.Key) && !this.quickMatches.Contains(q.Key.ID))
                        .ToList())
                {
                    var WHItem = allMatch.Key;
                    var REItem = this.selectedMatches.GetRESummary(WHItem);
                    selections.Add(new MatchSelection { TorbeRaID = WHItem.ID, RaisersEdgeID = REItem == null ? null : (int?)REItem.ID});
                }
                return selections;
            }
        }

        /// <summary>
        /// Lists every record that is unconfirmed or confirmed with unfulfilled dependencies, which
        /// is the reverse of MatchConfirmations.
        /// </summary>
        public List<UnconfirmedRecord> UnconfirmedRecords
        {
            get
            {
                var unconfirmedRecords = new List<UnconfirmedRecord>();

                foreach (var allMatch in
                    allMatches.Where(q => !IsConfirmed(q.Key) || q.Key.HasUnfulfilledDependencies)
                        .ToList())
                {
                    var WHItem = allMatch.Key;
                    unconfirmedRecords.Add(new UnconfirmedRecord {TorbeRaID = WHItem.ID});
                }
                return unconfirmedRecords;
            }
        }
        /// <summary>
        /// Only confirmed records without unfulfilled dependencies are included, quick matches
        /// among them. The key is the original source user, and the value is the candidate ID, or
        /// null for a new person.
        /// </summary>
        public IDictionary<UserExtendedSync, int?> MatchConfirmations
        {
            get
            {
                var confirmations = new Dictionary<UserExtendedSync, int?>();
                foreach (var allMatch in
                    allMatches.Where(q => !q.Key.HasUnfulfilledDependencies && IsConfirmed(q.Key)))
                {
                    var WHItem = allMatch.Key;
                    var REItem = this.selectedMatches.GetRESummary(WHItem);
                    confirmations.Add(WHItem.WHSourceObject, (REItem == null ? null : (int?)REItem.ID));
                }
                return confirmations;
            }
        }

        #endregion

        #region support functions

        /// <summary>
        /// Stamps the current time so that the record sorts after earlier deferrals in
        /// CurrentMatchList, then refreshes the list.
        /// </summary>
        public void MatchLater()
        {
            if (this.SelectedSummary != null)
            {
                this.SelectedSummary.RevisitLater = DateTime.Now;
                RefreshCurrentMatchList();
            }
        }

        #endregion
    }
}
