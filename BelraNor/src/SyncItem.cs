/*
 * Pairs one incoming user from the sync feed with an optional existing database record, and lazily
 * builds a modified record, a list of differences and cached classification flags from it. Shared
 * lookups such as user, record and address maps come from IntegrationManager through virtual
 * properties, so tests can swap them. Save computes differences first, then persists, records the
 * new primary address, updates the shared address map, caches the summary ID, resolves repository
 * items and releases the existing record. SaveRelationships is a separate pass and resolves
 * repository items again, and Dispose releases whatever records are still held.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Eltelix.PIA.RE7.BBInterfaces;
using clBLL.nImage;
using clBLL.nSync;
using clBLL.nUserManagement;
using clEnum.Sync;
using BelraNor.RE7DataObjects;
using BelraNor.RE7DataObjects.Contracts;
using BelraNor.Shell;


namespace BelraNor
{
    internal partial class SyncItem : IRecordSummary, IDisposable
    {
		#region Data Members

        /// <summary>
        /// Filled by LoadUserExtended from RecordPopulator. Every item is resolved after Save and
        /// after SaveRelationships, and the list is null until loaded and again after Dispose.
        /// </summary>
        internal List<RepositoryItem> RepositoryMap; 
        /// <summary>
        /// True when a matching database record exists, either through an id passed to the
        /// constructor or through the ExistingRecord setter; it selects comparison versus the
        /// new-record message in EnsureDifferencesLoaded.
        /// </summary>
        private bool _isLinked;
        /// <summary>
        /// Id of the matching database record. When present it wins over every other source in
        /// IRecordSummary.ID, and ExistingRecord uses it to load the record on demand.
        /// </summary>
        private int? _existingRecordId;
        private IRecord _existingRecord;

        private IRecord _modifiedRecord;

        /// <summary>
        /// Null means not yet computed. ReloadUserExtended resets it so the next read recomputes
        /// against a fresh modified record.
        /// </summary>
        private List<RecordComparer.DifferenceInfo> _differenceList;
        /// <summary>
        /// These nullable fields are computed once on first read of their property and then reused;
        /// none of them is reset later in this class.
        /// </summary>
        private GroupingMode? _groupingMode;
        private bool? _isRecentPastStudent;
        private bool? _isRecentAlumni;

        #endregion

		#region Protected Properties

        /// <summary>
        /// Replaceable for testing
        /// </summary>
        protected virtual IBBSessionContext SessionContext { get; set; }

        /// <summary>
        /// Replaceable for testing
        /// </summary>
        protected virtual List<UserExtendedSync> TorbeRaData
        {
            get { return IntegrationManager.TorbeRaData; }
        }

        /// <summary>
        /// Replaceable for testing
        /// </summary>
        protected virtual Dictionary<int, UserExtendedSync> TorbeRaUserMap
        {
            get { return IntegrationManager.TorbeRaUserMap; }
        }

        /// <summary>
        /// Replaceable for testing
        /// </summary>
        protected virtual Dictionary<int, IRecordSummary> TorbeRaRecordMap
        {
            get { return IntegrationManager.TorbeRaRecordMap; }
        }

        /// <summary>
        /// Replaceable for testing
        /// </summary>
        internal virtual Dictionary<int, MappedAddress> TorbeRaAddressMap
        {
            get { return IntegrationManager.TorbeRaAddressMap; }
        }

        /// <summary>
        /// Replaceable for testing
        /// </summary>
        protected virtual string SchoolName
        {
            get { return IntegrationManager.SchoolName; }
        }

        /// <summary>
        /// Replaceable for testing
        /// </summary>
        protected virtual Dictionary<int, List<int>> SharedAddressUsageMap
        {
            get { return IntegrationManager.SharedAddressUsageMap; }
        }

        /// <summary>
        /// Replaceable for testing
        /// </summary>
        internal virtual Dictionary<int, int> UpdatedPrimaryAddresses
        {
            get { return IntegrationManager.UpdatedPrimaryAddresses; }
        }

        /// <summary>
        /// Replaceable for testing
        /// </summary>
        protected virtual DateTime? ParentGrandparentPastStudentExpirationDate { get { return IntegrationManager.ParentGrandparentPastStudentExpirationDate; } }

        /// <summary>
        /// Replaceable for testing
        /// </summary>
        protected virtual DateTime? ParentGrandparentAlumniExpirationDate { get { return IntegrationManager.ParentGrandparentAlumniExpirationDate; } }

        /// <summary>
        /// Replaceable for testing
        /// </summary>
        protected virtual DateTime? StudentPastStudentExpirationDate { get { return IntegrationManager.StudentPastStudentExpirationDate; } }

        /// <summary>
        /// Replaceable for testing
        /// </summary>
        protected virtual DateTime? StudentAlumniExpirationDate { get { return IntegrationManager.StudentAlumniExpirationDate; } }

        /// <summary>
        /// Replaceable for testing
        /// </summary>
        protected virtual DateTime? FacultyExpirationDate { get { return IntegrationManager.FacultyExpirationDate; } }

        /// <summary>
        /// Replaceable for testing
        /// </summary>
        protected virtual List<string> GraduatingGradeLevels { get { return IntegrationManager.GraduatingGradeLevelIDs; } }

        /// <summary>
        /// Replaceable for testing
        /// </summary>
        protected virtual bool HasEnrollmentData { get { return IntegrationManager.EnrolledUsers.Contains(ModifiedUserExtended.user_id.Value); } }

        /// <summary>
        /// Replaceable for testing
        /// </summary>
        protected virtual bool UseLegacyBusinessProcessing { get { return IntegrationManager.UseLegacyBusinessProcessing; } }


        #endregion

		#region Constructors

        /// <summary>
        /// With no existing id the item stays unlinked, so its differences will be a single
        /// new-record message rather than a field comparison.
        /// </summary>
        public SyncItem(UserExtendedSync user, IBBSessionContext sessionContext)
        {
            Initialize(user, sessionContext);
        }

        public SyncItem(UserExtendedSync user, int? existingRecordId, IBBSessionContext sessionContext)
        {
            Initialize(user, sessionContext);

            // Only the id is stored here; the record itself is not read until ExistingRecord is
            // first accessed.
            _existingRecordId = existingRecordId;
            _isLinked = existingRecordId.HasValue;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Shared by both constructors so the session and user are always set before anything else
        /// reads them.
        /// </summary>
        private void Initialize(UserExtendedSync user, IBBSessionContext sessionContext)
        {
            SessionContext = sessionContext;
            ModifiedUserExtended = user;
        }

        /// <summary>
        /// Persist the user
        /// </summary>
        public void Save()
        {
            // A null modified record makes Save do nothing at all, including no repository
            // resolution.
            if (ModifiedRecord != null)
            {
                // Differences are captured before saving, because the existing record is read
                // lazily by id and, if first read after the save, could already reflect the saved
                // values and show no changes.
                EnsureDifferencesLoaded();

                ModifiedRecord.Save();

                // Captured after Save so the saved primary's id is known; UpdatePrimaryAddressMap
                // later compares it with PreviousPrimaryAddressId. int.Parse throws if the id is
                // not numeric.
                ModifiedRecord.Addresses.NewPrimaryAddressId = int.Parse(ModifiedRecord.Addresses.Primary.Id);
                UpdateTorbeRaAddressMap();

                // Stores the ID so IRecordSummary.ID can still answer once the record data is
                // closed down below.
                CacheRecordSummary();
                ResolveRepositoryItems();

                // The field is cleared directly rather than through the setter, so _isLinked keeps
                // its value; since _existingRecordId is kept, a later read of ExistingRecord would
                // load the record again.
                if (_existingRecord != null) { _existingRecord.Dispose(); _existingRecord = null;}
                ModifiedRecord.CloseDownDataObject();
            }
        }
        /// <summary>
        /// Null-safe, so an item whose user was never loaded passes through both save passes
        /// without error.
        /// </summary>
        private void ResolveRepositoryItems()
        {
            if (RepositoryMap != null)
            {
                foreach (var repositoryItem in RepositoryMap)
                {
                    repositoryItem.Resolve();
                }
            }
        }


        /// <summary>
        /// First writer wins: a key already in the shared map is left untouched, so when several
        /// users share an address the ids recorded come from whichever record saved it first. The
        /// historical id is set only when a historical address exists.
        /// </summary>
        private void UpdateTorbeRaAddressMap()
        {
            foreach (var item in ModifiedRecord.Addresses.TorbeRaAddresses)
            {
                if (!TorbeRaAddressMap.ContainsKey(item.Key))
                {
                    var mappedAddress = new MappedAddress();

                    mappedAddress.AddressId = int.Parse(item.Value.UpdatedAddress.AddressId);

                    if (item.Value.HistoricalAddress != null)
                    {
                        mappedAddress.HistoricalAddressId = int.Parse(item.Value.HistoricalAddress.AddressId);
                    }

                    TorbeRaAddressMap[item.Key] = mappedAddress;
                }
            }
        }

        /// <summary>
        /// Keep primary address caches in synch with Constituent's
        /// </summary>
        public void UpdatePrimaryAddressMap()
        {
            // Depends on NewPrimaryAddressId set in Save, so this must run after Save. Example:
            // previous 12 and new 40 adds 12 -> 40; previous 12 and new 12, or previous 0, adds
            // nothing.
            int oldPrimaryAddressId = ModifiedRecord.Addresses.PreviousPrimaryAddressId;

            if (oldPrimaryAddressId > 0)
            {
                int newPrimaryAddressId = ModifiedRecord.Addresses.NewPrimaryAddressId;

                if (oldPrimaryAddressId != newPrimaryAddressId)
                {
                    // Dictionary.Add throws if the same old id was already recorded by another
                    // item.
                    UpdatedPrimaryAddresses.Add(oldPrimaryAddressId, newPrimaryAddressId);
                }
            }
        }

        /// <summary>
        /// The two sets are passed through unchanged to the record; repository items are resolved
        /// even when there is no modified record.
        /// </summary>
        public void SaveRelationships(HashSet<int> finalizedConstituents, HashSet<int> convertedToConstituents)
        {
            if (ModifiedRecord != null)
            {
                ModifiedRecord.SaveRelationships(finalizedConstituents, convertedToConstituents);
            }

            ResolveRepositoryItems();
        }

        /// <summary>
        /// Keep these cached SyncItems in synch with their database record mates
        /// If one has changed, it could mean that associated other cached copies are affected,
        /// so update those no matter what.
        /// </summary>
        private void ReloadRelatives()
        {
            // For each relationship, the first cached SyncItem with a matching user id is found,
            // and only linked ones are reloaded, since unlinked items have nothing in the database
            // to refresh from.
            if ((ModifiedUserExtended != null) && (IntegrationManager.SyncItems != null))
            {
                foreach (var relationship in ModifiedUserExtended.RelationshipList)
                {
                    var relationId = relationship.GetRelationId();

                    // The second condition excludes items with no user id, which would otherwise
                    // match a relationship whose relation id is also null.
                    var syncItem = IntegrationManager.SyncItems.FirstOrDefault
                    (
                        (SyncItem s) =>
                        (
                            (s.ModifiedUserExtended.user_id == relationId) &&
                            (s.ModifiedUserExtended.user_id != null)
                        )
                    );

                    if ((syncItem != null) && (syncItem.IsLinked))
                    {
                        syncItem.ReloadUserExtended();
                    }
                }
            }
        }

        /// <summary>
        /// refresh the data in the ModifiedUserExtended member
        /// </summary>
        private void ReloadUserExtended()
        {
            // Clearing both caches makes the next access rebuild the modified record and then
            // recompute its differences in that order.
            _modifiedRecord = null;
            _differenceList = null;

            EnsureModifiedRecordLoaded();
        }

        /// <summary>
        /// Coordinate the RE7DataObjects and ModelDataObjects (Misfit)
        /// </summary>
        private void LoadUserExtended()
        {
            // Scrubbing changes the user object in place before the populator reads it, so the
            // record is built from cleaned values.
            DataScrubber.ScrubUser(ModifiedUserExtended);
            
		    // The populator receives this item, its record, the shared maps, the date limits and
		    // the plugin settings in one parameter object, and returns the repository items that
		    // the save passes resolve later.
		    RepositoryMap = RecordPopulator.LoadUserExtended(new RecordPopulator.LoadUserExtendedParameters
		        {
		            SyncItem = this,
		            Record = ModifiedRecord,
		            User = ModifiedUserExtended,
		            HasEnrollmentData = HasEnrollmentData,
		            SessionContext = SessionContext,
		            TorbeRaData = TorbeRaData,
                    TorbeRaRecordMap = TorbeRaRecordMap,
                    TorbeRaUserMap = TorbeRaUserMap,
                    SchoolName = SchoolName,
                    TorbeRaAddressMap = TorbeRaAddressMap,
                    SharedAddressUsageMap = SharedAddressUsageMap,
                    ParentGrandparentPastStudentExpirationDate = ParentGrandparentPastStudentExpirationDate,
                    ParentGrandparentAlumniExpirationDate = ParentGrandparentAlumniExpirationDate,
                    StudentPastStudentExpirationDate = StudentPastStudentExpirationDate,
                    StudentAlumniExpirationDate = StudentAlumniExpirationDate,
                    FacultyExpirationDate = FacultyExpirationDate,
		            AddressSettings = PluginMain.AddressSettings,
		            ConnectionSettings = PluginMain.ConnectionSettings,
                    DataScrubbingSettings = PluginMain.DataScrubbingSettings,
                    RoleSettings = PluginMain.RoleSettings,
                    EmployeeSettings = PluginMain.EmployeeSettings,
                    ParentSettings = PluginMain.ParentSettings,
                    StudentSettings = PluginMain.StudentSettings,
                    PhonesTiedToAddresses = PluginMain.PhonesTiedToAddresses,
                    GraduatingGradeLevels = GraduatingGradeLevels,
                    UseLegacyBusinessProcessing = UseLegacyBusinessProcessing,
		        });
        }

        #endregion

		#region Public Properties

        public bool IsLinked { get { return _isLinked; } }

        public IRecord ExistingRecord 
        {
            // A linked item loads its record read-only on first use, for the comparison.
            get
            {
                // Without a session context nothing is loaded and null is returned, even when an
                // id is known. Assigning through the setter also marks the item as linked.
                if (_existingRecord == null && _existingRecordId.HasValue && SessionContext != null)
                {
                    ExistingRecord = new Record(SessionContext, _existingRecordId.Value, true);
                }
                return _existingRecord;
            }
            private set
            {
                _existingRecord = value;
                // Keeps the linked flag in step with whether a record is actually held.
                _isLinked = _existingRecord != null;
            }
        }

        public virtual IRecord ModifiedRecord 
        {
            get
            {
                // Each read may trigger loading, so this property is not a plain field access.
                EnsureModifiedRecordLoaded();
                return _modifiedRecord;
            }
        }

        public UserExtendedSync ModifiedUserExtended{ get; set; }

        public int? TorbeRaUserId
        {
            get { return ModifiedUserExtended.user_id; }
        }

        public string ProfileUrl
        {
            get { return ModifiedUserExtended.ProfileUrl; }
        }

        /// <summary>
        /// Built from first name, last name and suffix of the incoming user, not from the database
        /// record.
        /// </summary>
        public string DisplayName { get { return SummaryItem.BuildName(ModifiedUserExtended.firstname, ModifiedUserExtended.lastname, ModifiedUserExtended.suffix); } }

        public DateTime DisplayDateChanged { get { return ModifiedUserExtended.AuditDate.Date; } }

        /// <summary>
        /// Role descriptions are joined with a bare comma, for example "Parent,Faculty"; an empty
        /// role list gives an empty string.
        /// </summary>
        public string DisplayRoleList { get { return string.Join(",",ModifiedUserExtended.RoleList.Select(s => s.role_description)); } }

        /// <summary>
        /// Retrieve the items that are different between the modified record and the existing one
        /// </summary>
        public IEnumerable<RecordComparer.DifferenceInfo> Differences
        {
            get
            {
                EnsureDifferencesLoaded();
                return _differenceList;
            }
        }

        private void EnsureDifferencesLoaded()
        {
            // With no session context nothing is computed and Differences returns null. A linked
            // item gets a field-by-field comparison of existing against modified, and an unlinked
            // one gets a single entry holding the new-record message.
            if (_differenceList == null && SessionContext != null)
            {
                EnsureModifiedRecordLoaded();

                _differenceList = IsLinked 
                    ? RecordComparer.FindDifferences(new RecordComparer.FindDifferencesParameters { Before = ExistingRecord, After = ModifiedRecord, DataScrubbingSettings = PluginMain.DataScrubbingSettings }) 
                    : new List<RecordComparer.DifferenceInfo> { new RecordComparer.DifferenceInfo { Difference = NewRecordMessageBuilder.BuildNewRecordMessage(ModifiedUserExtended, TorbeRaUserMap)} };
            }
        }

        /// <summary>
        /// Which technique was used to determine how this user should be classified
        /// </summary>
        public GroupingMode GroupingMode
        {
            get
            {
                // Computed from the user on first read only; later changes to ModifiedUserExtended
                // do not change the cached value.
                if (!_groupingMode.HasValue)
                {
                    _groupingMode = ModifiedUserExtended.GetGroupingMode();
                }

                return _groupingMode.Value;
            }
        }

        public bool IsRecentPastStudent
        {
            get
            {
                // Same once-only caching as GroupingMode.
                if (!_isRecentPastStudent.HasValue)
                {
                    _isRecentPastStudent = ModifiedUserExtended.IsRecentPastStudent();
                }

                return _isRecentPastStudent.Value;
            }
        }

        public bool IsRecentAlumni
        {
            get
            {
                // Same once-only caching as GroupingMode.
                if (!_isRecentAlumni.HasValue)
                {
                    _isRecentAlumni = ModifiedUserExtended.IsRecentAlumni();
                }

                return _isRecentAlumni.Value;
            }
        }

        /// <summary>
        /// Whether the record was supposed to be converted to a constituent
        /// Constituents are the only records that can stick official members of the family unit to the SyncItem
        /// </summary>
        public bool ConvertedToConstituent { get; set; }

        #endregion

        #region IRecordSummary Implementation
        /// <summary>
        /// Set by CacheRecordSummary during Save; null before the first save.
        /// </summary>
        private int? _recordSummaryId;

        private void CacheRecordSummary()
        {
            _recordSummaryId = ModifiedRecord.ID;
        }

        /// <summary>
        /// Sources are tried in order: existing id, then the id cached at save, then a modified
        /// record already loaded, then an existing record already held, else -1. The record fields
        /// are checked instead of the properties, so reading the ID never loads a record. Example:
        /// an unlinked item never saved and never loaded returns -1.
        /// </summary>
        int IRecordSummary.ID
        {
            get
            {
                if (_existingRecordId.HasValue)
                {
                    return _existingRecordId.Value;
                }

                if (_recordSummaryId.HasValue)
                {
                    return _recordSummaryId.Value;
                }

                if (_modifiedRecord != null)
                {
                    return ModifiedRecord.ID;
                }

                if (_existingRecord != null)
                {
                    return ExistingRecord.ID;
                }

                return -1;
            }
        }

        /// <summary>
        /// Derived from the incoming user, not from either database record.
        /// </summary>
        Gender IRecordSummary.Gender
        {
            get 
            {
                return ModifiedUserExtended.GetGender();
            }
        }

        string IRecordSummary.FirstName
        {
            get { return ModifiedUserExtended.firstname; }
        }

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Each record is disposed and cleared, so a second call finds nulls and does nothing
        /// further; RepositoryMap is dropped without resolving its items.
        /// </summary>
        public void Dispose()
        {
            if (_existingRecord != null)
            {
                _existingRecord.Dispose();
                _existingRecord = null;
            }

            if (_modifiedRecord != null)
            {
                _modifiedRecord.Dispose();
                _modifiedRecord = null;
            }

            RepositoryMap = null;
        }

        #endregion
    }
}
