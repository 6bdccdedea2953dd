/*
 * Loads user records from the TorbeRa gateway, matches them to local records as SyncItem objects,
 * and then saves those items in three passes: records, then relationships and business addresses,
 * then relationship address updates. Almost all state lives in static fields that fill lazily on
 * first access and are reset together by ClearCache. The expected order is TorbeRaData, then
 * SyncItems (or LoadFromConfirmedMatches), then ProcessRecords, which clears the cache when it
 * finishes. Repository items are sent to the gateway on background tasks, and ProcessRecords waits
 * for them before returning. Progress from this class, the gateway and the matcher is reported
 * through OnProgress.
 */
using clDAL.nP3Sqlexpress;
using ReadyExpressAdapter.PluginBase;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using clEnum;
using clEnum.nSchoolInfo;
using clEnum.nSync;
using BelraNor.Scripting;
using BelraNor.Shell.ReviewChanges;
using BelraNor.RE7DataObjects;
using BelraNor.RE7DataObjects.Contracts;
using BelraNor.Settings;
using BelraNor.Shell;
using BelraNor.Settings.Address;
using BelraNor.Settings.Employee;
using BelraNor.Settings.Parent;
using BelraNor.Settings.Student;

namespace BelraNor
{
    static partial class IntegrationManager
    {
        /// <summary>
        /// A public static delegate field rather than an event, so any caller can replace it
        /// outright. Every notification is raised with a null sender.
        /// </summary>
        public static EventHandler<IntegrationManagerProgressEventArgs> OnProgress = null;

        public static void NotifyProgress(IntegrationPhase phase, int index, int totalCount, string description)
        {
            if (OnProgress != null)
            {
                OnProgress(null, new IntegrationManagerProgressEventArgs(phase, index, totalCount, description));                
            }
        }

        /// <summary>
        /// Forwards progress raised by a gateway or matcher instance to OnProgress unchanged, and
        /// drops notifications whose args are null.
        /// </summary>
        private static void OnChildProgress(object sender, IntegrationManagerProgressEventArgs args)
        {
            if (args != null && OnProgress != null)
            {
                OnProgress(null, args);
            }
        }

        /// <summary>
        /// Set by Load to the time captured at the start of loading. ProcessRecords writes it to
        /// the settings' LastSyncDate after a clean run, and SaveRepositoryItems passes it to the
        /// gateway.
        /// </summary>
        public static DateTime LastSyncDate;
        /// <summary>
        /// Counts background repository submissions still running. It is changed only through
        /// Interlocked, and ProcessRecords waits until it reaches zero.
        /// </summary>
        private static int _saveCount = 0;

        /// <summary>
        /// A one-shot flag. Load clears it after using it, so only the next load is limited to
        /// unconfirmed records.
        /// </summary>
        public static bool LoadFromUnmatchedRecords
        {
            get;
            set;
        }

        /// <summary>
        /// A one-shot flag that forces a full download on the next Load even when a previous sync
        /// date exists. Load clears it after use.
        /// </summary>
        public static bool LoadAllLinkedRecords
        {
            get;
            set;
        }

        /// <summary>
        /// Chooses one of three sources: only the unconfirmed records, every user except
        /// unconfirmed ones, or users changed since the last sync. It then sorts the result by name
        /// and drops any matched items so they are rebuilt.
        /// </summary>
        private static void Load()
        {
            // The time is captured before the download starts, so the sync date saved later is no
            // later than the moment data was fetched.
            DateTime lastLink = DateTime.Now;
            var settings = PluginMain.ConnectionSettings;

            // Without a session context the link creation date is not persisted, but LastSyncDate
            // is still updated in memory.
            if (PluginMain.SessionContext != null)
            {
                SaveLastLinkCreationDate(settings, lastLink);
            }

            LastSyncDate = lastLink;

            NotifyProgress(IntegrationPhase.DownloadingTorbeRaData, 0, 0, "");

            var torbeRaGateway = new TorbeRaGateway(settings.TorbeRaUserName, settings.TorbeRaPasswordDecrypted, settings.TorbeRaURLAsString);
            torbeRaGateway.OnProgress += OnChildProgress;

            // Keeps every user in _allData for later relationship lookups, but queues only users
            // whose user_id appears in the unconfirmed list. For example, if users 1, 2 and 3 are
            // fetched and only 2 is unconfirmed, _torbeRaData holds just user 2.
            if (LoadFromUnmatchedRecords)
            {
                _allData = torbeRaGateway.GetAllUsers();
                _torbeRaData = _allData.Where(u => PluginMain.UnconfirmedRecords.RecordList.Any(r => r.TorbeRaID == u.user_id)).ToList();
                LoadFromUnmatchedRecords = false;
            }
            else if (settings.LastSyncDate == null || LoadAllLinkedRecords)
            {
                // In this branch _allData and _torbeRaData are the same list object, so the sort
                // below reorders both.
                _allData = torbeRaGateway.GetAllUsers().Where(u => !PluginMain.UnconfirmedRecords.RecordList.Any(r => r.TorbeRaID == u.user_id)).ToList();
                _torbeRaData = _allData;
                LoadAllLinkedRecords = false;
            }
            else
            {
                // Used when a sync date exists and no full reload was requested. This branch does
                // not assign _allData.
                LoadChangedRecords(settings, torbeRaGateway);
            }

            // Substituting an empty list makes IsLoaded true and stops TorbeRaData from calling
            // Load again on every access.
            if (_torbeRaData != null)
            {
                _torbeRaData.Sort(CompareUserExtendedSync);
            }
            else
            {
                _torbeRaData = new List<UserExtendedSync>();
            }
            // Forces SyncItems to rematch against the data that was just loaded the next time it
            // is read.
            _syncItems = null;
        }

