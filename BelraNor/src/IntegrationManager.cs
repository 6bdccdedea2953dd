/*
 * Synchronises TorbeRa users, downloaded through TorbeRaGateway, with local constituent records,
 * and keeps its working data in static, lazily filled caches. Reading TorbeRaData runs Load, which
 * downloads either all users, only the unmatched ones, or only those changed since the last sync,
 * and then sorts them by name. Reading SyncItems runs RecordMatcher over that data and builds one
 * SyncItem per user, linked to a constituent only when exactly one match is found. ProcessRecords
 * saves every item, then its relationships and addresses, sends repository items to the gateway on
 * background tasks, repoints relationships whose primary address changed, and records the sync
 * date and a change-set history. Its finally block waits for those uploads and then calls
 * ClearCache, so the next access downloads and matches everything again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eltelix.PIA.RE7.BBInterfaces;
using clBLL.Mapping;
using clBLL.nP3Engine;
using clBLL.nSchoolInfo;
using clBLL.nSync;
using clBLL.nUserManagement;
using clEnum;
using Newtonsoft.Json;
using BelraNor.RE7DataObjects;
using BelraNor.RE7DataObjects.Contracts;
using BelraNor.Settings;
using BelraNor.Shell;
using BelraNor.Shell.ReviewChanges;

namespace BelraNor
{
    /// <summary>
    /// Every field below is static, so all callers in the process share one set of caches.
    /// ProcessRecords serialises itself with a lock, but the lazy getters do not take any lock.
    /// </summary>
    internal static class IntegrationManager
    {
        /// <summary>
        /// This is a public delegate field, not an event. NotifyProgress and OnChildProgress invoke
        /// it with a null sender, and the gateway and matcher progress is forwarded through it.
        /// </summary>
        public static EventHandler<IntegrationManagerProgressEventArgs> OnProgress;
        /// <summary>
        /// Load sets this to the moment loading started. ProcessRecords copies it at entry and
        /// stores it as the connection's LastSyncDate only after a run with no errors. The
        /// background upload in SaveRepositoryItems reads it when its task runs.
        /// </summary>
        public static DateTime LastSyncDate;
        #region Synchronization Phases

        // Contains logic responsible for each phase.
        // These are exposed as properties through this class so the nuts and bolts
        // (webservice or database access) can be abstracted behind the property.

        #region Schools, Settings, and Other Detail

        private static int _saveCount = 0;
        /// <summary>
        /// The gateway fetches this once through EnsureSchoolContextLoaded, and ClearCache drops
        /// it. A null value means it has not been fetched yet.
        /// </summary>
        private static SchoolContext _schoolContext;
        /// <summary>
        /// Resolved and cached by the SchoolName getter. Null means it has not been resolved yet.
        /// </summary>
        private static string _schoolName;

        /// <summary>
        /// EnsureConstituentCodeExpirationDatesSet fills these five dates together, each from its
        /// own settings value.
        /// </summary>
        private static DateTime? _parentGrandparentPastStudentExpirationDate;
        private static DateTime? _parentGrandparentAlumniExpirationDate;
        private static DateTime? _studentPastStudentExpirationDate;
        private static DateTime? _studentAlumniExpirationDate;
        private static DateTime? _facultyExpirationDate;
        /// <summary>
        /// Guards the five dates above. ClearCache resets it, so the dates are recomputed on the
        /// next read after a processing run.
        /// </summary>
        private static bool _constituentCodeExpirationDatesSet = false;

        /// <summary>
        /// ClearCache does not reset this flag, so the academic year end date is fetched at most
        /// once per process.
        /// </summary>
        private static bool _academicYearEndDateSet = false;
        private static DateTime? _academicYearEndDate;

        /// <summary>
        /// Holds the grade_name of every grade level whose promotion code is Graduate. It stays
        /// null if the gateway returned no grade levels.
        /// </summary>
        private static List<string> _graduatingGradeLevelIDs;
        private static bool _graduatingGradeLevelsSet = false;
        /// <summary>
        /// Built in the same loop as the ID list, joined in the style "X, Y or Z". ClearCache
        /// resets it to an empty string before it is built again.
        /// </summary>
        private static string _graduatingGradeLevelsDescription = "";

        /// <summary>
        /// Null until UseLegacyBusinessProcessing is first read. After that it caches the gateway's
        /// answer until ClearCache runs.
        /// </summary>
        private static bool? _useLegacyBusinessProcessing;

        /// <summary>
        /// Created empty on first access through SharedAddressUsageMap and dropped by ClearCache.
        /// This class only creates and clears it.
        /// </summary>
        private static Dictionary<int, List<int>> _sharedAddressUsageMap;

        /// <summary>
        /// Maps a previous primary address ID to the new one, in that order. ProcessRecords passes
        /// Key and Value to UpdateRelationshipAddresses as (previous, new).
        /// </summary>
        private static Dictionary<int, int> _updatedPrimaryAddresses;

        #endregion

        #endregion

        #region Program Lifecycle Control

        #region Threading

        /// <summary>
        /// Set by CancelProcessing and checked after each item of the first save loop in
        /// ProcessRecords. It is reset to false when the cancellation is acted on.
        /// </summary>
        private static bool _cancelProcessing = false;
        /// <summary>
        /// Lets only one ProcessRecords run at a time. A second caller blocks until the first
        /// returns.
        /// </summary>
        private static object _processRecordsLock = new object();
        /// <summary>
        /// Serialises the background tasks started by SaveRepositoryItems, so batches reach the
        /// gateway one at a time even when several tasks are queued.
        /// </summary>
        private static object _saveRepositoryItemsLock = new object();

        #endregion

        #region Progress Notifications

        /// <summary>
        /// Raises OnProgress only when a handler is attached. Counts of 0/0 are used for phases
        /// with no item count.
        /// </summary>
        public static void NotifyProgress(IntegrationPhase phase, int index, int totalCount, string description)
        {
            if (OnProgress != null)
            {
                OnProgress(null, new IntegrationManagerProgressEventArgs(phase, index, totalCount, description));
            }
        }

        /// <summary>
        /// Handler attached to the gateway and the record matcher. It re-raises their progress
        /// through OnProgress with a null sender and drops null arguments.
        /// </summary>
        private static void OnChildProgress(object sender, IntegrationManagerProgressEventArgs args)
        {
            if (args != null && OnProgress != null)
            {
                OnProgress(null, args);
            }
        }

        #endregion

        #region Loading

        /// <summary>
        /// One-shot flags read by Load. Each is reset to false inside the branch that uses it, so
        /// the following Load falls back to the default selection.
        /// </summary>
        public static bool LoadFromUnmatchedRecords { get; set; }
        public static bool LoadAllLinkedRecords { get; set; }

        /// <summary>
        /// Calls the Gateway to get data from the Partner Server, then transforms that
        /// data into an in-memory structure which is loaded into the _torbeRaData field.
        /// </summary>
        private static void Load()
        {
            // Captured before any download. It becomes LastSyncDate, which ProcessRecords later
            // persists and the next Load passes to GetChangedUsers.
            DateTime loadTime = DateTime.Now;

            ConnectionSettings credentials = PluginMain.ConnectionSettings;

            // The link creation date is persisted only when a session context exists. LastSyncDate
            // is still set either way.
            if (PluginMain.SessionContext != null)
            {
                SaveLastLinkCreationDate(credentials, loadTime);
            }

            LastSyncDate = loadTime;

            NotifyProgress(IntegrationPhase.DownloadingTorbeRaData, 0, 0, "");

            // A new gateway is built from the stored credentials on each call. This pattern
            // repeats throughout the class.
            TorbeRaGateway gateway = new TorbeRaGateway(credentials.TorbeRaUserName, credentials.TorbeRaPasswordDecrypted, credentials.TorbeRaURLAsString);
            gateway.OnProgress += OnChildProgress;

            if (LoadFromUnmatchedRecords)
            {
                // Only process records which were listed as unmatched.
                _allData = gateway.GetAllUsers();
                // _allData keeps the full download, because LoadRelationshipsNotInConfirmedMatches
                // looks related users up in it. Only users whose ID appears in the unconfirmed
                // list are kept for processing.
                _torbeRaData = _allData.Where(u => PluginMain.UnconfirmedRecords.RecordList.Any(r => r.TorbeRaID == u.user_id)).ToList();
                // Cleared so the next Load does not repeat the unmatched-only selection.
                LoadFromUnmatchedRecords = false;
            }
            else if (credentials.LastSyncDate == null | LoadAllLinkedRecords)
            {
                // Process all records not already listed as unmatched.
                _allData = gateway.GetAllUsers().Where(u => !PluginMain.UnconfirmedRecords.RecordList.Any(r => r.TorbeRaID == u.user_id)).ToList();
                // Both fields refer to the same list, so the sort below reorders _allData as well.
                _torbeRaData = _allData;
                LoadAllLinkedRecords = false;
            }
            else
            {
                // Taken when a previous sync date exists and neither flag is set. This path sets
                // only _torbeRaData and leaves _allData as it was.
                LoadChangedRecords(credentials, gateway);
            }

            // CompareUserExtendedSync orders users with null entries first, then blank last names,
            // then by last name and first name.
            if (_torbeRaData != null)
            {
                // Sort list to enable paging.
                _torbeRaData.Sort(CompareUserExtendedSync);
            }
            else
            {
                // Replacing null with an empty list means IsLoaded reports true after any
                // completed Load.
                _torbeRaData = new List<UserExtendedSync>();
            }

            // Dropping the item list makes the next read of SyncItems re-run matching against the
            // new data. Unlike ClearCache, the old items are not disposed here.
            _syncItems = null;
        }

        /// <summary>
        /// True once Load has produced a list, even an empty one.
        /// </summary>
        public static bool IsLoaded
        {
            get { return _torbeRaData != null; }
        }

        /// <summary>
        /// Writes the date into the settings object and persists it through the current session
        /// context.
        /// </summary>
        private static void SaveLastLinkCreationDate(ConnectionSettings settings, DateTime date)
        {
            settings.LastLinkCreationDate = date;
            settings.Save(PluginMain.SessionContext);
        }

        /// <summary>
        /// Loads previously confirmed record matches.
        /// </summary>
        public static void LoadFromConfirmedMatches(IDictionary<UserExtendedSync, int?> matches)
        {
            // Replaces any existing item list without matching. A null value in the dictionary
            // creates an item with no constituent ID.
            _syncItems = new List<SyncItem>();
            foreach (var kvp in matches)
            {
                _syncItems.Add(new SyncItem(kvp.Key, kvp.Value, PluginMain.SessionContext));

                // This reads _torbeRaData and _allData directly, so Load must already have filled
                // both. Items it adds also count in the duplicate check for later keys.
                LoadRelationshipsNotInConfirmedMatches(kvp.Key);
            }

            // Sorted with the same name order as TorbeRaData, so the confirmed list pages in the
            // same sequence.
            _syncItems.Sort(CompareSyncItem);
        }

        /// <summary>
        /// As records are loaded from confirmed matches, such as after a push, the links may need to be refreshed.
        /// </summary>
        /// <remarks>
        /// Push sends relationships from TorbeRa only if the related person is within Process Dates. Records
        /// confirmed outside Process Dates can create a situation where the relationship is sent when the related
        /// person is within Process Dates. When pushing, we should also load records for related people so we remain
        /// synchronized.
        /// </remarks>
        private static void LoadRelationshipsNotInConfirmedMatches(UserExtendedSync user)
        {
            if (user.RelationshipList == null)
            {
                return;
            }

            foreach (RelationshipSync relationship in user.RelationshipList)
            {
                RecordConstituency relatedPersonRecordConstituency = null;
                // The relation ID is compared against user_id values in the loaded lists below.
                int relationId = relationship.GetRelationId();

                // A related person is added only when all of these hold: it has a vendor ID, that
                // ID is known locally, the local record is a constituent, and the person is
                // neither in the downloaded set nor already a sync item.
                if (!string.IsNullOrEmpty(relationship.RelatedUserVendorId)
                    && RecordConstituencies.TryGetValue(relationship.RelatedUserVendorId, out relatedPersonRecordConstituency)
                    && relatedPersonRecordConstituency.IsConstituent
                    && _torbeRaData.All(w => w.user_id != relationId)
                    && _syncItems.All(s => s.TorbeRaUserId != relationId))
                {
                    // SingleOrDefault returns null when the user is absent and throws when more
                    // than one user shares the ID.
                    var relatedUser = _allData.SingleOrDefault(a => a.user_id == relationId);
                    if (relatedUser != null)
                    {
                        // The new item is linked straight to the local constituent found through
                        // the vendor ID.
                        _syncItems.Add(new SyncItem(relatedUser, relatedPersonRecordConstituency.ID, PluginMain.SessionContext));
                    }
                }
            }
        }

        /// <summary>
        /// Downloads users changed since the stored sync date and skips anyone already in the
        /// unconfirmed list. Unlinked users whose spouse is still unconfirmed are moved into that
        /// list as well.
        /// </summary>
        private static void LoadChangedRecords(ConnectionSettings settings, TorbeRaGateway gateway)
        {
            UnconfirmedRecords unconfirmedRecords = PluginMain.UnconfirmedRecords;

            // LastSyncDate.Value is safe here because Load calls this method only when the stored
            // date is not null.
            var allChangedUsers = gateway.GetChangedUsers(settings.LastSyncDate.Value).Where(u => !unconfirmedRecords.RecordList.Any(r => r.TorbeRaID == u.user_id)).ToList();

            // Example: if an unlinked user 12 lists user 40 as spouse, and 40 is unconfirmed, then
            // 12 is selected. A user without vendor_external_id also counts as unlinked.
            var unconfirmedSpouses = allChangedUsers.Where(u => (string.IsNullOrEmpty(u.vendor_external_id) || !LinkedUsers.ContainsKey(u.vendor_external_id))
                && u.RelationshipList != null
                && u.RelationshipList.Any(r => r.IsSpouse() && unconfirmedRecords.RecordList.Any(uc => uc.TorbeRaID == r.GetRelationId())))
                .Select(u => u.user_id).ToList();

            if (unconfirmedSpouses.Any())
            {
                // The unconfirmed list is saved, so later change-based loads keep excluding these
                // users as well.
                unconfirmedRecords.RecordList.AddRange(unconfirmedSpouses.Select(s => new UnconfirmedRecord() { TorbeRaID = s.Value }));
                unconfirmedRecords.Save(PluginMain.SessionContext);
            }

            // Removes the newly unconfirmed spouses from this run's working set.
            _torbeRaData = allChangedUsers.Where(c => !unconfirmedSpouses.Contains(c.user_id)).ToList();
        }

        #endregion

        #region Matching

        /// <summary>
        /// Disposes every sync item and drops all per-run caches, so each lazy property reloads on
        /// its next read. It does not reset the academic year end date, recordMatcher or
        /// cancelLoad.
        /// </summary>
        public static void ClearCache()
        {
            if (_syncItems != null)
            {
                foreach (SyncItem item in _syncItems)
                {
                    item.Dispose();
                }

                _syncItems = null;
            }

            _allData = null;
            _torbeRaData = null;
            _torbeRaUserMap = null;
            _torbeRaRecordMap = null;
            _torbeRaAddressMap = null;
            _linkedUsers = null;
            _enrolledUsers = null;
            _recordConstituencies = null;
            _convertedToConstituents = null;

            _sharedAddressUsageMap = null;
            _updatedPrimaryAddresses = null;

            _constituentCodeExpirationDatesSet = false;
            _schoolContext = null;
            _schoolName = null;

            _graduatingGradeLevelsSet = false;
            _graduatingGradeLevelIDs = null;
            _graduatingGradeLevelsDescription = "";

            _useLegacyBusinessProcessing = null;
        }
        #endregion

        #region Processing

        /// <summary>
        /// Runs the whole save under _processRecordsLock. Errors from single items are collected
        /// and returned, and an item that fails is disposed while the rest continue. Unless a
        /// cancellation is requested, it makes three passes: records, then relationships and
        /// addresses, then relationship address updates. The finally block always waits for
        /// background uploads and then clears the caches.
        /// </summary>
        public static IList<Exception> ProcessRecords(bool saveSyncDate = true)
        {
            lock (_processRecordsLock)
            {
                // Copied first so the value stored at the end is the load time. Everything after
                // this line could otherwise observe a later LastSyncDate.
                DateTime lastSyncDate = LastSyncDate;
                SaveLastLinkCreationDate(PluginMain.ConnectionSettings, DateTime.Now);

                List<Exception> errors = new List<Exception>();

                try
                {
                    List<SyncItem> itemsChanged = new List<SyncItem>();

                    // Without loaded items, the InvalidOperationException below is caught and
                    // logged by the outer catch, and the caller receives an empty error list.
                    if (_syncItems != null)
                    {
                        NotifyProgress(IntegrationPhase.LoadingSchoolInfo, 0, 0, "");

                        // Loaded before the save loop so each item's Save finds the school context
                        // and expiration dates already cached.
                        EnsureSchoolContextLoaded();
                        EnsureConstituentCodeExpirationDatesSet();

                        int index = 1;
                        // SyncItems returns the existing list here, because _syncItems is
                        // non-null, so no new matching is started.
                        int count = SyncItems.Count;

                        foreach (SyncItem item in SyncItems)
                        {
                            try
                            {
                                NotifyProgress(IntegrationPhase.SavingRecords, index, count, item.DisplayName);

                                item.Save();
                            }
                            catch (Exception exception)
                            {
                                // The inner exception is kept as the cause, and the display name
                                // identifies the record in the log.
                                errors.Add(new Exception(string.Format("An error occurred while processing [{0}]", item.DisplayName), exception));
                                item.Dispose();
                            }

                            // Returning here still runs the finally block, which waits for uploads
                            // and clears the cache. The sync date is not saved and no history is
                            // written.
                            if (_cancelProcessing)
                            {
                                _cancelProcessing = false;
                                return errors;
                            }

                            index++;
                        }

                        // Collects the IDs of items that became constituents during the first
                        // pass. SaveRelationships receives this set in the second pass.
                        ConvertedToConstituents.UnionWith(SyncItems.Where(s => s.ConvertedToConstituent).Select(s => ((IRecordSummary)s).ID));

                        List<RepositoryItem> repositoryMap = new List<RepositoryItem>();

                        // Track which records have been fully processed.
                        HashSet<int> finalizedConstituents = new HashSet<int>();

                        // The index restarts for the second pass. count is reused because this
                        // pass covers the same items.
                        index = 1;
                        foreach (var item in SyncItems)
                        {
                            try
                            {
                                NotifyProgress(IntegrationPhase.SavingRelationships, index, count, item.DisplayName);
                                // A failure here is reported per item, and the loop goes on with
                                // the next item.
                                PerformFinalSave(itemsChanged, repositoryMap, finalizedConstituents, item);
                            }
                            catch (Exception exception)
                            {
                                errors.Add(new Exception(string.Format("An error occurred while saving relationships for [{0}]", item.DisplayName), exception));
                                item.Dispose();
                            }

                            // Once more than 500 entries have built up, they are sent in a
                            // background batch. SaveRepositoryItems empties the list after
                            // starting that batch.
                            if (repositoryMap.Count > 500)
                            {
                                SaveRepositoryItems(repositoryMap);
                            }

                            index++;
                        }

                        // Sends whatever is left. This does nothing when the list is empty.
                        SaveRepositoryItems(repositoryMap);

                        index = 1;
                        // Read only after the relationship pass, so it includes any entries added
                        // while items were finalised.
                        count = UpdatedPrimaryAddresses.Count;

                        foreach (KeyValuePair<int, int> kvp in UpdatedPrimaryAddresses)
                        {
                            try
                            {
                                NotifyProgress(IntegrationPhase.UpdatingRelationshipAddresses, index, count, "");
                                UpdateRelationshipAddresses(kvp.Key, kvp.Value);
                            }
                            catch (Exception exception)
                            {
                                errors.Add(new Exception("An error occurred while updating relationship addresses", exception));
                            }

                            index++;
                        }

                        // Both operands are evaluated. The sync date is stored only when there
                        // were no errors and saveSyncDate is true. Otherwise the error list is
                        // logged, even when it is empty.
                        if (errors.Count == 0 & saveSyncDate)
                        {
                            PluginMain.ConnectionSettings.LastSyncDate = lastSyncDate;
                            PluginMain.ConnectionSettings.Save(PluginMain.SessionContext);
                        }
                        else
                        {
                            CommonLog.LogEvents(errors);
                        }

                        // History is written only when at least one item reached PerformFinalSave.
                        // The change set takes the load time as its date.
                        if (itemsChanged.Count > 0)
                        {
                            ChangeSet changeSet = new ChangeSet
                            {
                                Changes = CompileChangeSet(itemsChanged, IntegrationPhase.SavingHistory)
                            };
                            AddChangeSetToHistory(changeSet, lastSyncDate);
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("Sync Items should be loaded before processing records.");
                    }
                }
                catch (Exception ex)
                {
                    // This exception is logged but not added to errors, so it does not appear in
                    // the returned list.
                    CommonLog.LogEvent("An error occurred while processing records.", ex);
                }
                finally
                {
                    // Polls once a second until every upload task started by SaveRepositoryItems
                    // has decremented the counter. Only then can the caches be cleared.
                    while (_saveCount > 0)
                    {
                        Thread.Sleep(1000);
                    }

                    _saveCount = 0;

                    // Resets every cache, so the next preview downloads and matches from scratch.
                    ClearCache();
                }

                return errors;
            }
        }

        /// <summary>
        /// Only ProcessRecords checks this flag, after each item of its first loop.
        /// </summary>
        public static void CancelProcessing()
        {
            _cancelProcessing = true;
        }

        /// <summary>
        /// The item's ID joins finalizedConstituents before its relationships are saved. The set
        /// passed to SaveRelationships therefore holds this item and every constituent finalised
        /// earlier in the pass. The item's repository entries are copied out before it is disposed.
        /// </summary>
        private static void PerformFinalSave(List<SyncItem> itemsChanged, List<RepositoryItem> repositoryMap, HashSet<int> finalizedConstituents, SyncItem item)
        {
            if (item.ModifiedRecord.IsConstituent)
            {
                finalizedConstituents.Add(((IRecordSummary)item).ID);
            }

            item.SaveRelationships(finalizedConstituents, ConvertedToConstituents);

            item.SaveBusinessAddress();

            item.UpdatePrimaryAddressMap();

            repositoryMap.AddRange(item.RepositoryMap);

            itemsChanged.Add(item);

            item.Dispose();
        }

        /// <summary>
        /// Looks up every relationship that uses the old address and points each one at the new
        /// address, one save per relationship.
        /// </summary>
        private static void UpdateRelationshipAddresses(int previousPrimaryAddressId, int newPrimaryAddressId)
        {
            int[] relationshipsHavingAddress = SQLHelper.GetRelationshipsHavingAddress(PluginMain.SessionContext, previousPrimaryAddressId);

            foreach (int relationshipId in relationshipsHavingAddress)
            {
                UpdateRelationshipAddress(relationshipId, newPrimaryAddressId);
            }
        }

        private static void UpdateRelationshipAddress(int relationshipId, int newPrimaryAddressId)
        {
            // A fresh relationship object is loaded per ID and disposed after its save.
            using (IndividualRelationInternal relationship = new IndividualRelationInternal(relationshipId, PluginMain.SessionContext))
            {
                relationship.ConstitAddressID = newPrimaryAddressId;
                relationship.Save();
            }
        }

        /// <summary>
        /// Duplicates are removed by (InternalId, ObjectType), keeping the first entry. ToList
        /// builds a separate list, so clearing repositoryMap afterwards does not affect the running
        /// upload. The counter is raised before the task starts, so the wait in ProcessRecords
        /// cannot miss it.
        /// </summary>
        private static void SaveRepositoryItems(List<RepositoryItem> repositoryMap)
        {
            if (repositoryMap.Count > 0)
            {
                Interlocked.Increment(ref _saveCount);

                List<RepositoryItem> distinctRepositoryItems = repositoryMap.GroupBy(r => new
                {
                    r.InternalId,
                    r.ObjectType
                }).Select(r => r.First()).ToList();

                Task.Run(() =>
                {
                    try
                    {
                        lock (_saveRepositoryItemsLock)
                        {
                            ConnectionSettings credentials = PluginMain.ConnectionSettings;
                            TorbeRaGateway gateway = new TorbeRaGateway(credentials.TorbeRaUserName, credentials.TorbeRaPasswordDecrypted, credentials.TorbeRaURLAsString);
                            // LastSyncDate is read when the task runs, not when the batch was
                            // queued.
                            gateway.UpdateRepositoryItems(distinctRepositoryItems, LastSyncDate);
                        }
                    }
                    catch (Exception exception)
                    {
                        // An upload failure is only logged. It does not reach ProcessRecords'
                        // error list and does not stop the sync date from being saved.
                        CommonLog.LogEvent("An error occurred while submitting repository items to the \"on\" products.", exception);
                    }
                    finally
                    {
                        // Decremented in finally, so a failed upload still releases the wait in
                        // ProcessRecords.
                        Interlocked.Decrement(ref _saveCount);
                    }
                });

                repositoryMap.Clear();
            }
        }

        /// <summary>
        /// Produces one Update per difference. For example, an item with two differences gives two
        /// Updates with the same RecordId and name. Each item is disposed after it has been read. A
        /// null sequence yields an empty list.
        /// </summary>
        public static List<Update> CompileChangeSet(IEnumerable<SyncItem> syncItems, IntegrationPhase phase)
        {
            List<Update> changes = new List<Update>();

            if (syncItems != null)
            {
                SyncItem[] syncItemArray = syncItems.ToArray();
                for (int i = 0; i < syncItemArray.Length; i++)
                {
                    SyncItem syncItem = syncItemArray[i];
                    NotifyProgress(phase, i + 1, syncItemArray.Length, syncItem.DisplayName);

                    foreach (var difference in syncItem.Differences)
                    {
                        changes.Add(new Update
                        {
                            RecordId = ((IRecordSummary)syncItem).ID,
                            Name = syncItem.DisplayName,
                            ChangeDate = syncItem.DisplayDateChanged,
                            WhatChanged = difference.Difference,
                            ChangedFrom = difference.Before,
                            ChangedTo = difference.After
                        });
                    }

                    syncItem.Dispose();

                    // cancelLoad is set by CancelLoad when no matcher exists. The flag is reset
                    // and the changes gathered so far are returned.
                    if (cancelLoad)
                    {
                        cancelLoad = false;
                        return changes;
                    }
                }
            }

            return changes;
        }

        #endregion

        #region History

        /// <summary>
        /// Inserts a summary into the persisted index, saves the full change set as its own stream,
        /// and reports the new ID to the server. The stream name depends on the summary's ID, so
        /// the summary is created first.
        /// </summary>
        private static void AddChangeSetToHistory(ChangeSet changeSet, DateTime changeDate)
        {
            // Show the change set in the UI
            ChangeSetIndex changeSetIndex = PluginMain.ChangeSetIndex;
            if (changeSetIndex.ChangeSets == null)
            {
                changeSetIndex.ChangeSets = new List<ChangeSetSummary>();
            }

            var changeSetSummary = new ChangeSetSummary
            {
                ID = Guid.NewGuid(),
                ChangeDate = changeDate,
                ChangeCount = changeSet.Changes.GroupBy(c => c.RecordId).Select(g => g.First()).Count()
            };
            // Inserted at position 0, so the index lists the newest change set first.
            changeSetIndex.ChangeSets.Insert(0, changeSetSummary);
            changeSetIndex.Save(PluginMain.SessionContext);

            // Save the stream for this change set
            changeSet.StreamName = "ChangeSet\\" + changeSetSummary.ID;
            changeSet.Save(PluginMain.SessionContext);

            ConnectionSettings credentials = PluginMain.ConnectionSettings;
            TorbeRaGateway gateway = new TorbeRaGateway(credentials.TorbeRaUserName, credentials.TorbeRaPasswordDecrypted, credentials.TorbeRaURLAsString);
            // The server is told the ID of the latest change set after both local saves.
            gateway.SaveLastChangeSetId(changeSetSummary.ID);
        }

        #endregion

        #region Schools & Constituencies

        /// <summary>
        /// Fetched lazily on first read and kept until ClearCache.
        /// </summary>
        public static SchoolContext SchoolContext
        {
            get
            {
                EnsureSchoolContextLoaded();
                return _schoolContext;
            }
        }

        public static string SchoolName
        {
            get
            {
                // Resolution order: first the server's name, then the school context's name when
                // the server's is empty, and finally the code table display value if one exists. A
                // non-null result is cached until ClearCache.
                if (_schoolName == null && SchoolContext != null)
                {
                    // The schoolContext sometimes doesn't have the right school name.
                    // Try to get the better value from the server first.
                    ConnectionSettings credentials = PluginMain.ConnectionSettings;
                    TorbeRaGateway gateway = new TorbeRaGateway(credentials.TorbeRaUserName, credentials.TorbeRaPasswordDecrypted, credentials.TorbeRaURLAsString);
                    _schoolName = gateway.GetSchoolName();

                    if (string.IsNullOrEmpty(_schoolName))
                    {
                        _schoolName = SchoolContext.SchoolInfo.SchoolName;
                    }

                    var codeTableValue = CodeTableServer.GetCodeTableDisplayValue(PluginMain.SessionContext, ECodeTableNumbers.tbnumSchools, _schoolName);
                    if (!string.IsNullOrEmpty(codeTableValue))
                    {
                        _schoolName = codeTableValue;
                    }
                }

                return _schoolName;
            }
        }

        /// <summary>
        /// Calls the gateway only while no context is cached. If the gateway returns null, it is
        /// asked again on the next call.
        /// </summary>
        internal static void EnsureSchoolContextLoaded()
        {
            if (_schoolContext == null)
            {
                ConnectionSettings credentials = PluginMain.ConnectionSettings;
                TorbeRaGateway gateway = new TorbeRaGateway(credentials.TorbeRaUserName, credentials.TorbeRaPasswordDecrypted, credentials.TorbeRaURLAsString);
                _schoolContext = gateway.GetSchoolContext();
            }
        }

        /// <summary>
        /// Each of the five expiration getters first makes sure all five dates are computed
        /// together.
        /// </summary>
        public static DateTime? ParentGrandparentPastStudentExpirationDate
        {
            get
            {
                EnsureConstituentCodeExpirationDatesSet();
                return _parentGrandparentPastStudentExpirationDate;
            }
        }

        public static DateTime? ParentGrandparentAlumniExpirationDate
        {
            get
            {
                EnsureConstituentCodeExpirationDatesSet();
                return _parentGrandparentAlumniExpirationDate;
            }
        }

        public static DateTime? StudentPastStudentExpirationDate
        {
            get
            {
                EnsureConstituentCodeExpirationDatesSet();
                return _studentPastStudentExpirationDate;
            }
        }

        public static DateTime? StudentAlumniExpirationDate
        {
            get
            {
                EnsureConstituentCodeExpirationDatesSet();
                return _studentAlumniExpirationDate;
            }
        }

        public static DateTime? FacultyExpirationDate
        {
            get
            {
                EnsureConstituentCodeExpirationDatesSet();
                return _facultyExpirationDate;
            }
        }

        /// <summary>
        /// Each date comes from one settings value. Parent and student settings each supply a
        /// "leaves" and a "graduates" method, and employee settings supply one.
        /// </summary>
        private static void EnsureConstituentCodeExpirationDatesSet()
        {
            if (!_constituentCodeExpirationDatesSet)
            {
                _parentGrandparentPastStudentExpirationDate = GetConstituentCodeExpirationDate(PluginMain.ParentSettings.StudentLeaves_EndParentAndGrandparentConstituentCodeMethod);
                _parentGrandparentAlumniExpirationDate = GetConstituentCodeExpirationDate(PluginMain.ParentSettings.StudentGraduates_EndParentAndGrandparentConstituentCodeMethod);
                _studentPastStudentExpirationDate = GetConstituentCodeExpirationDate(PluginMain.StudentSettings.StudentLeaves_EndConstituentCodeMethod);
                _studentAlumniExpirationDate = GetConstituentCodeExpirationDate(PluginMain.StudentSettings.StudentGraduates_EndConstituentCodeMethod);
                _facultyExpirationDate = GetConstituentCodeExpirationDate(PluginMain.EmployeeSettings.UpdateConstituentCodeTimingMode);

                _constituentCodeExpirationDatesSet = true;
            }
        }

        /// <summary>
        /// Any method other than LastDayOfAcademicYear falls back to the last day of the fiscal
        /// year.
        /// </summary>
        private static DateTime? GetConstituentCodeExpirationDate(DateMethod dateMethod)
        {
            if (dateMethod == DateMethod.LastDayOfAcademicYear)
            {
                return AcademicYearEndDate;
            }
            else
            {
                return GeneralInfo.GetLastDayOfFiscalYear(PluginMain.SessionContext);
            }
        }

        /// <summary>
        /// Picks the earliest school year ending today or later. For example, if one year ended
        /// last month and others end in three and fifteen months, the one ending in three months is
        /// chosen. If none qualify, or the gateway returns null, the result is null and stays
        /// cached.
        /// </summary>
        private static DateTime? AcademicYearEndDate
        {
            get
            {
                if (!_academicYearEndDateSet)
                {
                    ConnectionSettings credentials = PluginMain.ConnectionSettings;
                    TorbeRaGateway gateway = new TorbeRaGateway(credentials.TorbeRaUserName, credentials.TorbeRaPasswordDecrypted, credentials.TorbeRaURLAsString);

                    List<SchoolYear> schoolYears = gateway.GetSchoolYears();
                    if (schoolYears != null)
                    {
                        _academicYearEndDate = schoolYears.Where(s => s.end_school_year >= DateTime.Today)
                            .OrderBy(s => s.end_school_year).Select(s => (DateTime?)s.end_school_year).FirstOrDefault();
                    }

                    _academicYearEndDateSet = true;
                }

                return _academicYearEndDate;
            }
        }

        /// <summary>
        /// May be null when the gateway returned no grade levels.
        /// </summary>
        public static List<string> GraduatingGradeLevelIDs
        {
            get
            {
                EnsureGraduatingGradeLevelsSet();
                return _graduatingGradeLevelIDs;
            }
        }

        public static string GraduatingGradeLevelsDescription
        {
            get
            {
                EnsureGraduatingGradeLevelsSet();
                return _graduatingGradeLevelsDescription;
            }
        }

        /// <summary>
        /// Builds the ID list and a readable description in one pass. For names X, Y and Z: i=0
        /// appends "X", i=1 appends ", Y", i=2 is the last so appends " or Z", giving "X, Y or Z".
        /// Two names give "X or Y" and one name gives "X".
        /// </summary>
        private static void EnsureGraduatingGradeLevelsSet()
        {
            if (!_graduatingGradeLevelsSet)
            {
                ConnectionSettings credentials = PluginMain.ConnectionSettings;
                TorbeRaGateway gateway = new TorbeRaGateway(credentials.TorbeRaUserName, credentials.TorbeRaPasswordDecrypted, credentials.TorbeRaURLAsString);

                List<GradeLevel> gradeLevels = gateway.GetGradeLevels();
                if (gradeLevels != null)
                {
                    _graduatingGradeLevelIDs = new List<string>();
                    List<GradeLevel> graduatingGradeLevels = gradeLevels.Where(g => g.PromoteToCode == cEnum.GradeLevelPromotion.Graduate).ToList();
                    for (int i = 0; i < graduatingGradeLevels.Count; i++)
                    {
                        GradeLevel gradeLevel = graduatingGradeLevels[i];
                        _graduatingGradeLevelIDs.Add(gradeLevel.grade_name);

                        if (i > 0)
                        {
                            if (i == graduatingGradeLevels.Count - 1)
                            {
                                _graduatingGradeLevelsDescription += " or ";
                            }
                            else
                            {
                                _graduatingGradeLevelsDescription += ", ";
                            }
                        }
                        _graduatingGradeLevelsDescription += gradeLevel.grade_name;
                    }
                }

                _graduatingGradeLevelsSet = true;
            }
        }

        public static bool BusinessProcessingOptionShown { get; set; }

        /// <summary>
        /// Asks the gateway once and caches the answer until ClearCache.
        /// </summary>
        public static bool UseLegacyBusinessProcessing
        {
            get
            {
                if (!_useLegacyBusinessProcessing.HasValue)
                {
                    ConnectionSettings credentials = PluginMain.ConnectionSettings;
                    TorbeRaGateway gateway = new TorbeRaGateway(credentials.TorbeRaUserName, credentials.TorbeRaPasswordDecrypted, credentials.TorbeRaURLAsString);
                    _useLegacyBusinessProcessing = gateway.GetBusinessProcessingOption();
                }

                return _useLegacyBusinessProcessing.Value;
            }
        }

        /// <summary>
        /// Created empty on demand, so callers never see null within a run.
        /// </summary>
        public static Dictionary<int, List<int>> SharedAddressUsageMap
        {
            get
            {
                if (_sharedAddressUsageMap == null)
                {
                    _sharedAddressUsageMap = new Dictionary<int, List<int>>();
                }

                return _sharedAddressUsageMap;
            }
        }

        /// <summary>
        /// Created empty on demand. ProcessRecords reads it after the relationship pass.
        /// </summary>
        public static Dictionary<int, int> UpdatedPrimaryAddresses
        {
            get
            {
                if (_updatedPrimaryAddresses == null)
                {
                    _updatedPrimaryAddresses = new Dictionary<int, int>();
                }

                return _updatedPrimaryAddresses;
            }
        }

        #endregion

        #region Lists and Maps

        /// <summary>
        /// Full download from the first two Load paths. The related-user lookup in
        /// LoadRelationshipsNotInConfirmedMatches uses it.
        /// </summary>
        private static List<UserExtendedSync> _allData;
        /// <summary>
        /// The users to process in this run, sorted by name after Load.
        /// </summary>
        private static List<UserExtendedSync> _torbeRaData;
        private static Dictionary<int, UserExtendedSync> _torbeRaUserMap;
        private static Dictionary<int, IRecordSummary> _torbeRaRecordMap;

        /// <summary>
        /// Created empty on demand. This class only creates and clears it.
        /// </summary>
        private static Dictionary<int, MappedAddress> _torbeRaAddressMap;

        /// <summary>
        /// Maps each linked user's ExternalID to its ID. LoadChangedRecords uses it to decide
        /// whether a changed user is unlinked.
        /// </summary>
        private static Dictionary<string, int> _linkedUsers;

        /// <summary>
        /// Filled from the gateway on first read.
        /// </summary>
        private static HashSet<int> _enrolledUsers;

        /// <summary>
        /// Keyed by vendor ID string and loaded from the local database on first read.
        /// </summary>
        private static Dictionary<string, RecordConstituency> _recordConstituencies;

        private static HashSet<int> _convertedToConstituents;

        /// <summary>
        /// First access triggers Load, which downloads from the server. Repeated reads return the
        /// cached list until ClearCache.
        /// </summary>
        public static List<UserExtendedSync> TorbeRaData
        {
            get
            {
                if (_torbeRaData == null)
                {
                    Load();
                }
                return _torbeRaData;
            }
        }

        public static Dictionary<int, UserExtendedSync> TorbeRaUserMap
        {
            get
            {
                if (_torbeRaUserMap == null)
                {
                    // Every user needs a non-null user_id, and IDs must be unique, or ToDictionary
                    // throws.
                    _torbeRaUserMap = TorbeRaData.ToDictionary(r => r.user_id.Value);
                }
                return _torbeRaUserMap;
            }
        }

        public static Dictionary<int, IRecordSummary> TorbeRaRecordMap
        {
            get
            {
                if (_torbeRaRecordMap == null)
                {
                    // Only items with a TorbeRa user ID are mapped, and each ID may appear once.
                    _torbeRaRecordMap = SyncItems.Where(r => r.TorbeRaUserId != null).ToDictionary(r => r.TorbeRaUserId.Value, r => (IRecordSummary)r);
                }
                return _torbeRaRecordMap;
            }
        }

        public static Dictionary<int, MappedAddress> TorbeRaAddressMap
        {
            get
            {
                if (_torbeRaAddressMap == null)
                {
                    _torbeRaAddressMap = new Dictionary<int, MappedAddress>();
                }

                return _torbeRaAddressMap;
            }
        }

        /// <summary>
        /// ToDictionary throws if two linked users share an ExternalID.
        /// </summary>
        public static Dictionary<string, int> LinkedUsers
        {
            get
            {
                if (_linkedUsers == null)
                {
                    ConnectionSettings credentials = PluginMain.ConnectionSettings;
                    TorbeRaGateway gateway = new TorbeRaGateway(credentials.TorbeRaUserName, credentials.TorbeRaPasswordDecrypted, credentials.TorbeRaURLAsString);
                    _linkedUsers = gateway.GetLinkedUsers().ToDictionary(r => r.ExternalID, r => r.ID);
                }

                return _linkedUsers;
            }
        }

        public static HashSet<int> EnrolledUsers
        {
            get
            {
                if (_enrolledUsers == null)
                {
                    ConnectionSettings credentials = PluginMain.ConnectionSettings;
                    TorbeRaGateway gateway = new TorbeRaGateway(credentials.TorbeRaUserName, credentials.TorbeRaPasswordDecrypted, credentials.TorbeRaURLAsString);

                    _enrolledUsers = gateway.GetEnrolledUsers();
                }

                return _enrolledUsers;
            }
        }

        /// <summary>
        /// Local constituency statuses keyed by vendor ID. LoadRelationshipsNotInConfirmedMatches
        /// uses them to find related constituents.
        /// </summary>
        public static Dictionary<string, RecordConstituency> RecordConstituencies
        {
            get
            {
                if (_recordConstituencies == null)
                {
                    _recordConstituencies = SQLHelper.GetRecordConstituencyStatuses(PluginMain.SessionContext);
                }

                return _recordConstituencies;
            }
        }

        /// <summary>
        /// Created empty on demand. ProcessRecords adds converted IDs and passes the set to
        /// SaveRelationships.
        /// </summary>
        public static HashSet<int> ConvertedToConstituents
        {
            get 
            {
                if (_convertedToConstituents == null)
                {
                    _convertedToConstituents = new HashSet<int>();
                }

                return _convertedToConstituents;
            }
        }

        #endregion

        #region Statistical Collections

        /// <summary>
        /// Recomputed on each read. Unlinked items are grouped by their GroupingMode, and a group
        /// exists only when it has items.
        /// </summary>
        public static IDictionary<GroupingMode, IEnumerable<SyncItem>> NewRecords
        {
            get
            {
                return SyncItems.Where(item => !item.IsLinked)
                    .GroupBy(q => q.GroupingMode)
                    .ToDictionary(q => q.Key, r => (IEnumerable<SyncItem>)r);
            }
        }

        /// <summary>
        /// With the two getters below, each linked item falls into exactly one of the three sets.
        /// An item flagged as both recent past student and recent alumni counts only as alumni.
        /// </summary>
        public static IEnumerable<SyncItem> UpdatedItems
        {
            get { return SyncItems.Where(item => item.IsLinked && !item.IsRecentPastStudent && !item.IsRecentAlumni); }
        }

        public static IEnumerable<SyncItem> RecentPastStudents
        {
            get { return SyncItems.Where(item => item.IsLinked && item.IsRecentPastStudent && !item.IsRecentAlumni); }
        }

        public static IEnumerable<SyncItem> RecentAlumni
        {
            get { return SyncItems.Where(item => item.IsLinked && item.IsRecentAlumni); }
        }

        #endregion

        /// <summary>
        /// Null means matching has not run yet, or has been reset by Load or ClearCache.
        /// </summary>
        private static List<SyncItem> _syncItems;

        /// <summary>
        /// On first read, clears the rule and code table caches, loads the data and runs the
        /// matcher in MatchOnlyLinks mode. A user gets a constituent ID only when exactly one match
        /// is found. Zero or several matches leave the item unlinked.
        /// </summary>
        public static List<SyncItem> SyncItems
        {
            get
            {
                if (_syncItems == null)
                {
                    // Make sure there are no rule caches, as records may have changed since last preview.
                    BusinessRules.ClearCache();
                    CodeTableServer.ClearCache();

                    var wpdata = TorbeRaData;
                    _syncItems = new List<SyncItem>();
                    if (wpdata != null)
                    {
                        RecordMatcherOptions options = new RecordMatcherOptions();
                        options.LinkBehavior = RecordMatcherLinkBehavior.MatchOnlyLinks;
                        // Stored in the static field, so CancelLoad can reach the matcher while
                        // FindMatches runs.
                        using (recordMatcher = new RecordMatcher(options))
                        {
                            recordMatcher.OnProgress += OnChildProgress;
                            // AddRange enumerates the Select inside the using block, so
                            // recordMatcher is still live when RemoveFromRecordCache is called.
                            _syncItems.AddRange(recordMatcher.FindMatches(wpdata).Select(r =>
                            {
                                int? constituentID = null;

                                if (r.Value.Matches.Count == 1)
                                {
                                    IViewRecord match = r.Value.Matches.First();
                                    constituentID = match.ID;
                                    recordMatcher.RemoveFromRecordCache(match.ID);
                                }

                                return new SyncItem(r.Key, constituentID, PluginMain.SessionContext);
                            }));
                        }
                    }
                }
                return _syncItems;
            }
        }

        /// <summary>
        /// Compares items by their modified user data, using the same order as the downloaded list.
        /// </summary>
        internal static int CompareSyncItem(SyncItem a, SyncItem b)
        {
            return CompareUserExtendedSync(a.ModifiedUserExtended, b.ModifiedUserExtended);
        }

        /// <summary>
        /// Order: null users first, then blank last names, then last name compared
        /// case-insensitively in the current culture. First names are compared only when both are
        /// non-empty. For example, "smith, Ann" and "Smith, bob" have equal last names, so Ann
        /// sorts first. A blank first name makes the pair equal.
        /// </summary>
        internal static int CompareUserExtendedSync(UserExtendedSync a, UserExtendedSync b)
        {
            if (a == null)
            {
                if (b == null)
                {
                    return 0;
                }
                return -1;
            }

            if (b == null)
            {
                return 1;
            }

            // For nulls/blanks, consider as the lower value on the list.
            if (string.IsNullOrEmpty(a.lastname) && !string.IsNullOrEmpty(b.lastname))
            {
                return -1;
            }
            if (!string.IsNullOrEmpty(a.lastname) && string.IsNullOrEmpty(b.lastname))
            {
                return 1;
            }

            if (!string.Equals(a.lastname, b.lastname, StringComparison.CurrentCultureIgnoreCase))
            {
                return string.Compare(a.lastname, b.lastname, StringComparison.CurrentCultureIgnoreCase);
            }

            if (!string.IsNullOrEmpty(a.firstname) && !string.IsNullOrEmpty(b.firstname))
            {
                return string.Compare(a.firstname, b.firstname, StringComparison.CurrentCultureIgnoreCase);
            }

            return 0;
        }

        /// <summary>
        /// Read and reset by CompileChangeSet. Only CancelLoad sets it.
        /// </summary>
        private static bool cancelLoad = false;

        /// <summary>
        /// Forwards to the matcher once one has been created. ClearCache does not reset
        /// recordMatcher, so after the first matching the call always goes to the matcher and the
        /// flag is no longer set.
        /// </summary>
        public static void CancelLoad()
        {
            if (recordMatcher != null)
            {
                recordMatcher.CancelLoad();
            }
            else
            {
                cancelLoad = true;
            }
        }
        private static RecordMatcher recordMatcher = null;
        #endregion

        /// <summary>
        /// Raises a LoadingHistory progress notice before reading the persisted index.
        /// </summary>
        public static IList<ChangeSetSummary> History
        {
            get
            {
                NotifyProgress(IntegrationPhase.LoadingHistory, 0, 0, "");
                // With no history the index holds an empty list, which is returned.
                return PluginMain.ChangeSetIndex.ChangeSets ?? new List<ChangeSetSummary>();
            }
        }
    }
}
