/*
 * Builds the data for reviewing pending sync changes: new records grouped by mode with their
 * candidate matches, updated records, recent alumni, recent past students and the change-set
 * history. Load drives everything. It first adds role-change candidates and newly found unlinked
 * spouses to the stored unconfirmed records. It then runs each new record through saved match
 * selections or the record matcher, reporting progress per record, and finally compiles the update
 * lists and reads the history. The grouped additions are kept in a private dictionary that the
 * three addition properties read, while the count and HasData properties are recomputed on every
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelraNor.RE7DataObjects;
using BelraNor.Settings;

namespace BelraNor.Shell.ReviewChanges
{
    public class ReviewChangesViewModel : ViewModel
    {
        /// <summary>
        /// Filled only by Load, with one list per grouping mode present in
        /// IntegrationManager.NewRecords; RemoveRecordAddition edits these lists in place.
        /// </summary>
        IDictionary<GroupingMode, IList<RecordAddition>> additionLists = new Dictionary<GroupingMode, IList<RecordAddition>>();

        public IList<RecordAddition> StudentsAdded
        {
            get { return GetAdditionList( GroupingMode.Student ); }
        }

        public IList<RecordAddition> FamilyMembersAdded
        {
            get { return GetAdditionList( GroupingMode.Family ); }
        }

        public IList<RecordAddition> FacultyStaffAlumniAdded
        {
            get { return GetAdditionList( GroupingMode.FacultyStaffAlumni ); }
        }

        /// <summary>
        /// A mode that Load did not see gets a new empty list on each call, so callers never
        /// receive null, but anything added to that list is not kept.
        /// </summary>
        private IList<RecordAddition> GetAdditionList( GroupingMode mode )
        {
            if ( !additionLists.ContainsKey ( mode ) )
            {
                return new List<RecordAddition>();
            }
            else
            {
                return additionLists[mode];
            }
        }

        public IList<Update> Updates { get; set; }

        public IList<Update> RecentAlumni { get; set; }

        public IList<Update> RecentPastStudents { get; set; }

        public IList<ChangeSetSummary> ChangeSets { get; set; }

        public IList<Update> PreviousChangeSet { get; set; }

        public int UpdateCount
        {
            get
            {
                return GetUpdateCount( Updates );
            }
        }

        public int RecentAlumniCount
        {
            get
            {
                return GetUpdateCount( RecentAlumni );
            }
        }

        public int RecentPastStudentsCount
        {
            get
            {
                return GetUpdateCount( RecentPastStudents );
            }
        }

        /// <summary>
        /// Counts distinct record ids rather than entries, since one record can carry several
        /// updates: updates with RecordIds 5, 5 and 7 give 2, and a null list gives 0.
        /// </summary>
        private static int GetUpdateCount( IList<Update> updatedRecords )
        {
            if ( updatedRecords == null )
                return 0;

            return updatedRecords
                .GroupBy( c => c.RecordId )
                .Select( g => g.First() )
                .Count();
        }

        /// <summary>
        /// True as soon as any addition list or update list has at least one entry; ChangeSets and
        /// PreviousChangeSet are not checked, so history alone does not count as data.
        /// </summary>
        public bool HasData
        {
            get
            {
                if ( StudentsAdded.Count > 0 )
                    return true;

                if ( FamilyMembersAdded.Count > 0 )
                    return true;

                if ( FacultyStaffAlumniAdded.Count > 0 )
                    return true;

                if ( Updates != null && Updates.Count > 0 )
                    return true;

                if ( RecentAlumni != null && RecentAlumni.Count > 0 )
                    return true;

                if ( RecentPastStudents != null && RecentPastStudents.Count > 0 )
                    return true;

                return false;
            }
        }

        public RecordAddition MatchingRecord { get; set; }

        public SummaryItem SelectedMatch { get; set; }

        public bool UnlinkedSpouseFound { get; private set; }

        public void Load()
        {
            // Both stored-record steps run and save their changes before any new record is
            // matched.
            RefreshUnconfirmedRecords();
            FindUnlinkedSpouses();

            RecordMatcherOptions matcherOptions = new RecordMatcherOptions();
            // These options govern every FindSummaryMatches call made in the loop below.
            matcherOptions.LinkBehavior = RecordMatcherLinkBehavior.TreatLinkAsAHint;
            matcherOptions.FallbackMatchingBehavior = FallbackMatchingBehavior.DoNotAllowFallbackMatching;
            using ( RecordMatcher recordMatcher = new RecordMatcher( matcherOptions ) )
            {
                int recordCount = 1;
                // A first pass totals all groups so progress can report an overall count: groups
                // of 3 and 2 records give a total of 5, and recordCount runs from 1 to 5 across
                // both groups.
                int recordTotal = 0;
                IDictionary<GroupingMode, IEnumerable<SyncItem>> newRecordList = IntegrationManager.NewRecords;
                foreach ( KeyValuePair<GroupingMode, IEnumerable<SyncItem>> kvp in newRecordList )
                {
                    recordTotal += kvp.Value.Count();
                }

                foreach ( KeyValuePair<GroupingMode, IEnumerable<SyncItem>> kvp in newRecordList )
                {
                    GroupingMode mode = kvp.Key;
                    // Every mode gets a stored list, even one whose records all end up linked, so
                    // its property then returns this possibly empty list.
                    additionLists.Add( mode, new List<RecordAddition>() );
                    foreach ( var newRecord in kvp.Value )
                    {
                        IntegrationManager.NotifyProgress( IntegrationPhase.MatchingNewRecords, recordCount, recordTotal, newRecord.DisplayName );
                        recordCount++;

                        RecordAddition recordAddition = GetRecordAddition( recordMatcher, newRecord );

                        // Null means the record was linked from a saved selection and needs no
                        // review.
                        if ( recordAddition != null )
                        {
                            additionLists[mode].Add( recordAddition );
                        }
                    }
                }
            }

            LoadUpdates();

            ChangeSets = IntegrationManager.History;
        }

        /// <summary>
        /// Returns null when the record was linked, otherwise an addition carrying its candidate
        /// matches.
        /// </summary>
        private static RecordAddition GetRecordAddition( RecordMatcher recordMatcher, SyncItem newRecord )
        {
            bool ignoreMatching = false;
            // TorbeRaUserId must have a value; a new record without one throws here.
            MatchSelection savedMatch = PluginMain.NewRecordMatches.SelectionList.FirstOrDefault( s => s.TorbeRaID == newRecord.TorbeRaUserId.Value );
            if ( savedMatch != null )
            {
                if ( savedMatch.RaisersEdgeID.HasValue )
                {
                    // The saved ID is used only if it still appears among the loaded
                    // RecordConstituencies; in that case the record is linked at once and leaves
                    // the review.
                    if ( IntegrationManager.RecordConstituencies.Any( r => r.Value.ID == savedMatch.RaisersEdgeID.Value ) )
                    {
                        newRecord.Link( savedMatch.RaisersEdgeID.Value );
                        return null;
                    }
                    else
                    {
                        // A saved ID that is no longer found is dropped and the selections are
                        // persisted, so the record goes through normal matching instead.
                        PluginMain.NewRecordMatches.SelectionList.Remove( savedMatch );
                        PluginMain.NewRecordMatches.Save( PluginMain.SessionContext );
                    }
                }
                else
                {
                    // A saved selection without an ID bypasses the matcher, so the addition is
                    // shown with an empty candidate list.
                    ignoreMatching = true;
                }
            }

            IList<SummaryItem> matches = null;
            if ( ignoreMatching )
            {
                matches = new List<SummaryItem>();
            }
            else
            {
                matches = recordMatcher.FindSummaryMatches( newRecord.ModifiedUserExtended ).Matches;
            }

            // MatchKey wraps the same extended user data that was passed to the matcher, so the
            // review can compare it with each candidate.
            return new RecordAddition
            {
                SyncItem = newRecord,
                MatchKey = new SummaryItem ( newRecord.ModifiedUserExtended ),
                MatchValues = matches,
                Name = newRecord.DisplayName,
                ChangeDate = newRecord.DisplayDateChanged
            };
        }

        /// <summary>
        /// Replaces all three update lists, each compiled under its own progress phase, and leaves
        /// the additions and ChangeSets unchanged.
        /// </summary>
        public void LoadUpdates()
        {
            Updates = IntegrationManager.CompileChangeSet( IntegrationManager.UpdatedItems, IntegrationPhase.LoadingDifferences );
            RecentAlumni = IntegrationManager.CompileChangeSet( IntegrationManager.RecentAlumni, IntegrationPhase.LoadingDifferences_RecentAlumni );
            RecentPastStudents = IntegrationManager.CompileChangeSet( IntegrationManager.RecentPastStudents, IntegrationPhase.LoadingDifferences_RecentPastStudents );
        }

        /// <summary>
        /// Removes the addition from every mode list that contains it, using the lists' equality
        /// checks; an addition that is not found changes nothing.
        /// </summary>
        public void RemoveRecordAddition( RecordAddition recordAddition )
        {
            foreach ( KeyValuePair<GroupingMode, IList<RecordAddition>> kvp in additionLists )
            {
                IList<RecordAddition> recordList = kvp.Value;
                if ( recordList.Contains( recordAddition ) )
                {
                    recordList.Remove( recordAddition );
                }
            }
        }

        /// <summary>
        /// Does nothing unless roles changed. When the old and new role lists differ, the gateway
        /// is asked for candidates between them.
        /// </summary>
        private static void RefreshUnconfirmedRecords()
        {
            UnconfirmedRecords unconfirmedRecords = PluginMain.UnconfirmedRecords;
            if ( unconfirmedRecords.RolesChanged )
            {
                if ( unconfirmedRecords.OriginalRoleList != unconfirmedRecords.NewRoleList )
                {
                    ConnectionSettings connectionSettings = PluginMain.ConnectionSettings;
                    TorbeRaGateway gateway = new TorbeRaGateway( connectionSettings.TorbeRaUserName, connectionSettings.TorbeRaPasswordDecrypted, connectionSettings.TorbeRaURLAsString );
                    var matchingCandidates = gateway.GetNewMatchingCandidates( unconfirmedRecords.OriginalRoleList, unconfirmedRecords.NewRoleList );
                    if ( matchingCandidates.Any() )
                    {
                        // Only candidates whose TorbeRaID is not already in the list are appended
                        // as new unconfirmed records.
                        unconfirmedRecords.RecordList.AddRange( matchingCandidates
                            .Where( n => !unconfirmedRecords.RecordList.Any( r => r.TorbeRaID == n ) )
                            .Select( s => new UnconfirmedRecord
                            {
                                TorbeRaID = s
                            } ) );
                        unconfirmedRecords.NeedsRefresh = true;
                    }
                }

                // Whether or not candidates were found, the role-change state is cleared and
                // saved, so the next load does not repeat this lookup.
                unconfirmedRecords.OriginalRoleList = null;
                unconfirmedRecords.NewRoleList = null;
                unconfirmedRecords.RolesChanged = false;
                unconfirmedRecords.Save( PluginMain.SessionContext );
            }
        }

        /// <summary>
        /// Reset first so the flag reflects only this call.
        /// </summary>
        private void FindUnlinkedSpouses()
        {
            UnlinkedSpouseFound = false;

            UnconfirmedRecords unconfirmedRecords = PluginMain.UnconfirmedRecords;
            ConnectionSettings connectionSettings = PluginMain.ConnectionSettings;
            TorbeRaGateway gateway = new TorbeRaGateway( connectionSettings.TorbeRaUserName, connectionSettings.TorbeRaPasswordDecrypted, connectionSettings.TorbeRaURLAsString );
            // LastSyncDate must have a value here; the gateway returns spouses unlinked since that
            // date.
            var unlinked = gateway.GetUnlinkedSpouses( PluginMain.ConnectionSettings.LastSyncDate.Value );
            if ( unlinked.Any() )
            {
                // Ids that are already in the unconfirmed list are skipped, so repeated loads
                // neither set the flag again nor add duplicates for the same spouse.
                var newUnlinked = unlinked.Where ( n => !unconfirmedRecords.RecordList.Any( r => r.TorbeRaID == n ) );
                if ( newUnlinked.Any() )
                {
                    UnlinkedSpouseFound = true;
                    unconfirmedRecords.RecordList.AddRange( newUnlinked.Select( s => new UnconfirmedRecord
                    {
                        TorbeRaID = s
                    } ) );
                    // Saved only when something was added; otherwise the stored records stay as
                    // they were.
                    unconfirmedRecords.Save( PluginMain.SessionContext );
                }
            }
        }
    }
}