        public static bool IsLoaded
        {
            get
            {
                return _torbeRaData != null;
            }
        }

        /// <summary>
        /// Writes the timestamp into the shared settings object and persists it immediately through
        /// the session context.
        /// </summary>
        private static void SaveLastLinkCreationDate(ConnectionSettings settings, DateTime date)
        {
            settings.LastLinkCreationDate = date;            
            settings.Save(PluginMain.SessionContext);
        }

        /// <summary>
        /// Builds sync items straight from caller-supplied pairs of user and local record id,
        /// without running the matcher. A null id is passed through as is. Each user's related
        /// constituents are then pulled in, and the final list is sorted by name.
        /// </summary>
        public static void LoadFromConfirmedMatches(IDictionary<UserExtendedSync, int?> matches)
        {
            _syncItems = new List<SyncItem>();
            foreach (var match in matches)
            {
                _syncItems.Add(new SyncItem(match.Key, match.Value, PluginMain.SessionContext));
                LoadRelationshipsNotInConfirmedMatches(match.Key);
            }
            _syncItems.Sort(CompareSyncItem);
        }

        /// <summary>
        /// Adds a sync item for each related user whose RelatedUserVendorId maps to a constituent
        /// record, as long as that user is neither in the loaded data nor already a sync item. For
        /// example, if user 10 relates to user 20 with vendor id X, X maps to constituent 500, and
        /// user 20 is found only in _allData, then a SyncItem for user 20 with id 500 is added.
        /// </summary>
        private static void LoadRelationshipsNotInConfirmedMatches(UserExtendedSync user)
        {
            if (user.RelationshipList != null)
            {
                foreach (RelationshipSync relationship in user.RelationshipList)
                {
                    RecordConstituency constituency;

                    int relationId = relationship.GetRelationId();
                    if (!string.IsNullOrEmpty(relationship.RelatedUserVendorId) &&
                        RecordConstituencies.TryGetValue(relationship.RelatedUserVendorId, out constituency) && constituency.IsConstituent &&
                        !_torbeRaData.Any(w => w.user_id == relationId) &&
                        !_syncItems.Any(s => s.TorbeRaUserId == relationId))
                    {
                        // SingleOrDefault throws if _allData holds more than one user with this
                        // id. It returns null when there is none, and no item is added in that
                        // case.
                        var user2 = _allData.SingleOrDefault(a => a.user_id == relationId);
                        if (user2 != null)
                        {
                            _syncItems.Add(new SyncItem(user2, constituency.ID, PluginMain.SessionContext));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fetches users changed since the stored sync date and leaves out anyone already
        /// unconfirmed. Unlinked changed users who are spouses of an unconfirmed record are moved
        /// into the unconfirmed list, which is persisted, and are kept out of _torbeRaData.
        /// </summary>
        private static void LoadChangedRecords(ConnectionSettings settings, TorbeRaGateway gateway)
        {
            var unconfirmedRecords = PluginMain.UnconfirmedRecords;

            // Load calls this only when settings.LastSyncDate is not null, so reading Value here
            // does not throw.
            var changedUsers = gateway.GetChangedUsers(settings.LastSyncDate.Value).Where(u => !unconfirmedRecords.RecordList.Any(r => r.TorbeRaID == u.user_id)).ToList();
            
            // Get unlinked spouses of unconfirmed records
            var unconfirmedSpouses = changedUsers.Where(u =>
                (string.IsNullOrEmpty(u.vendor_external_id) || !LinkedUsers.ContainsKey(u.vendor_external_id)) && 
                u.RelationshipList != null && u.RelationshipList.Any(r => r.IsSpouse() 
                && unconfirmedRecords.RecordList.Any(uc => uc.TorbeRaID == r.GetRelationId()))).Select(u => u.user_id).ToList();

            // For example, if changed user 8 has no linked vendor id and is a spouse of
            // unconfirmed user 4, user 8 is appended to the unconfirmed records, saved, and
            // excluded from this load.
            if (unconfirmedSpouses.Any())
            {
                unconfirmedRecords.RecordList.AddRange(unconfirmedSpouses.Select(s => new UnconfirmedRecord { TorbeRaID = s.Value }));
                unconfirmedRecords.Save(PluginMain.SessionContext);
            }

            _torbeRaData = changedUsers.Where(c => !unconfirmedSpouses.Contains(c.user_id)).ToList();
        }

        /// <summary>
        /// Disposes the current sync items and nulls every cached lookup, so the next access to any
        /// lazy property fetches again from the gateway. LastSyncDate and the two load flags are
        /// not reset here.
        /// </summary>
        public static void ClearCache()
        {
            if (_syncItems != null)
            {
                foreach (var item in _syncItems)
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

            // Clearing these flags makes the Ensure methods recompute their values on the next
            // access.
            _constituentCodeExpirationDatesSet = false;
            _schoolContext = null;
            _schoolName = null;
            _graduatingGradeLevelsSet = false;
            _graduatingGradeLevelIDs = null;
            // This must go back to an empty string, because EnsureGraduatingGradeLevelsSet appends
            // with += and would otherwise repeat the names.
            _graduatingGradeLevelsDescription = "";
            _useLegacyBusinessProcessing = null;
        }

        /// <summary>
        /// Set by CancelProcessing and checked only after each item in the first save pass. It
        /// resets itself once it has been acted on.
        /// </summary>
        private static bool _cancelProcessing = false;
        /// <summary>
        /// Serializes whole ProcessRecords runs, so two runs never share the static caches at the
        /// same time.
        /// </summary>
        private static object _processRecordsLock = new object();

        /// <summary>
        /// Saves every sync item in three passes. A failure on one item is wrapped, added to the
        /// returned list, and processing moves on to the next item. The sync date is saved only if
        /// the run ended with no exceptions. Whatever the outcome, the method waits for background
        /// submissions and then clears all caches.
        /// </summary>
        public static IList<Exception> ProcessRecords(bool saveSyncDate=true)
        {
            lock(_processRecordsLock)
            {
                // Holds the time Load started. It becomes the stored sync date and the history
                // entry's date, whereas the link creation date below is stamped with the current
                // time.
                var priorLastSyncDate = LastSyncDate;
                SaveLastLinkCreationDate(PluginMain.ConnectionSettings, DateTime.Now);

                var exceptions = new List<Exception>();

                try
                {
                    var itemsChanged = new List<SyncItem>();
                    if (_syncItems != null)
                    {
                        NotifyProgress(IntegrationPhase.LoadingSchoolInfo, 0, 0, "");
                        // Loads the school context and expiration dates up front, under their own
                        // progress phase, instead of lazily during the first item's save.
                        EnsureSchoolContextLoaded();
                        EnsureConstituentCodeExpirationDatesSet();

                        int currentProgress = 1;
                        int total = SyncItems.Count;

                        // Save User Info
                        foreach (var item in SyncItems)
                        {
                            try
                            {
                                NotifyProgress(IntegrationPhase.SavingRecords, currentProgress, total, item.DisplayName);
                                item.Save();
                            }
                            catch (Exception inner)
                            {
                                // The failing item is disposed, but it stays in SyncItems.
                                exceptions.Add(new Exception(string.Format("An error occurred while processing [{0}]", item.DisplayName), inner));
                                item.Dispose();
                            }

                            // Returning here skips the later passes and the sync date update. The
                            // finally block still waits for pending saves and clears the cache.
                            if (_cancelProcessing)
                            {
                                _cancelProcessing = false;
                                return exceptions;
                            }
                            currentProgress++;
                        }
                        // Collected only after every item has been saved, so SaveRelationships in
                        // the next pass can see all items converted in this run.
                        ConvertedToConstituents.UnionWith(SyncItems.Where(s => s.ConvertedToConstituent).Select(s => s.ID));

                        // Save Relationships + Business Address
                        var repositoryMap = new List<RepositoryItem>();
                        // Grows as the loop advances, so each item's relationships see itself and
                        // the constituents finalized before it.
                        var finalizedConstituents = new HashSet<int>();
                        currentProgress = 1;
                        foreach (var item in SyncItems)
                        {
                            try
                            {
                                NotifyProgress(IntegrationPhase.SavingRelationships, currentProgress, total, item.DisplayName);
                                PerformFinalSave(itemsChanged, repositoryMap, finalizedConstituents, item);
                            }
                            catch (Exception inner)
                            {
                                exceptions.Add(new Exception(string.Format("An error occurred while saving relationships for [{0}]", item.DisplayName), inner));
                                item.Dispose();
                            }
                            // Flushes in batches. Once more than 500 entries have accumulated (for
                            // example 501), they are submitted in the background and the list is
                            // emptied.
                            if (repositoryMap.Count > 500)
                            {
                                SaveRepositoryItems(repositoryMap);
                            }

                            currentProgress++;
                        }
                        // Sends whatever is left. SaveRepositoryItems does nothing when the list
                        // is empty.
                        SaveRepositoryItems(repositoryMap);

                        currentProgress = 1;
                        total = UpdatedPrimaryAddresses.Count;
                        // Each key and value pair is passed to UpdateRelationshipAddresses. A
                        // failure is recorded without its display name and the loop continues.
                        foreach (var updatedPrimaryAddress in UpdatedPrimaryAddresses)
                        {
                            try
                            {
                                NotifyProgress(IntegrationPhase.UpdatingRelationshipAddresses, currentProgress, total, "");
                                UpdateRelationshipAddresses(updatedPrimaryAddress.Key, updatedPrimaryAddress.Value);
                            }
                            catch (Exception inner)
                            {
                                exceptions.Add(new Exception("An error occurred while updating relationship addresses", inner));
                            }
                            currentProgress++;
                        }

                        // Passing saveSyncDate as false, or having any per-item error, leaves the
                        // stored sync date unchanged, so the next incremental load asks for the
                        // same changes again.
                        if (exceptions.Count == 0 && saveSyncDate)
                        {
                            PluginMain.ConnectionSettings.LastSyncDate = priorLastSyncDate;
                            PluginMain.ConnectionSettings.Save(PluginMain.SessionContext);
                        }
                        else
                        {
                            CommonLog.LogEvents(exceptions);
                        }

                        if (itemsChanged.Count > 0)
                        {
                            // CompileChangeSet disposes each changed item again after reading its
                            // differences.
                            AddChangeSetToHistory(new ChangeSet { Changes = CompileChangeSet(itemsChanged, IntegrationPhase.SavingHistory) }, priorLastSyncDate);
                        }
                    }
                    else
                    {
                        // This is caught by the handler below and only logged, so the caller gets
                        // back an empty list.
                        throw new InvalidOperationException("Sync Items should be loaded before processing records.");
                    }
                }
                catch (Exception ex)
                {
                    // Errors outside the per-item handlers are logged but not added to the
                    // returned list.
                    CommonLog.LogEvent("An error occurred while processing records.", ex);
                }
                finally
                {
                    // CompareExchange with 0 and 0 is an atomic read of the counter. The loop
                    // polls once a second until every background submission has finished, which
                    // can hold the processing lock for that long.
                    while (System.Threading.Interlocked.CompareExchange(ref _saveCount, 0, 0) > 0)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                    _saveCount = 0;
                    ClearCache();
                }

                return exceptions;
            }
        }

        public static void CancelProcessing()
        {
            _cancelProcessing = true;
        }

        private static object _saveRepositoryItemsLock = new object();

        /// <summary>
        /// The order matters. The item is marked finalized before its relationships are saved, then
        /// its business address and primary address map are updated, and its repository entries are
        /// collected before it is recorded as changed and disposed.
        /// </summary>
        private static void PerformFinalSave(List<SyncItem> itemsChanged, List<RepositoryItem> repositoryMap, HashSet<int> finalizedConstituents, SyncItem item)
        {
            if (item.ModifiedRecord.IsConstituent)
            {
                finalizedConstituents.Add(item.ID);
            }
            item.SaveRelationships(finalizedConstituents, ConvertedToConstituents);
            item.SaveBusinessAddress();
            item.UpdatePrimaryAddressMap();

            repositoryMap.AddRange(item.RepositoryMap);
            itemsChanged.Add(item);
            item.Dispose();
        }

        /// <summary>
        /// Removes duplicates by the pair of InternalId and ObjectType, keeping the first entry.
        /// For example, three entries with pairs (5, A), (5, A) and (5, B) are reduced to two. The
        /// counter is raised before the task starts so the wait in ProcessRecords cannot miss it.
        /// </summary>
        private static void SaveRepositoryItems(List<RepositoryItem> repositoryMap)
        {
            if (repositoryMap.Count > 0)
            {
                System.Threading.Interlocked.Increment(ref _saveCount);
                // ToList produces a separate list, so clearing the caller's list below does not
                // affect what the task sends.
                var distinctRepositoryItems = repositoryMap.GroupBy(r => new {r.InternalId, r.ObjectType}).Select(r => r.First()).ToList();
                Task.Run(() =>
                    {
                        try
                        {
                            // Allows only one submission at a time, even when several batches are
                            // queued.
                            lock (_saveRepositoryItemsLock)
                            {
                                var settings = PluginMain.ConnectionSettings;
                                var torbeRaGateway = new TorbeRaGateway(
                                    settings.TorbeRaUserName,
                                    settings.TorbeRaPasswordDecrypted,
                                    settings.TorbeRaURLAsString);

                                torbeRaGateway.UpdateRepositoryItems(distinctRepositoryItems, LastSyncDate);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Submission failures are only logged. They are not added to
                            // ProcessRecords' exceptions, so the sync date can still be saved.
                            CommonLog.LogEvent("An error occurred while submitting repository items to the \"on\" products.", ex);
                        }
                        finally
                        {
                            System.Threading.Interlocked.Decrement(ref _saveCount);
                        }
                    });

                repositoryMap.Clear();
            }
        }

        /// <summary>
        /// Turns each item's Differences into one Update per difference, stamped with the item's
        /// id, name and change date. For example, two items with 3 and 1 differences produce 4
        /// updates. A null input returns an empty list, and every item is disposed after it is
        /// read.
        /// </summary>
        public static List<Update> CompileChangeSet(IEnumerable<SyncItem> syncItems, IntegrationPhase phase)
        {
            var updates = new List<Update>();
            if (syncItems != null)
            {
                var itemArray = syncItems.ToArray();
                for (int i = 0; i < itemArray.Length; i++)
                {
                    var item = itemArray[i];
                    NotifyProgress(phase, i+1, itemArray.Length, item.DisplayName);

                    foreach (var diff in item.Differences)
                    {
                        updates.Add(new Update
                        {
                            RecordId = item.ID,
                            Name = item.DisplayName,
                            ChangeDate = item.DisplayDateChanged,
                            WhatChanged = diff.Difference,
                            ChangedFrom = diff.Before,
                            ChangedTo = diff.After
                        });
                    }

                    item.Dispose();

                    // Checked after each item. A pending CancelLoad resets the flag and returns
                    // the updates gathered so far.
                    if (cancelLoad)
                    {
                        cancelLoad = false;
                        return updates;
                    }
                }
            }

            return updates;
        }

        /// <summary>
        /// Inserts a summary at the front of the index, so the newest entry comes first, then saves
        /// the index and the change set. The stream name is derived from the summary's Guid, which
        /// ties the two together.
        /// </summary>
        private static void AddChangeSetToHistory(ChangeSet changeSet, DateTime changeDate)
        {            
            var index = PluginMain.ChangeSetIndex;
            if (index.ChangeSets == null)
            {
                index.ChangeSets = new List<ChangeSetSummary>();
            }
            var summary = new ChangeSetSummary
            {
                ID = Guid.NewGuid(),
                ChangeDate = changeDate,
                ChangeCount = changeSet.Changes.GroupBy(c => c.RecordId).Select(g => g.First()).Count()
            };
            index.ChangeSets.Insert(0, summary);
            index.Save(PluginMain.SessionContext);
           
            changeSet.StreamName = "ChangeSet\\" + summary.ID;
            changeSet.Save(PluginMain.SessionContext);            
        }

        private static clBLL.nP3Engine.SchoolContext _schoolContext;
        /// <summary>
        /// Reading this property can trigger a gateway call. The result is cached until ClearCache
        /// runs.
        /// </summary>
        public static clBLL.nP3Engine.SchoolContext SchoolContext
        {
            get
            {
                EnsureSchoolContextLoaded();                
                return _schoolContext;
            }
        }

        private static string _schoolName;

        internal static void EnsureSchoolContextLoaded()
        {        
            if (_schoolContext == null)
            {
                var settings = PluginMain.ConnectionSettings;
                var torbeRaGateway = new TorbeRaGateway(settings.TorbeRaUserName, settings.TorbeRaPasswordDecrypted, settings.TorbeRaURLAsString);
                _schoolContext = torbeRaGateway.GetSchoolContext();
            }
        }

        private static DateTime? _parentGrandparentPastStudentExpirationDate;
        public static DateTime? ParentGrandparentPastStudentExpirationDate
        {
            get
            {
                EnsureConstituentCodeExpirationDatesSet();
                return _parentGrandparentPastStudentExpirationDate;
            }
        }

        private static DateTime? _parentGrandparentAlumniExpirationDate;
        public static DateTime? ParentGrandparentAlumniExpirationDate
        {
            get
            {
                EnsureConstituentCodeExpirationDatesSet();
                return _parentGrandparentAlumniExpirationDate;
            }
        }

        private static DateTime? _studentPastStudentExpirationDate;
        public static DateTime? StudentPastStudentExpirationDate
        {
            get
            {
                EnsureConstituentCodeExpirationDatesSet();
                return _studentPastStudentExpirationDate;
            }
        }

        private static DateTime? _studentAlumniExpirationDate;
        public static DateTime? StudentAlumniExpirationDate
        {
            get
            {
                EnsureConstituentCodeExpirationDatesSet();
                return _studentAlumniExpirationDate;
            }
        }

        private static DateTime? _facultyExpirationDate;
        public static DateTime? FacultyExpirationDate
        {
            get
            {
                EnsureConstituentCodeExpirationDatesSet();
                return _facultyExpirationDate;
            }
        }

        private static bool _constituentCodeExpirationDatesSet;
        /// <summary>
        /// Computes all five dates together once. The flag records that they were computed, so null
        /// results are not fetched again.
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

        private static DateTime? _academicYearEndDate;
        private static bool _academicYearEndDateSet;
        /// <summary>
        /// Returns the earliest school-year end that falls on or after today. For example, with
        /// years ending last June, next June and the June after, it returns next June. If no year
        /// qualifies, the result is null and is cached as such.
        /// </summary>
        private static DateTime? AcademicYearEndDate
        {
            get
            {
                if (!_academicYearEndDateSet)
                {
                    var settings = PluginMain.ConnectionSettings;
                    var torbeRaGateway = new TorbeRaGateway(settings.TorbeRaUserName, settings.TorbeRaPasswordDecrypted, settings.TorbeRaURLAsString);
                    var schoolYears = torbeRaGateway.GetSchoolYears();
                    if (schoolYears != null)
                    {
                        _academicYearEndDate = schoolYears.Where(s => s.end_school_year >= DateTime.Today).OrderBy(s => s.end_school_year).Select(s => (DateTime?)s.end_school_year).FirstOrDefault();
                    }
                    _academicYearEndDateSet = true;
                }
                return _academicYearEndDate;
            }
        }

        private static List<string> _graduatingGradeLevelIDs;
        /// <summary>
        /// Despite its name, this list holds grade_name values of the levels that promote to
        /// Graduate. It stays null when the gateway returns no grade levels.
        /// </summary>
        public static List<string> GraduatingGradeLevelIDs
        {
            get
            {
                EnsureGraduatingGradeLevelsSet();
                return _graduatingGradeLevelIDs;
            }
        }

        private static string _graduatingGradeLevelsDescription = "";
        public static string GraduatingGradeLevelsDescription
        {
            get
            {
                EnsureGraduatingGradeLevelsSet();
                return _graduatingGradeLevelsDescription;
            }
        }

        private static bool _graduatingGradeLevelsSet;
        /// <summary>
        /// Builds the list and a readable description in one pass, inserting ", " between names and
        /// " or " before the last one. For example, grades 10, 11 and 12 give "10, 11 or 12", and a
        /// single grade gives just its name.
        /// </summary>
        private static void EnsureGraduatingGradeLevelsSet()
        {
            if (!_graduatingGradeLevelsSet)
            {
                var settings = PluginMain.ConnectionSettings;
                var torbeRaGateway = new TorbeRaGateway(settings.TorbeRaUserName, settings.TorbeRaPasswordDecrypted, settings.TorbeRaURLAsString);
                var gradeLevels = torbeRaGateway.GetGradeLevels();
                if (gradeLevels != null)
                {
                    _graduatingGradeLevelIDs = new List<string>();

                    var graduatingLevels = gradeLevels.Where(g => g.PromoteToCode == clEnum.cEnum.GradeLevelPromotion.Graduate).ToList();
                    for (int i = 0; i < graduatingLevels.Count; i++)
                    {
                        var graduatingGradeLevel = graduatingLevels[i];
                        _graduatingGradeLevelIDs.Add(graduatingGradeLevel.grade_name);
                        if (i > 0)
                        {
                            if (i == graduatingLevels.Count - 1)
                            {
                                _graduatingGradeLevelsDescription += " or ";
                            }
                            else
                            {
                                _graduatingGradeLevelsDescription += ", ";
                            }
                        }
                        _graduatingGradeLevelsDescription += graduatingGradeLevel.grade_name;
                    }
                }
                _graduatingGradeLevelsSet = true;
            }
        }

        public static bool BusinessProcessingOptionShown { get; set; }

        /// <summary>
        /// Null means the option has not been fetched yet. After the first read it is cached until
        /// ClearCache.
        /// </summary>
        private static bool? _useLegacyBusinessProcessing;
        public static bool UseLegacyBusinessProcessing
        {
            get
            {
                if (_useLegacyBusinessProcessing == null)
                {
                    var settings = PluginMain.ConnectionSettings;
                    var torbeRaGateway = new TorbeRaGateway(settings.TorbeRaUserName, settings.TorbeRaPasswordDecrypted, settings.TorbeRaURLAsString);
                    _useLegacyBusinessProcessing = torbeRaGateway.GetBusinessProcessingOption();
                }
                return _useLegacyBusinessProcessing.Value;
            }
        }

        private static Dictionary<int, List<int>> _sharedAddressUsageMap;
        /// <summary>
        /// Created empty on first access. This class never adds entries to it.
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

        private static Dictionary<int, int> _updatedPrimaryAddresses;
        /// <summary>
        /// Created empty on first access. ProcessRecords' third pass walks its entries after
        /// relationships have been saved.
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

        /// <summary>
        /// The full user list from the first two Load branches. It is used to find related users
        /// that are not part of the current load.
        /// </summary>
        private static List<UserExtendedSync> _allData;
        private static List<UserExtendedSync> _torbeRaData;
        /// <summary>
        /// The first read triggers Load, which downloads users from the gateway.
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

        private static Dictionary<int, UserExtendedSync> _torbeRaUserMap;
        public static Dictionary<int, UserExtendedSync> TorbeRaUserMap
        {
            get
            {
                if (_torbeRaUserMap == null)
                {
                    // ToDictionary throws if two users share a user_id, and reading Value throws
                    // if any user_id is null.
                    _torbeRaUserMap = TorbeRaData.ToDictionary(r => r.user_id.Value);
                }
                return _torbeRaUserMap;
            }
        }

        private static Dictionary<int, IRecordSummary> _torbeRaRecordMap;
        public static Dictionary<int, IRecordSummary> TorbeRaRecordMap
        {
            get
            {
                if (_torbeRaRecordMap == null)
                {
                    // Reading this can trigger matching through SyncItems. Items without a TorbeRa
                    // id are skipped, and a duplicate id throws.
                    _torbeRaRecordMap = SyncItems.Where(r => r.TorbeRaUserId != null).ToDictionary(r => r.TorbeRaUserId.Value, r => (IRecordSummary)r);
                }
                return _torbeRaRecordMap;
            }
        }

        private static Dictionary<int, MappedAddress> _torbeRaAddressMap;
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

        private static Dictionary<string, int> _linkedUsers;
        public static Dictionary<string, int> LinkedUsers
        {
            get
            {
                if (_linkedUsers == null)
                {
                    var settings = PluginMain.ConnectionSettings;
                    var torbeRaGateway = new TorbeRaGateway(settings.TorbeRaUserName, settings.TorbeRaPasswordDecrypted, settings.TorbeRaURLAsString);

                    var linked = torbeRaGateway.GetLinkedUsers();
                    // Maps each ExternalID to its ID. A duplicate ExternalID makes ToDictionary
                    // throw.
                    _linkedUsers = linked.ToDictionary(r => r.ExternalID, r => r.ID);
                }
                return _linkedUsers;
            }
        }

        private static HashSet<int> _enrolledUsers;
        public static HashSet<int> EnrolledUsers
        {
            get
            {
                if (_enrolledUsers == null)
                {
                    var settings = PluginMain.ConnectionSettings;
                    var torbeRaGateway = new TorbeRaGateway(settings.TorbeRaUserName, settings.TorbeRaPasswordDecrypted, settings.TorbeRaURLAsString);

                    _enrolledUsers = torbeRaGateway.GetEnrolledUsers();                    
                }
                return _enrolledUsers;
            }
        }

        private static Dictionary<string, RecordConstituency> _recordConstituencies;
        private static HashSet<int> _convertedToConstituents;
        /// <summary>
        /// Filled by ProcessRecords with the ids of items converted in the first pass, and read by
        /// SaveRelationships in the second pass.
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

        /// <summary>
        /// Recomputed on every access. It groups the unlinked items by their GroupingMode.
        /// </summary>
        public static IDictionary<GroupingMode, IEnumerable<SyncItem>> NewRecords
        {
            get
            {
                return (from q in SyncItems where !q.IsLinked select q).GroupBy(q => q.GroupingMode).ToDictionary(q => q.Key, r => (IEnumerable<SyncItem>) r);
            }
        }

        public static IEnumerable<SyncItem> UpdatedItems
        {
            get
            {
                // The three linked categories never overlap. A linked item flagged as both recent
                // alumni and recent past student appears only in RecentAlumni.
                return from item in SyncItems where item.IsLinked && !item.IsRecentPastStudent && !item.IsRecentAlumni select item;
            }
        }        
        
        public static IEnumerable<SyncItem> RecentPastStudents
        {
            get
            {
                return from item in SyncItems where item.IsLinked && item.IsRecentPastStudent && !item.IsRecentAlumni select item;
            }
        }

        public static IEnumerable<SyncItem> RecentAlumni
        {
            get
            {
                return from item in SyncItems where item.IsLinked && item.IsRecentAlumni select item;
            }
        }

        /// <summary>
        /// Read by CompileChangeSet. It is set only when CancelLoad runs while no matcher is
        /// assigned.
        /// </summary>
        private static bool cancelLoad = false;
        /// <summary>
        /// Holds the matcher while SyncItems runs, so CancelLoad can reach it from another caller.
        /// </summary>
        private static RecordMatcher recordMatcher = null;
        private static List<SyncItem> _syncItems;
        /// <summary>
        /// On first access, clears the business rule and code table caches, loads TorbeRa data, and
        /// matches it using only existing links. A user receives a local id only when exactly one
        /// match is found. With zero or several matches the id stays null and the item counts as
        /// unlinked.
        /// </summary>
        public static List<SyncItem> SyncItems
        {
            get
            {
                if (_syncItems == null)
                {
                    RE7DataObjects.BusinessRules.ClearCache();
                    CodeTableServer.ClearCache();

                    var items = TorbeRaData;
                    _syncItems = new List<SyncItem>();

                    if (items != null)
                    {
                        var options = new RecordMatcherOptions();
                        options.LinkBehavior = RecordMatcherLinkBehavior.MatchOnlyLinks;
                        using (recordMatcher = new RecordMatcher(options))
                        {
                            recordMatcher.OnProgress += OnChildProgress;

                            _syncItems.AddRange(recordMatcher.FindMatches(items).Select(r =>
                                {
                                    int? id = null;
                                    if (r.Value.Matches.Count == 1)
                                    {
                                        var constituent = r.Value.Matches.First();
                                        id = constituent.ID;
                                        // The matched record id is passed to RemoveFromRecordCache
                                        // as soon as it is assigned to a user.
                                        recordMatcher.RemoveFromRecordCache(id.Value);
                                    }

                                    return new SyncItem(r.Key, id, PluginMain.SessionContext);
                                }));
                        }
                    }
                }
                return _syncItems;
            }
        }

        /// <summary>
        /// Forwards the cancellation to the matcher if one has been assigned. Otherwise it sets the
        /// flag that CompileChangeSet checks.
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

        public static IList<ChangeSetSummary> History
        {
            get
            {
                NotifyProgress(IntegrationPhase.LoadingHistory, 0, 0, "");
                // Entries come back newest first because AddChangeSetToHistory inserts at the
                // front. When there is no history, an empty list is returned.
                return PluginMain.ChangeSetIndex.ChangeSets ?? new List<ChangeSetSummary>();
            }
        }

        internal static int CompareSyncItem(SyncItem a, SyncItem b)
        {
            return CompareUserExtendedSync(a.ModifiedUserExtended, b.ModifiedUserExtended);
        }

        /// <summary>
        /// Orders entries as follows: null comes first, then an empty last name, then last names
        /// compared case-insensitively in the current culture. First names decide only when both
        /// are non-empty. For example, "lee, Amy" sorts before "Lee, Bo", while "Lee" with no first
        /// name compares equal to "Lee, Bo".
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
    }
}
