/*
 * Builds the data behind a review screen for a sync run. Load first refreshes the stored list of
 * unconfirmed records from role changes and unlinked spouses. It then runs each new record through
 * a RecordMatcher, linking those with a still-valid saved match and listing the rest by
 * GroupingMode. Finally it compiles the update change sets and history. Saved matches and
 * unconfirmed records live in PluginMain and are saved back through its session context whenever
 * this code changes them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using BelraNor.RE7DataObjects;
using BelraNor.RE7DataObjects.Extensions;
using BelraNor.Settings;

namespace BelraNor.Shell.ReviewChanges
{
    public class ReviewChangesViewModel : ViewModel
    {
        #region Properties

        /// <summary>
        /// Filled only by Load, with one list per GroupingMode present in
        /// IntegrationManager.NewRecords.
        /// </summary>
        private IDictionary<GroupingMode, IList<RecordAddition>> _additionLists = new Dictionary<GroupingMode, IList<RecordAddition>>();

        public IList<RecordAddition> StudentsAdded { get { return GetAdditionList(GroupingMode.Student); } }
        public IList<RecordAddition> FamilyMembersAdded { get { return GetAdditionList(GroupingMode.Family); } }
        public IList<RecordAddition> FacultyStaffAlumniAdded { get { return GetAdditionList(GroupingMode.FacultyStaffAlumni); } }
        /// <summary>
        /// A mode with no list yields a fresh empty list on each call, so items added to that
        /// result are not kept.
        /// </summary>
        private IList<RecordAddition> GetAdditionList(GroupingMode mode)
        {
            if (!_additionLists.ContainsKey(mode))
                return new List<RecordAddition>();
            return _additionLists[mode];
        }

        public IList<Update> Updates { get; set; }
        public IList<Update> RecentAlumni { get; set; }
        public IList<Update> RecentPastStudents { get; set; }

        public IList<ChangeSetSummary> ChangeSets { get; set; }
        public IList<Update> PreviousChangeSet { get; set; }

        public int UpdateCount { get { return GetUpdateCount(Updates); } }
        public int RecentAlumniCount { get { return GetUpdateCount(RecentAlumni); } }
        public int RecentPastStudentsCount { get { return GetUpdateCount(RecentPastStudents); } }
        /// <summary>
        /// Counts distinct RecordId values rather than entries, e.g. updates with RecordIds 5, 5
        /// and 9 give 2; null gives 0.
        /// </summary>
        private static int GetUpdateCount(IList<Update> updatedRecords)
        {
            if (updatedRecords == null)
                return 0;
            return updatedRecords.GroupBy(c => c.RecordId).Select(g => g.First()).Count();
        }

        /// <summary>
        /// Counts raw entries, so one record with several updates is enough; null update lists
        /// count as empty.
        /// </summary>
        public bool HasData
        {
            get
            {
                return StudentsAdded.Count > 0
                    || FamilyMembersAdded.Count > 0
                    || FacultyStaffAlumniAdded.Count > 0
                    || (Updates != null && Updates.Count > 0)
                    || (RecentAlumni != null && RecentAlumni.Count > 0)
                    || (RecentPastStudents != null && RecentPastStudents.Count > 0);
            }
        }

        public RecordAddition MatchingRecord { get; set; }
        public SummaryItem SelectedMatch { get; set; }

        public bool UnlinkedSpouseFound { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Calls Dictionary.Add once per mode, so a second Load on the same instance throws
        /// ArgumentException as soon as a mode repeats.
        /// </summary>
        public void Load()
        {
            RefreshUnconfirmedRecords();
            FindUnlinkedSpouses();

            // Links are treated as hints and fallback matching is off; the matcher is disposed
            // once every new record has been processed.
            using (var recordMatcher = new RecordMatcher(new RecordMatcherOptions
            {
                LinkBehavior = RecordMatcherLinkBehavior.TreatLinkAsAHint,
                FallbackMatchingBehavior = FallbackMatchingBehavior.DoNotAllowFallbackMatching,
            }))
            {
                int currentCount = 1;
                // maxCount is the total across all groups, so progress runs from 1 to maxCount
                // over every record, not per group.
                int maxCount = 0;
                IDictionary<GroupingMode, IEnumerable<SyncItem>> newRecords = IntegrationManager.NewRecords;
                foreach (KeyValuePair<GroupingMode, IEnumerable<SyncItem>> group in newRecords)
                    maxCount += group.Value.Count();
                foreach (KeyValuePair<GroupingMode, IEnumerable<SyncItem>> group in newRecords)
                {
                    GroupingMode mode = group.Key;
                    _additionLists.Add(mode, new List<RecordAddition>());
                    foreach (SyncItem newRecord in group.Value)
                    {
                        IntegrationManager.NotifyProgress(IntegrationPhase.MatchingNewRecords, currentCount, maxCount, newRecord.DisplayName);
                        currentCount++;
                        // A null result means the record was linked to a saved match and needs no
                        // review.
                        RecordAddition recordAddition = GetRecordAddition(recordMatcher, newRecord);
                        if (recordAddition != null)
                            _additionLists[mode].Add(recordAddition);
                    }
                }
            }
            LoadUpdates();
            ChangeSets = IntegrationManager.History;
        }

        private static RecordAddition GetRecordAddition(RecordMatcher recordMatcher, SyncItem newRecord)
        {
            bool isNew = false;
            // Look for a saved selected match for this record
            MatchSelection savedMatch = PluginMain.NewRecordMatches.SelectionList.FirstOrDefault(s => s.TorbeRaID == newRecord.TorbeRaUserId.Value);
            // Saved selections are looked up by TorbeRaID and only the first one found counts;
            // with none, the record goes straight to matching.
            if (savedMatch != null)
            {
                // A saved ID leads to a link and no review entry only while it is still among
                // IntegrationManager.RecordConstituencies.
                if (savedMatch.RaisersEdgeID != null)
                {
                    // Check to make sure the saved constituency is still in the list
                    if (IntegrationManager.RecordConstituencies.Any(r => r.Value.ID == savedMatch.RaisersEdgeID.Value))
                    {
                        // Existing record, create a link
                        newRecord.Link(savedMatch.RaisersEdgeID.Value);
                        return null;
                    }
                    else
                    {
                        // A stale selection is dropped and saved right away, then the record falls
                        // through to normal matching.
                        PluginMain.NewRecordMatches.SelectionList.Remove(savedMatch);
                        PluginMain.NewRecordMatches.Save(PluginMain.SessionContext);
                    }
                }
                else
                {
                    // A saved selection with no RaisersEdgeID skips the matcher and leaves
                    // MatchValues empty.
                    isNew = true;
                }
            }
            IList<SummaryItem> matches = null;
            if (isNew)
            {
                matches = new List<SummaryItem>();
            }
            else
            {
                matches = recordMatcher.FindSummaryMatches(newRecord.ModifiedUserExtended).Matches;
            }

            // MatchKey and the matcher both work from ModifiedUserExtended.
            return new RecordAddition
            {
                SyncItem = newRecord,
                MatchKey = new SummaryItem(newRecord.ModifiedUserExtended),
                MatchValues = matches,
                Name = newRecord.DisplayName,
                ChangeDate = newRecord.DisplayDateChanged,
            };
        }

        /// <summary>
        /// Each call replaces all three lists with fresh results from CompileChangeSet, each tagged
        /// with its own IntegrationPhase.
        /// </summary>
        public void LoadUpdates()
        {
            Updates = IntegrationManager.CompileChangeSet(IntegrationManager.UpdatedItems, IntegrationPhase.LoadingDifferences);
            RecentAlumni = IntegrationManager.CompileChangeSet(IntegrationManager.RecentAlumni, IntegrationPhase.LoadingDifferences_RecentAlumni);
            RecentPastStudents = IntegrationManager.CompileChangeSet(IntegrationManager.RecentPastStudents, IntegrationPhase.LoadingDifferences_RecentPastStudents);
        }

        /// <summary>
        /// Removes the addition from every list that holds it; an unknown item changes nothing.
        /// </summary>
        public void RemoveRecordAddition(RecordAddition recordAddition)
        {
            foreach (KeyValuePair<GroupingMode, IList<RecordAddition>> pair in _additionLists)
            {
                IList<RecordAddition> idList = pair.Value;
                if (idList.Contains(recordAddition))
                    idList.Remove(recordAddition);
            }
        }
        #endregion

        private static void RefreshUnconfirmedRecords()
        {
            // See if we need to refresh manual changes
            UnconfirmedRecords unconfirmedRecords = PluginMain.UnconfirmedRecords;
            // Runs only after a role change; the matching candidates are fetched only when the
            // original and new role lists differ.
            if (unconfirmedRecords.RolesChanged)
            {
                if (unconfirmedRecords.OriginalRoleList != unconfirmedRecords.NewRoleList)
                {
                    ConnectionSettings connectionSettings = PluginMain.ConnectionSettings;
                    TorbeRaGateway torbeRaGateway = new TorbeRaGateway(connectionSettings.TorbeRaUserName, connectionSettings.TorbeRaPasswordDecrypted, connectionSettings.TorbeRaURLAsString);
                    List<int> newCandidates = torbeRaGateway.GetNewMatchingCandidates(unconfirmedRecords.OriginalRoleList, unconfirmedRecords.NewRoleList);
                    if (newCandidates.Any())
                    {
                        // Only IDs not already in RecordList are added, e.g. candidates 3 and 7
                        // with 7 present add just 3. NeedsRefresh is set whenever candidates come
                        // back, even if all were already present.
                        unconfirmedRecords.RecordList.AddRange(newCandidates.Where(n => !unconfirmedRecords.RecordList.Any(r => r.TorbeRaID == n)).Select(s => new UnconfirmedRecord { TorbeRaID = s }));
                        unconfirmedRecords.NeedsRefresh = true;
                    }
                }
                // The role lists and flag are cleared and saved even when no candidates were
                // found, so this step does not repeat on the next load.
                unconfirmedRecords.OriginalRoleList = null;
                unconfirmedRecords.NewRoleList = null;
                unconfirmedRecords.RolesChanged = false;
                unconfirmedRecords.Save(PluginMain.SessionContext);
            }
        }

        private void FindUnlinkedSpouses()
        {
            // Reset first so the flag reflects only this call.
            UnlinkedSpouseFound = false;
            UnconfirmedRecords unconfirmedRecords = PluginMain.UnconfirmedRecords;
            ConnectionSettings connectionSettings = PluginMain.ConnectionSettings;
            TorbeRaGateway torbeRaGateway = new TorbeRaGateway(connectionSettings.TorbeRaUserName, connectionSettings.TorbeRaPasswordDecrypted, connectionSettings.TorbeRaURLAsString);
            List<int> unlinkedSpouses = torbeRaGateway.GetUnlinkedSpouses(PluginMain.ConnectionSettings.LastSyncDate.Value);

            if (unlinkedSpouses.Any())
            {
                // Spouse IDs already in RecordList are skipped; the flag is set and the list saved
                // only when at least one new ID remains.
                var newSpouseList = unlinkedSpouses.Where(n => !unconfirmedRecords.RecordList.Any(r => r.TorbeRaID == n));
                if (newSpouseList.Any())
                {
                    UnlinkedSpouseFound = true;
                    unconfirmedRecords.RecordList.AddRange(newSpouseList.Select(s => new UnconfirmedRecord { TorbeRaID = s }));
                    unconfirmedRecords.Save(PluginMain.SessionContext);
                }
            }
        }
    }
}
