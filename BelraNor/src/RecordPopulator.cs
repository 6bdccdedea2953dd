/*
 * Applies one WH user's synced data to an RE record and returns RepositoryItem entries that link
 * each RE object it wrote to its WH id. LoadUserExtended sets the order: bio, constituency,
 * addresses, constituent codes, education, relationships, organization relations, business
 * address, primary address and phones. Addresses, phones, educations and organizations are each
 * paired in passes: vendor import id first, then type or name, then WH-only items, then leftover
 * RE items. The resulting match list is sorted with that match class's Compare and written in
 * order with rising Sequence values. Address steps share state through
 * IAddresses.TorbeRaAddresses, which UpdateAddress fills and FixAddressSharing reads. They also
 * share sharedAddressUsageMap, a cache of record ids per RE address id that callers may reuse
 * across users.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using clBLL.nUserManagement;
using Eltelix.PIA.RE7.BBInterfaces;
using BelraNor.RE7DataObjects;
using BelraNor.RE7DataObjects.Contracts;
using BelraNor.Settings;
using clBLL.nSync;
using Phone = clBLL.nUserManagement.Phone;

namespace BelraNor
{
    internal static partial class RecordPopulator
    {
        /// <summary>
        /// Creates the "Email", "Web address" and "CC Email" entries in the phone type code table
        /// when they are absent. These are the three type names LoadUserExtended later passes to
        /// Phones.UpdatePhoneByType. Each entry has its own Exists check, so a repeated call adds
        /// only what is still missing. A null session does nothing.
        /// </summary>
        public static void EnsurePhoneTypeDefaultsExist(IBBSessionContext sessionContext)
        {
            if (sessionContext != null)
            {
                // The table server is fetched once and reused for all three checks.
                var phoneTypeTable = CodeTableServer.GetCodeTableServer(ECodeTableNumbers.tbnumPhoneTypes, sessionContext);

                if (!phoneTypeTable.Exists("Email"))
                {
                    phoneTypeTable.Create("Email", CodeTableServer.PhoneType.Email);
                }

                if (!phoneTypeTable.Exists("Web address"))
                {
                    phoneTypeTable.Create("Web address", CodeTableServer.PhoneType.WebAddress);
                }

                if (!phoneTypeTable.Exists("CC Email"))
                {
                    // "CC Email" is created with the Email phone kind, the same kind as "Email",
                    // not a kind of its own.
                    phoneTypeTable.Create("CC Email", CodeTableServer.PhoneType.Email);
                }
            }
        }

        /// <summary>
        /// Appends one RepositoryItem built from the RE object, carrying the WH id and the object
        /// type stored as an int. Nothing is deduplicated, so a WH id written twice produces two
        /// entries in the list.
        /// </summary>
        private static void UpdateRepositoryMap(List<RepositoryItem> repoMap, int whRecordId, IImportable record, RepositoryItem.ObjectTypes objectType)
        {
            // Update our repository map so we can link this record to WH
            repoMap.Add(new RepositoryItem(record) { 
                InternalId = whRecordId, 
                ObjectType = (int)objectType 
            });
        }

        /// <summary>
        /// Carries every input LoadUserExtended needs. Record and User are dereferenced without
        /// checks, so both must be set. The settings objects may be null: each helper that reads
        /// one skips its own work when it is null, such as constituent codes without ParentSettings
        /// or StudentSettings, or phone pruning without AddressSettings.
        /// </summary>
        internal class LoadUserExtendedParameters
        {
            public SyncItem SyncItem { get; set; }
            public IRecord Record { get; set; }
            public UserExtendedSync User { get; set; }
            public bool HasEnrollmentData { get; set; }
            public IBBSessionContext SessionContext { get; set; }
            /// <summary>
            /// Passed only to the constituency calculator, together with TorbeRaUserMap and
            /// GraduatingGradeLevels.
            /// </summary>
            public List<UserExtendedSync> TorbeRaData { get; set; }
            /// <summary>
            /// Keyed by the id that RelationshipSync.GetRelationId returns. It is used by the
            /// shared-address check and by relationship lookup. It must be set whenever the record
            /// is a constituent and the user has relationships, because
            /// UpdateIndividualRelationships calls TryGetValue on it without a null check.
            /// </summary>
            public Dictionary<int, IRecordSummary> TorbeRaRecordMap { get; set; }
            public Dictionary<int, UserExtendedSync> TorbeRaUserMap { get; set; }
            public string SchoolName { get; set; }
            /// <summary>
            /// Keyed by WH address_id. FixAddressSharing uses it to give synced addresses their
            /// mapped RE address id and historical id.
            /// </summary>
            public Dictionary<int, MappedAddress> TorbeRaAddressMap { get; set; }
            /// <summary>
            /// Cache from RE address id to the ids of the records that use that address.
            /// AddressSharedInREWithConstitNotInWH fills it on each miss, so a map kept across
            /// users saves database lookups.
            /// </summary>
            public Dictionary<int, List<int>> SharedAddressUsageMap { get; set; }
            /// <summary>
            /// These five dates become DateTo on constituent codes being expired. A null date
            /// leaves such a code open, because EnsureConstituentCodeExpired writes the value as it
            /// is.
            /// </summary>
            public DateTime? ParentGrandparentPastStudentExpirationDate { get; set; }
            public DateTime? ParentGrandparentAlumniExpirationDate { get; set; }
            public DateTime? StudentPastStudentExpirationDate { get; set; }
            public DateTime? StudentAlumniExpirationDate { get; set; }
            public DateTime? FacultyExpirationDate { get; set; }
            public AddressSettings AddressSettings { get; set; }
            public ConnectionSettings ConnectionSettings { get; set; }
            public DataScrubbingSettings DataScrubbingSettings { get; set; }
            public RoleSettings RoleSettings { get; set; }
            public EmployeeSettings EmployeeSettings { get; set; }
            public ParentSettings ParentSettings { get; set; }
            public StudentSettings StudentSettings { get; set; }
            /// <summary>
            /// Picks how phones are cleaned after matching. When true, phones are pruned from
            /// non-primary matched addresses. When false, Phones.RemoveDuplicatePhones runs on the
            /// primary address phones.
            /// </summary>
            public bool PhonesTiedToAddresses { get; set; }
            public List<string> GraduatingGradeLevels { get; set; }
            /// <summary>
            /// When true, WH and RE business addresses go through the ordinary address matching.
            /// When false, they are kept out of it and handled by UpdateBusinessAddress instead.
            /// </summary>
            public bool UseLegacyBusinessProcessing { get; set; }
        }

        /// <summary>
        /// Runs the full update for one user and returns the repository items that all the helpers
        /// appended. The order matters. Constituency is decided before addresses because
        /// usingSharedAddresses reads IsConstituent. FixAddressSharing must follow UpdateAddresses.
        /// SetPrimaryAddress must follow UpdateBusinessAddress, which sets BusinessAddressToSave.
        /// Phones come last, so they attach to whatever address is primary at that point.
        /// </summary>
        public static List<RepositoryItem> LoadUserExtended(LoadUserExtendedParameters parameters)
        {
            IRecord record = parameters.Record;
            UserExtendedSync user = parameters.User;
            IBBSessionContext sessionContext = parameters.SessionContext;
            Dictionary<int, IRecordSummary> torbeRaDataMap = parameters.TorbeRaRecordMap;

            // Shared output list. The user entry, addresses, phones and every other helper that
            // takes repoMap append to it.
            List<RepositoryItem> results = new List<RepositoryItem>();

            // Update our repository map so we can link this user to WH
            UpdateRepositoryMap(results, user.user_id.Value, record, RepositoryItem.ObjectTypes.User);

            // Overwrites name fields before the constituency calculation, so the calculator sees
            // the WH names.
            UpdateBio(record, user);

            // Snapshot taken before UpdateConstituencyStatus can set the flag, so the check
            // further down can detect a record that has just been converted.
            bool wasAConstituent = record.IsConstituent;

            // Can only turn a record into a constituent; a record that already is one is never
            // changed back.
            UpdateConstituencyStatus(
                    parameters.Record,
                    new ConstituencyCalculator.ConstituencyCalculatorParameters()
                    {
                        User = parameters.User,
                        SessionContext = parameters.SessionContext,
                        TorbeRaData = parameters.TorbeRaData,
                        TorbeRaUserMap = parameters.TorbeRaUserMap,
                        ParentSettings = parameters.ParentSettings,
                        StudentSettings = parameters.StudentSettings,
                        ConnectionSettings = parameters.ConnectionSettings,
                        GraduatingGradeLevels = parameters.GraduatingGradeLevels,
                        RoleSettings = parameters.RoleSettings
                    });

            // These RE addresses become the exclusion list for address matching, so ordinary
            // matching never pairs, reorders or breaks them. Because && binds tighter than ||, an
            // address flagged IsBusiness is always excluded, while one that only has Type
            // "Business" is excluded only outside legacy mode.
            List<IAddress> existingBusinessAddress = record.Addresses.Where(a => a.IsBusiness || a.Type == "Business" && !parameters.UseLegacyBusinessProcessing).ToList();

            // A constituent or a record with IntegrationID above 0 gets multi-address processing
            // and the business-address history step. Any other record keeps a single synced
            // address.
            bool usingSharedAddresses = record.IsConstituent || record.IntegrationID > 0;

            // WH "Business" addresses are filtered out unless legacy processing is on, matching
            // the exclusion of RE business addresses above. The returned matches are sorted and
            // are reused later for the primary address and for phone pruning.
            List<AddressMatch> addressMatches = UpdateAddresses(results, 
                    record.Addresses, 
                    user.AddressList.Where(a => a.address_type != "Business" || parameters.UseLegacyBusinessProcessing).ToList(), 
                    sessionContext,
                    existingBusinessAddress, 
                    parameters.SharedAddressUsageMap,
                    torbeRaDataMap,
                    parameters.DataScrubbingSettings,
                    usingSharedAddresses);
            // Must follow UpdateAddresses, which fills addresses.TorbeRaAddresses that this
            // walks.
            FixAddressSharing(record.Addresses, parameters.TorbeRaAddressMap);

            // True only for a record that became a constituent during this call.
            if (!wasAConstituent && record.IsConstituent)
            {
                // Only a record that already has a positive ID is saved here. A record without one
                // is left unsaved by this method.
                if (record.ID > 0)
                {
                    // save the record and xrefs because the new constituent code will cause stewardship plans to get created, but we cannot save the xrefs ourselves because we don't have xref IDs
                    record.Save();
                    // Runs straight after the save and before individual relationships are rebuilt
                    // further down.
                    record.RefreshRelationships();
                }

                // SyncItem is optional; without one the conversion is not reported.
                if (parameters.SyncItem != null)
                {
                    parameters.SyncItem.ConvertedToConstituent = true;
                }
            }

            // Deceased flag and date are copied for every record, constituent or not.
            UpdateDeceasedStatus(record, user);

            // UpdateConstituentCodes does nothing unless the record is a constituent. Since it
            // runs after the constituency update, a just-converted record gets its codes in this
            // same call.
            UpdateConstituentCodes(new UpdateConstituentCodesParameters() {
                Record = record,
                User = user,
                ConnectionSettings = parameters.ConnectionSettings,
                RoleSettings = parameters.RoleSettings,
                EmployeeSettings = parameters.EmployeeSettings,
                ParentSettings = parameters.ParentSettings,
                StudentSettings = parameters.StudentSettings,
                ParentGrandparentPastStudentExpirationDate = parameters.ParentGrandparentPastStudentExpirationDate,
                ParentGrandparentAlumniExpirationDate = parameters.ParentGrandparentAlumniExpirationDate,
                StudentPastStudentExpirationDate = parameters.StudentPastStudentExpirationDate,
                StudentAlumniExpirationDate = parameters.StudentAlumniExpirationDate,
                FacultyExpirationDate = parameters.FacultyExpirationDate
            });

            UpdateEducationRecords(results, 
                                    record.EducationRelations, 
                                    user, 
                                    parameters.SchoolName, 
                                    sessionContext,
                                    parameters.HasEnrollmentData);

            // Relationships are synced only for constituents. For any other record, the WH
            // relationship list is ignored in this call.
            if (record.IsConstituent)
            {
                UpdateIndividualRelationships(record.IndividualRelations, 
                                                user.RelationshipList, 
                                                record.Gender,
                                                sessionContext,
                                                torbeRaDataMap,
                                                parameters.ParentSettings);
            }

            UpdateBusinessRecords(results, 
                                  record.OrganizationRelations, 
                                  user.OccupationList,
                                  sessionContext,
                                  parameters.UseLegacyBusinessProcessing);

            // Outside legacy mode, UpdateBusinessAddress may mark or remove RE business addresses.
            // It also fills BusinessAddressToSave, which the next step reads.
            if (!parameters.UseLegacyBusinessProcessing)
            {
                UpdateBusinessAddress(record, 
                                        user.AddressList, 
                                        sessionContext,
                                        parameters.DataScrubbingSettings,
                                        usingSharedAddresses);                
            }            

            // Makes the first sorted match primary unless the pending business address is itself
            // flagged primary.
            SetPrimaryAddress(addressMatches, record.BusinessAddressToSave);

            // Never returns null, since a missing primary address is created. That gives the phone
            // steps an address to work on.
            var primaryAddress = GetPrimaryAddress(record);
            IPhones phones = primaryAddress.Phones;

            // Add all the common phone/email types if they don't already exist.
            EnsurePhoneTypeDefaultsExist(sessionContext);

            // Inactive phones never reach matching, so they are neither updated nor removed by
            // UpdatePhones.
            List<IPhone> currentActivePhones = phones.Where(p => !p.Inactive).ToList();

            // Normalize phones by resetting the special phone types... email, website, cc email
            List<IPhone> preMatchedPhones = new List<IPhone> {
                        Phones.UpdatePhoneByType(phones, currentActivePhones, "Email", user.email),
                        Phones.UpdatePhoneByType(phones, currentActivePhones, "Web address", user.personal_web),
                        Phones.UpdatePhoneByType(phones, currentActivePhones, "CC Email", user.cc_email)
                    };

            // if we're supposed to exculde phone types from RE, let's get rid of then so the "remove extra" code in UpdatePhones deletes them for us and allows RE to enforce only 1 primary address
            preMatchedPhones.AddRange(phones.Where(p => !p.Inactive && parameters.AddressSettings != null && parameters.AddressSettings.IsExcludedPhoneType(sessionContext, p.Type)));

            // The three special-type phones and any excluded-type phones are passed as the
            // exclusion list. MatchPhones filters them out, so UpdatePhones neither pairs nor
            // removes them. The WH PhoneList is then paired with the remaining active phones, and
            // any RE phone left without a partner is removed.
            UpdatePhones(results, 
                            phones, 
                            currentActivePhones, 
                            user.PhoneList, 
                            preMatchedPhones);

            // Needs AddressSettings to do anything; with null settings the pruning step leaves
            // every phone in place.
            if (parameters.PhonesTiedToAddresses)
            {
                RemoveInvalidNonPrimaryAddressPhones(addressMatches,
                                                parameters.AddressSettings, 
                                                sessionContext);
            }
            else
            {
                // since there is no address link, there are cases where we have dupe phone numbers with empty address links.  This fixes that issue.
                Phones.RemoveDuplicatePhones(phones, sessionContext);
            }

            return results;
        }

        /// <summary>
        /// Copies WH bio fields onto the record. First, last, middle, suffix and maiden names,
        /// ethnicity, religion and marital status are always copied, so a null WH value clears the
        /// RE field. Prefix, nickname, birth date and gender are copied only when WH has a value.
        /// For example, an empty WH nickname keeps the RE nickname, and a null WH middle name
        /// clears the RE middle name.
        /// </summary>
        private static void UpdateBio(IRecord record, UserExtendedSync user)
        {
            record.FirstName = user.firstname;
            record.LastName = user.lastname;

            if (!string.IsNullOrEmpty(user.prefix))
                record.Title1 = user.prefix;

            record.MiddleName = user.middlename;
            record.Suffix1 = user.suffix;
            record.MaidenName = user.maidenname;

            if (!string.IsNullOrEmpty(user.nickname))
                record.NickName = user.nickname;

            // DateTime.MinValue stands for no birth date and leaves the RE date as it is.
            if (user.dob != DateTime.MinValue)
                record.DateOfBirth = user.dob;

            Gender userGender = user.GetGender();
            // Gender.Other is treated as unknown, so it never overwrites a gender already set in
            // RE.
            if (userGender != Gender.Other)
                record.Gender = userGender;

            record.Ethnicity = user.Ethnicity;
            record.Religion = user.Religion;

            // Marital status is taken from living_status.
            record.MaritalStatus = user.living_status;
        }

        private static void UpdateDeceasedStatus(IRecord record, UserExtendedSync user)
        {
            // A null deceased flag counts as not deceased. The date is copied as it is, so a null
            // WH date clears the RE date.
            record.IsDeceased = user.deceased.HasValue ? user.deceased.Value : false;
            record.DeceasedDate = user.deceased_date;
        }

        /// <summary>
        /// Returns the record's primary address, or adds a new address, flags it primary and
        /// returns it. A caller never gets null back.
        /// </summary>
        public static IAddress GetPrimaryAddress(IRecord record)
        {
            IAddress address = record.Addresses.Primary;

            if (address == null)
            {
                address = record.Addresses.Add();
                address.SetAsPrimary();
            }

            return address;
        }

        /// <summary>
        /// One pairing of an RE address with a WH address. MatchAddresses leaves one side null for
        /// WH-only or RE-only entries, but never both.
        /// </summary>
        public class AddressMatch
        {
            public IAddress Address;
            public AddressExtended AddressExtended;

            /// <summary>
            /// Sorts WH-backed matches before RE-only ones. RE-only matches are ordered by
            /// ascending Sequence. Among WH-backed matches, a primary WH address sorts before a
            /// non-primary one; ties are ordered by address_type, ignoring case. For example, a
            /// primary "Winter" sorts before a non-primary "Home", while two non-primary matches
            /// "Home" and "Summer" sort Home first.
            /// </summary>
            public static int Compare(AddressMatch a, AddressMatch b)
            {
                if (a.AddressExtended == null && b.AddressExtended != null)
                {
                    return 1;
                }
                else if (a.AddressExtended != null && b.AddressExtended == null)
                {
                    return -1;
                }
                else if (a.AddressExtended == null && b.AddressExtended == null)
                {
                    // Sequence subtraction gives ascending order. When either RE address is
                    // missing, the pair counts as equal.
                    if (a.Address != null && b.Address != null)
                        return a.Address.Sequence - b.Address.Sequence;
                    else
                        return 0;
                }
                else
                {
                    // If A is a primary address then it gets a lower sort, otherwise leave it
                    if (a.AddressExtended.primary_ind.HasValue)
                        if (a.AddressExtended.primary_ind.Value)
                            if (!b.AddressExtended.primary_ind.HasValue || !b.AddressExtended.primary_ind.Value)
                                return -1;

                    // If B is a primary address then it gets a lower sort, otherwise leave it
                    if (b.AddressExtended.primary_ind.HasValue)
                        if (b.AddressExtended.primary_ind.Value)
                            if (!a.AddressExtended.primary_ind.HasValue || !a.AddressExtended.primary_ind.Value)
                                return 1;

                    // Reached when both or neither of the two WH addresses are primary.
                    return String.Compare(a.AddressExtended.address_type, b.AddressExtended.address_type, true);
                }
            }
        }

        /// <summary>
        /// Pairs RE addresses with WH addresses in four passes over a filtered RE list and a
        /// deduplicated WH list. Either input null gives an empty list. The result has one entry
        /// for each WH address and one for each RE address not on the exclusion list. Excluded RE
        /// addresses appear nowhere in the result, so later steps never touch them.
        /// </summary>
        public static List<AddressMatch> MatchAddresses(
            List<IAddress> addresses, 
            List<AddressExtended> addressesExtended, 
            List<IAddress> exclusionList,
            Dictionary<int, List<int>> sharedAddressUsageMap,
            Dictionary<int, IRecordSummary> torbeRaRecordMap,
            IBBSessionContext sessionContext)
        {
            // Match WH addresses with RE Addresses
            List<AddressMatch> matches = new List<AddressMatch>();

            // Exclusion is tested with Equals against each entry on the list, so the list must
            // hold the same address objects or objects that compare equal.
            if (addresses != null && addressesExtended != null)
            {
                // If we're using exclusion list, don't bother with updating those addresses, filter them out
                List<IAddress> filteredAddresses = addresses.Where(a => exclusionList == null || !exclusionList.Any(e => a.Equals(e))).ToList();

                // Deduplicated before matching so each address_id is paired once; UpdateAddress
                // later keys TorbeRaAddresses by that id.
                addressesExtended = RemoveDuplicateWHAddresses(addressesExtended);

                // Address matching strategy:
                // 1. Match all addresses that have a FK matching exactly
                // 2. Match any RE addresses that have the same type as WH addresses (unmatched)
                // 3. Handle any RE addresses without FK (adding)
                // 4. Handle any WH addresses without RE equivalent (deleting)

                foreach (AddressExtended waAddress in addressesExtended)
                {
                    // Pass one: a WH address with a vendor id is paired with the first RE address
                    // whose ImportID matches, ignoring case. This pass does not check whether that
                    // RE address was already paired.
                    if (waAddress.vendor_external_id != null)
                    {
                        IAddress waMatchedAddress = filteredAddresses.FirstOrDefault(a => string.Equals(a.ImportID, waAddress.vendor_external_id, StringComparison.OrdinalIgnoreCase));
                        if (waMatchedAddress != null)
                        {
                            matches.Add(new AddressMatch() { Address = waMatchedAddress, AddressExtended = waAddress });
                        }
                    }
                }

                // Pass two: each WH address takes the first RE address of the same type, ignoring
                // case, provided neither side is paired yet and the RE address is not shared with
                // a record outside the TorbeRa map. WH addresses paired in pass one are skipped
                // through the address_id check.
                foreach (AddressExtended waAddress in addressesExtended)
                {
                    IAddress waMatchedAddress = filteredAddresses.FirstOrDefault(a => string.Equals(a.Type, waAddress.address_type, StringComparison.OrdinalIgnoreCase) 
                            && !matches.Any(b => b.Address.Equals(a) || b.AddressExtended.address_id == waAddress.address_id) 
                            && !AddressSharedInREWithConstitNotInWH(sharedAddressUsageMap,torbeRaRecordMap, sessionContext, a.AddressId));
                    if (waMatchedAddress != null)
                    {
                        matches.Add(new AddressMatch() { Address = waMatchedAddress, AddressExtended = waAddress });
                    }                    
                }

                // Pass three: every WH address still unpaired gets a WH-only match, which later
                // creates a new RE address.
                foreach (AddressExtended waAddress in addressesExtended)
                {
                    if (!matches.Any(a => a.AddressExtended != null && a.AddressExtended.address_id == waAddress.address_id))
                    {
                        // Add unmarked addresses
                        matches.Add(new AddressMatch() { AddressExtended = waAddress });
                    }
                }

                // Pass four: every remaining RE address gets an RE-only match. The processing step
                // then clears such an address or makes it an alternate, and breaks its link.
                foreach (IAddress address in filteredAddresses)
                {
                    if (!matches.Any(a => a.Address != null && a.Address.Equals(address)))
                    {
                        matches.Add(new AddressMatch() { Address = address });
                    }
                }
            }

            return matches;
        }
        /// <summary>
        /// Sorts the list it is given in place, which reorders the caller's list, by
        /// WHAddressOrder. It then keeps the first entry for each address_id. The copy kept is
        /// therefore the best-ranked one: for two entries with id 7, one non-primary "Winter" (rank
        /// 5) and one primary (rank 0), the primary is kept. List.Sort is not stable, so which of
        /// two entries with equal rank survives is not fixed.
        /// </summary>
        private static List<AddressExtended> RemoveDuplicateWHAddresses(List<AddressExtended> addressesExtended)
        {
            //  remove duplicates (if any) because that causes a database exception if RE ever tries to save the user
            List<AddressExtended> results = new List<AddressExtended>();

            addressesExtended.Sort(
                delegate(AddressExtended a1, AddressExtended a2)
                {
                    return WHAddressOrder(a1).CompareTo(WHAddressOrder(a2));
                }
            );

            foreach (AddressExtended address in addressesExtended)
            {
                if (!results.Exists(a => a.address_id == address.address_id))
                {
                    results.Add(address);
                }
            }
            return results;
        }

        /// <summary>
        /// Ranks a WH address for deduplication: primary 0, "Home" 1, "Home 2" 2, "Business" 3,
        /// "Summer" 4, "Winter" 5, anything else 6. The primary flag wins over type. Type names are
        /// compared exactly, so "home" in lower case ranks 6.
        /// </summary>
        public static int WHAddressOrder(AddressExtended address)
        {
            if (address.primary_ind.HasValue)
            {
                if (address.primary_ind.Value)
                {
                    return 0;
                }
            }
            if (address.address_type == "Home")
            {
                return 1;
            }
            else if (address.address_type == "Home 2")
            {
                return 2;
            }
            else if (address.address_type == "Business")
            {
                return 3;
            }
            else if (address.address_type == "Summer")
            {
                return 4;
            }
            else if (address.address_type == "Winter")
            {
                return 5;
            }
            else
            {
                return 6;
            }
        }

        /// <summary>
        /// True when the RE address is also used by a record outside torbeRaDataMap, so type
        /// matching must not take it over. Missing maps, or an address id that is not a positive
        /// integer, give false. Lookups are cached in sharedAddressUsageMap, so each address id
        /// reaches the database at most once per map.
        /// </summary>
        private static bool AddressSharedInREWithConstitNotInWH(Dictionary<int, List<int>> sharedAddressUsageMap, Dictionary<int, IRecordSummary> torbeRaDataMap, IBBSessionContext sessionContext, string addressId)
        {
            if (torbeRaDataMap != null && sharedAddressUsageMap != null)
            {
                int id;

                // A new address has no positive numeric id yet, so it is never treated as shared.
                if (int.TryParse(addressId, out id) && id > 0)
                {
                    List<int> recordsUsingAddress = null;

                    // Cached lists are reused, so each address id costs at most one database query
                    // per map.
                    if (sharedAddressUsageMap.ContainsKey(id))
                    {
                        recordsUsingAddress = sharedAddressUsageMap[id];
                    }
                    else
                    {
                        // might not always work being called inside Sync, could fail with a session termination exception
                        recordsUsingAddress = SQLHelper.GetRecordsHavingAddress(sessionContext, id);
                        // The result is cached even when the list is empty, so an address used by
                        // no record is not queried again.
                        sharedAddressUsageMap.Add(id, recordsUsingAddress);
                    }

                    // True as soon as any record using the address has an ID not found among the
                    // map's summaries. For example, address 12 used by records 5 and 9, with only
                    // record 5 in the map, returns true, and pass two of matching skips that
                    // address.
                    if (recordsUsingAddress.Any(c => !torbeRaDataMap.Values.Any(v => v.ID == c)))
                    {
                        // this address is being used by some constitutents that aren't in torbeRaDataMap, don't use it, fork a new one

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Pairs the record's addresses with the WH list, sorts the pairs and writes them through
        /// the single- or multi-address path. It returns the sorted matches; LoadUserExtended
        /// reuses them for the primary address and for phone pruning. allowMultipleAddresses is the
        /// caller's usingSharedAddresses flag.
        /// </summary>
        public static List<AddressMatch> UpdateAddresses(List<RepositoryItem> repoMap, 
                                                            IAddresses addresses, 
                                                            List<AddressExtended> addressesExtended, 
                                                            IBBSessionContext sessionContext, 
                                                            List<IAddress> exclusionList,
                                                            Dictionary<int,List<int>> sharedAddressUsageMap,
                                                            Dictionary<int, IRecordSummary> torbeRaRecordMap,
                                                            DataScrubbingSettings dataScrubbingSettings,
                                                            bool allowMultipleAddresses)
        {
            // Snapshot taken before any change, so addresses added during processing never join
            // the matched set.
            List<IAddress> previousAddresses = addresses.ToList();
            IAddress previousPrimaryAddress = previousAddresses.FirstOrDefault(a => a.IsPrimary);

            int previousPrimaryAddressId;

            // Recorded only for a previous primary with a positive numeric id. A new primary
            // without such an id leaves PreviousPrimaryAddressId unset here.
            if (previousPrimaryAddress != null && int.TryParse(previousPrimaryAddress.Id, out previousPrimaryAddressId) && previousPrimaryAddressId > 0)
            {
                // make sure we accurately detect any IDs being removed from the primary spot
                addresses.PreviousPrimaryAddressId = previousPrimaryAddressId;
            }
            
            // Start by matching up existing records
            List<AddressMatch> matches = MatchAddresses(previousAddresses, 
                                                        addressesExtended, 
                                                        exclusionList,
                                                        sharedAddressUsageMap,
                                                        torbeRaRecordMap,
                                                        sessionContext);

            // Sort so the addresses with addressesExtended are at the end (where RE prefers it)
            matches.Sort(AddressMatch.Compare);

            if (allowMultipleAddresses)
            {
                ProcessMultipleAddresses(repoMap, matches, addresses, sessionContext, dataScrubbingSettings);
            }
            else
            {
                ProcessSingleAddress(repoMap, matches, addresses, sessionContext);
            }

            return matches;
        }

        /// <summary>
        /// Walks the sorted matches and gives them sequences 1, 2, 3 and so on, RE-only matches
        /// included. For an RE-only match: at sequence 1 a non-blank address is copied to history
        /// and cleared; at any other sequence it becomes an alternate. Its link is broken in both
        /// cases. A WH-backed match that differs gets a historical copy before being overwritten,
        /// and a WH-only match gets a new RE address.
        /// </summary>
        private static void ProcessMultipleAddresses(List<RepositoryItem> repoMap, List<AddressMatch> addressMatches, IAddresses addresses, IBBSessionContext sessionContext, DataScrubbingSettings dataScrubbingSettings)
        {
            // One counter for the whole list. Because WH-backed matches sort first, they take the
            // lowest sequence numbers.
            int sequence = 1;

            foreach (AddressMatch match in addressMatches)
            {
                IAddress historicalAddress = null;

                if (match.Address != null)
                {
                    if (match.AddressExtended == null)
                    {
                        // this address isn't synced from WH, it's only made it here because it's being shared
                        if (sequence == 1 && !match.Address.IsBlank)
                        {
                            // this address doesn't come from torbeRa.  But its the first address in the address list
                            // and it's not associated to any WH records.  We must have just converted this record to a constituent
                            // and the first address search returned this address as net new.  
                            // So let's wipe out the values, instead of creating a new address.
                            AddHistoricalCopy(addresses, match.Address);
                            // Clear runs after the copy, so the historical copy keeps the old
                            // values. The address object is then reused for the next step.
                            match.Address.Clear();
                        }
                        else
                        {
                            // The four home-like types pass true to SetAsAlternate; every other
                            // type passes false.
                            bool homeAddress = 
                                match.Address.Type == "Home" || 
                                match.Address.Type == "Home 2" ||
                                match.Address.Type == "Summer" ||
                                match.Address.Type == "Winter";

                            match.Address.SetAsAlternate(homeAddress); // set the type to primary for all address types except other
                        }

                        // Every RE-only address is unlinked, whether it was cleared or kept as an
                        // alternate.
                        match.Address.BreakLink();
                    }
                    else
                    {
                        // the match exists, let's check if the values are drastically different on any of the address fields.
                        if (CheckAddressDifference(match.Address, match.AddressExtended, sessionContext, dataScrubbingSettings))
                        {
                            // The copy is made before UpdateAddress below overwrites the fields,
                            // and is passed on so TorbeRaAddresses records both the new and the
                            // old address.
                            historicalAddress = AddHistoricalCopy(addresses, match.Address);
                        }
                    }
                }
                else if (match.Address == null)
                {
                    // a blank address was found on the AddressExtended, create it
                    match.Address = addresses.Add();
                }

                // historicalAddress is null except for a changed WH-backed match. The copy made
                // for an RE-only address at sequence 1 is not registered, because only WH-backed
                // matches reach TorbeRaAddresses.
                UpdateAddress(repoMap, addresses, sessionContext, match, sequence, historicalAddress);

                sequence++;
            }
        }

        /// <summary>
        /// Writes only the first sorted match at sequence 1. Because WH-backed matches sort first,
        /// that is a WH address whenever one exists. Every other match keeps its current Sequence
        /// and contents, and this path makes no historical copies.
        /// </summary>
        private static void ProcessSingleAddress(List<RepositoryItem> repoMap, List<AddressMatch> addressMatches, IAddresses addresses, IBBSessionContext sessionContext)
        {
            // With no addresses on either side there is nothing to write, and no address is
            // created here.
            if (addressMatches.Count > 0)
            {
                var match = addressMatches[0];

                if (match.Address != null)
                {
                    if (match.AddressExtended == null)
                    {
                        // this address isn't synced from WH, it's only made it here because it's being shared
                        if (!match.Address.IsBlank)
                        {
                            // this address doesn't come from torbeRa but somehow is associated with a recordId and has 
                            // a valid address... if created through conversion our duplicate logic removes the record ID 
                            // prematurely. so let's nuke this address
                            match.Address.Clear();
                        }
                        
                        // The link is broken even when the address was already blank.
                        match.Address.BreakLink();
                    }
                }
                else if (match.Address == null)
                {
                    // a new address needes to be created
                    match.Address = addresses.Add();
                }

                UpdateAddress(repoMap, addresses, sessionContext, match, 1);
            }
        }

        /// <summary>
        /// Creates a historical address and copies seven location fields into it: Country, Block,
        /// City, State, Zipcode, Region and Type. Phones and any other fields are not copied. It
        /// takes an IViewAddress, so it can also archive the business view address, and it returns
        /// the new copy.
        /// </summary>
        private static IAddress AddHistoricalCopy(IAddresses addresses, IViewAddress address)
        {
            IAddress history = addresses.AddHistoricalAddress();

            // copy core data from both the existing address and the updated address into the historical address.
            history.Country = address.Country;
            history.Block = address.Block;
            history.City = address.City;
            history.State = address.State;
            history.Zipcode = address.Zipcode;
            history.Region = address.Region;
            history.Type = address.Type;

            // make the existing address an alternate
            history.SetAsAlternate(true);

            return history;
        }

        /// <summary>
        /// Builds a view address from the WH fields, with the block from AddressFormatter and
        /// state_short preferred over province. It then runs the same comparison as for two RE
        /// addresses.
        /// </summary>
        public static bool CheckAddressDifference(IViewAddress before, AddressExtended after, IBBSessionContext sessionContext, DataScrubbingSettings settings)
        {
            IViewAddress afterConverted = new ViewAddress()
            {
                Type = after.address_type,
                Block = AddressFormatter.BuildAddressBlock(after),
                City = after.city,
                Region = after.region,
                Zipcode = after.zip,
                State = !string.IsNullOrEmpty(after.state_short) ? after.state_short : after.province,
                Country = after.country
            };

            return CheckAddressDifference(before, afterConverted, sessionContext, settings);
        }

        /// <summary>
        /// Returns true when the addresses differ enough to keep a historical copy. A field that is
        /// empty on the before side always counts as matching, so filling in a missing city or zip
        /// never triggers history. For example, before City "" against after "Boston" passes, but
        /// "Salem" against "Boston" fails and returns true. Fields are checked in order and the
        /// first failure decides.
        /// </summary>
        public static bool CheckAddressDifference(IViewAddress before, IViewAddress after, IBBSessionContext sessionContext, DataScrubbingSettings settings)
        {
            string beforeBlock;
            string afterBlock;

            // With scrubbing on, both blocks go through the same abbreviation scrub, so a
            // difference only in abbreviations is not reported. A null settings object compares
            // the raw blocks.
            if (settings != null && settings.CleanupAddressAbbreviations)
            {
                beforeBlock = DataScrubber.ScrubAbbreviations(before.Block, settings.AddressDataScrubMethod, settings.AddressAbbreviations);
                afterBlock = DataScrubber.ScrubAbbreviations(after.Block, settings.AddressDataScrubMethod, settings.AddressAbbreviations);
            }
            else
            {
                beforeBlock = before.Block;
                afterBlock = after.Block;
            }

            if (string.IsNullOrEmpty(before.Type) || RecordComparer.Equal(before.Type, after.Type, true))
            {
                if (string.IsNullOrEmpty(beforeBlock) || RecordComparer.Equal(beforeBlock, afterBlock, true))
                {
                    if (string.IsNullOrEmpty(before.City) || RecordComparer.Equal(before.City, after.City, true))
                    {
                        if (string.IsNullOrEmpty(before.Region) || RecordComparer.Equal(before.Region, after.Region, true))
                        {
                            // Zip codes use ZipcodeEffectivelySame instead of plain equality.
                            if (string.IsNullOrEmpty(before.Zipcode) || RecordComparer.ZipcodeEffectivelySame(before.Zipcode, after.Zipcode))
                            {
                                // States pass on an equal string, ignoring case, or on code table
                                // entries that resolve to the same id.
                                if (string.IsNullOrEmpty(before.State) || RecordComparer.Equal(before.State, after.State, true) || CodeTablesAreEqual(ECodeTableNumbers.tbnumStates, before.State, after.State, sessionContext))
                                {
                                    // Country is compared only through the code table, with no
                                    // plain string check first.
                                    if (string.IsNullOrEmpty(before.Country) || CodeTablesAreEqual(ECodeTableNumbers.tbnumCountry, before.Country, after.Country, sessionContext))
                                    {
                                        //                                          //
                                        //  all checks passed, the address is much  //
                                        //  the same, do nothing                    //
                                        //                                          //
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            //                                          //
            //  a check failed, the address is not      //
            //  the same, do investigate with a backup  //
            //                                          //
            return true;
        }

        /// <summary>
        /// Returns true when both values are empty or identical, and false when exactly one is
        /// empty. When both are set, after must exist in the table and both values must resolve to
        /// the same entry id through GetEntryId. Two different strings therefore count as equal
        /// when they share an entry.
        /// </summary>
        private static bool CodeTablesAreEqual(ECodeTableNumbers tableNumber, string before, string after, IBBSessionContext sessionContext)
        {
            if ((string.IsNullOrEmpty(before) && string.IsNullOrEmpty(after)) || before == after)
            {
                // no all empty or equal
                return true;
            }
            else if ((string.IsNullOrEmpty(before) && !string.IsNullOrEmpty(after)) || (!string.IsNullOrEmpty(before) && string.IsNullOrEmpty(after)))
            {
                // one is empty, but not all empty
                return false;
            }
            else
            {
                // both have values, check codetable
                CodeTableServer codeTable = CodeTableServer.GetCodeTableServer(tableNumber, sessionContext);
                return codeTable.Exists(after) && codeTable.GetEntryId(before) == codeTable.GetEntryId(after);
            }
        }

        /// <summary>
        /// Overload used by the single-address path, which registers no historical copy.
        /// </summary>
        private static void UpdateAddress(List<RepositoryItem> repoMap, IAddresses addresses, IBBSessionContext sessionContext, AddressMatch match, int sequence)
        {
            UpdateAddress(repoMap, addresses, sessionContext, match, sequence, null);
        }

        /// <summary>
        /// Sequence is written for every match, RE-only ones included; only WH-backed matches get
        /// their fields written and are registered in TorbeRaAddresses under their WH address_id.
        /// </summary>
        private static void UpdateAddress(List<RepositoryItem> repoMap, IAddresses addresses, IBBSessionContext sessionContext, AddressMatch match, int sequence, IAddress historicalAddress)
        {
            // Only WH-backed matches get their fields written and are registered. The
            // TorbeRaAddresses entry is what FixAddressSharing later walks.
            if (match.AddressExtended != null)
            {
                UpdateAddress(repoMap, match.Address, match.AddressExtended, sessionContext);

                addresses.TorbeRaAddresses.Add(match.AddressExtended.address_id, new ChangedAddressInfo()
                {
                    UpdatedAddress = match.Address,
                    HistoricalAddress = historicalAddress
                });
            }

            // Both processing paths set match.Address before calling, so Sequence can be written
            // without a null check.
            match.Address.Sequence = sequence;            
        }

        /// <summary>
        /// Writes one WH address into an RE address and appends its repository entry. A null on
        /// either side does nothing. When the WH vendor id differs from the RE ImportID and names
        /// an address that exists, the RE address takes that id. After that the location fields are
        /// overwritten, but the old zip is kept when ShouldKeepExistingZipcode says so.
        /// </summary>
        public static void UpdateAddress(List<RepositoryItem> repoMap, IAddress address, AddressExtended addressExtended, IBBSessionContext sessionContext)
        {
            if (address != null && addressExtended != null)
            {
                // breaking a link can only happen in the individual method, when we've broken it, the change must stick
                if (!string.IsNullOrEmpty(addressExtended.vendor_external_id) && !string.Equals(address.ImportID, addressExtended.vendor_external_id, StringComparison.OrdinalIgnoreCase))
                {
                    int newAddressId;
                    // The TryParse result is not checked. A non-numeric vendor id leaves
                    // newAddressId at 0, and the existence check then decides.
                    int.TryParse(addressExtended.vendor_external_id, out newAddressId);

                    // allow this, we broke the link because it was being managed by a different constituent
                    if (SQLHelper.DoesAddressExist(sessionContext, newAddressId))
                    {
                        // The parsed number is written back as its string form.
                        address.AddressId = newAddressId.ToString();
                    }
                }

                address.Country = addressExtended.country;
                address.Type = addressExtended.address_type;
                // The block is built by AddressFormatter from the WH fields, not copied from a
                // single field.
                address.Block = AddressFormatter.BuildAddressBlock(addressExtended);
                address.City = addressExtended.city;

                // state_short wins; province is used only when state_short is null or empty.
                if (!string.IsNullOrEmpty(addressExtended.state_short))
                    address.State = addressExtended.state_short;
                else
                    address.State = addressExtended.province;

                // Captured before any write, so the zip rule can compare the old value with the WH
                // value.
                string possiblyExistingZipcode = address.Zipcode;

                if (!RecordComparer.ShouldKeepExistingZipcode(possiblyExistingZipcode, addressExtended.zip))
                {
                    address.Zipcode  = addressExtended.zip;
                }
                else
                {
                    // the address is mostly the same, let's keep the old zipcode to prevent any zipcode format improvements from triggering
                    address.Zipcode = possiblyExistingZipcode;
                }
                address.Region = addressExtended.region;

                // The repository entry uses the WH address_id, while the RE side is the address
                // just written.
                UpdateRepositoryMap(repoMap, addressExtended.address_id, address, RepositoryItem.ObjectTypes.Address);
            }
        }

        /// <summary>
        /// Reconciles addresses registered in TorbeRaAddresses with torbeRaAddressMap, which is
        /// keyed by WH address_id. A mapped entry gets the mapped RE address id, and a historical
        /// copy gets the mapped historical id. An unmapped entry whose positive id is already
        /// claimed by some mapped WH address has its link broken. For example, WH address 7 sitting
        /// on RE id 40, while the map gives id 40 to WH address 3, is unlinked.
        /// </summary>
        public static void FixAddressSharing(IAddresses addresses, Dictionary<int,MappedAddress> torbeRaAddressMap)
        {
            // With either map missing, nothing is changed.
            if (torbeRaAddressMap != null && addresses.TorbeRaAddresses != null)
            {
                foreach (KeyValuePair<int,ChangedAddressInfo> addressPair in addresses.TorbeRaAddresses)
                {
                    if (torbeRaAddressMap.ContainsKey(addressPair.Key))
                    {
                        var mappedAddress = torbeRaAddressMap[addressPair.Key];

                        // Overwrites whatever id UpdateAddress may have set from the vendor id.
                        addressPair.Value.UpdatedAddress.AddressId = mappedAddress.AddressId.ToString();

                        if (mappedAddress.HistoricalAddressId.HasValue)
                        {
                            // The registered historical copy takes the id; only without one is a
                            // copy taken from the updated address, which holds the new WH values.
                            IAddress historyAddr = addressPair.Value.HistoricalAddress ?? AddHistoricalCopy(addresses, addressPair.Value.UpdatedAddress);
                            historyAddr.AddressId = mappedAddress.HistoricalAddressId.Value.ToString();
                        }
                    }
                    else
                    {
                        int addressId;

                        // Addresses without a positive numeric id are new, cannot clash, and are
                        // left as they are.
                        if (int.TryParse(addressPair.Value.UpdatedAddress.AddressId, out addressId) && addressId > 0)
                        {
                            // Scans every mapped entry, so the cost is one pass over the map for
                            // each unmapped address.
                            bool breakLink = torbeRaAddressMap.Any(r => r.Value.AddressId == addressId);

                            if (breakLink)
                            {
                                addressPair.Value.UpdatedAddress.BreakLink();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only the first sorted match is looked at; no other address is demoted here. When the
        /// pending business address is flagged primary, the first match keeps whatever primary
        /// state it had. Both processing paths give the first match an address, so Address is not
        /// null at index 0.
        /// </summary>
        private static void SetPrimaryAddress(List<AddressMatch> addressMatches, IViewAddress businessAddressToSave)
        {
            // Make sure we always have a primary address and it was never deleted
            if (addressMatches.Count > 0)
            {
                if (!addressMatches[0].Address.IsPrimary && (businessAddressToSave == null || !businessAddressToSave.IsPrimary))
                {
                    addressMatches[0].Address.SetAsPrimary();
                }
            }
        }

        /// <summary>
        /// One pairing of an RE phone with a WH phone. MatchPhones leaves one side null but never
        /// both.
        /// </summary>
        public class PhoneMatch
        {
            public IPhone Phone;
            public Phone WHPhone;

            /// <summary>
            /// Sorts WH-backed matches first, ordered by WH phone_type. RE-only matches come after,
            /// ordered by RE Type. All comparisons ignore case. RE-only phones are removed in
            /// UpdatePhones, so their order only affects the removal order.
            /// </summary>
            public static int Compare(PhoneMatch a, PhoneMatch b)
            {
                if (a.WHPhone == null && b.WHPhone != null)
                {
                    return 1;
                }
                else if (a.WHPhone != null && b.WHPhone == null)
                {
                    return -1;
                }
                else if (a.WHPhone == null && b.WHPhone == null)
                {
                    if (a.Phone != null && b.Phone != null)
                        return String.Compare(a.Phone.Type, b.Phone.Type, true);
                    else
                        return 0;
                }
                else
                {
                    return String.Compare(a.WHPhone.phone_type, b.WHPhone.phone_type, true);
                }
            }
        }

        /// <summary>
        /// Pairs RE phones with WH phones in four passes: vendor import id, same type, WH-only,
        /// then RE-only leftovers. Unlike address matching, pass two has no shared-record check.
        /// Paired phones are tracked by RE phone Id (ordinal) and WH phone_index_id. Either input
        /// null gives an empty list.
        /// </summary>
        public static List<PhoneMatch> MatchPhones(List<IPhone> phoneList, List<Phone> whPhones, List<IPhone> exclusionList)
        {
            // Match WH phones with RE phones using same logic as addresses
            List<PhoneMatch> matches = new List<PhoneMatch>();

            // Excluded phones are filtered out here, so they are neither updated nor removed
            // later.
            if (phoneList != null && whPhones != null)
            {
                // If we're using exclusion list, don't bother with updating those addresses, filter them out
                List<IPhone> filteredPhones = phoneList.Where(a => exclusionList == null || !exclusionList.Any(e => a.Equals(e))).ToList();

                foreach (Phone waPhone in whPhones)
                {
                    if (waPhone.vendor_external_id != null)
                    {
                        IPhone waMatchedPhone = filteredPhones.FirstOrDefault(a => string.Equals(a.ImportID, waPhone.vendor_external_id, StringComparison.OrdinalIgnoreCase));
                        if (waMatchedPhone != null)
                        {
                            matches.Add(new PhoneMatch() { Phone = waMatchedPhone, WHPhone = waPhone });
                        }
                    }
                }

                foreach (Phone waPhone in whPhones)
                {
                    // Takes the first unpaired RE phone with the same type, ignoring case. For
                    // example, WH "Home" and "Mobile" against RE "Home" and "Fax" pairs only Home.
                    IPhone waMatchedPhone = filteredPhones.FirstOrDefault(a => string.Equals(a.Type, waPhone.phone_type, StringComparison.OrdinalIgnoreCase) && !matches.Any(b => string.Equals(b.Phone.Id, a.Id, StringComparison.Ordinal) || b.WHPhone.phone_index_id == waPhone.phone_index_id));
                    if (waMatchedPhone != null)
                    {
                        matches.Add(new PhoneMatch() { Phone = waMatchedPhone, WHPhone = waPhone });
                    }
                }

                foreach (Phone waPhone in whPhones)
                {
                    // Each WH phone not yet paired becomes a WH-only match, which UpdatePhones
                    // turns into a new phone.
                    if (!matches.Any(a => a.WHPhone != null && a.WHPhone.phone_index_id == waPhone.phone_index_id))
                    {
                        // Add unmarked phones
                        matches.Add(new PhoneMatch() { WHPhone = waPhone });
                    }
                }

                // RE phones left over become RE-only matches, which UpdatePhones removes.
                foreach (IPhone phone in filteredPhones)
                {
                    if (!matches.Any(a => a.Phone != null && string.Equals(phone.Id, a.Phone.Id, StringComparison.Ordinal)))
                    {
                        matches.Add(new PhoneMatch() { Phone = phone });
                    }
                }
            }

            return matches;
        }

        /// <summary>
        /// Writes the sorted phone matches. WH-only matches get a new RE phone; paired ones get
        /// type, number, DoNotShare and the next sequence number; RE-only ones are removed. The
        /// sequence counts only the phones written. In the Home/Mobile against Home/Fax case, Home
        /// gets 1, Mobile gets 2 and Fax is removed.
        /// </summary>
        public static void UpdatePhones(List<RepositoryItem> repoMap, IPhones phones, List<IPhone> phoneList, List<Phone> whPhones, List<IPhone> exclusionList)
        {
            List<PhoneMatch> matches = MatchPhones(phoneList, whPhones, exclusionList);
            matches.Sort(PhoneMatch.Compare);

            int sequence = 1;

            foreach (PhoneMatch r in matches)
            {
                // A new phone is added before the WHPhone check. This is safe to do because a
                // match with no RE phone always has a WH phone.
                if (r.Phone == null)
                {
                    // Add new phone record
                    r.Phone = phones.Add();
                }

                if (r.WHPhone == null)
                {
                    // remove extra RE records
                    phones.Remove(r.Phone);
                }
                else
                {
                    // Update RE pone with WH pone's data
                    r.Phone.Type = r.WHPhone.phone_type;
                    r.Phone.Number = r.WHPhone.phone_number;

                    // Every synced phone is set to DoNotShare, whatever share status it had
                    // before.
                    r.Phone.ShareStatus = PhoneShareStatus.DoNotShare;

                    r.Phone.Sequence = sequence;
                    sequence++;

                    // Registered under the WH phone_index_id.
                    UpdateRepositoryMap(repoMap, r.WHPhone.phone_index_id, r.Phone, RepositoryItem.ObjectTypes.Phone);
                }
            }
        }

        /// <summary>
        /// For each matched address that is not primary, removes its active phones except those of
        /// types that AddressSettings excludes. Inactive phones stay. Null settings does nothing.
        /// Addresses on the exclusion list never appear in the matches, so their phones are never
        /// touched.
        /// </summary>
        public static void RemoveInvalidNonPrimaryAddressPhones(List<AddressMatch> addressMatches, AddressSettings addressSettings, IBBSessionContext sessionContext)
        {
            if (addressSettings != null)
            {
                foreach (AddressMatch r in addressMatches)
                {
                    if (r.Address != null && !r.Address.IsPrimary)
                    {
                        // clear address phones that aren't on this address anymore per RE7's logic.  RE7 no longer
                        // stores any phone of any type on addresses that aren't the primary address selected on the record.
                        // so we could false positive asks, but it's better than completely missing asks and ending up with a
                        // few phone numbers unlinked from any address on a record that shows up in the USER but no place else.
                        IPhones addressPhones = r.Address.Phones;

                        // Materialised with ToList first, so removing from addressPhones does not
                        // disturb the loop over it.
                        foreach(IPhone phone in addressPhones.Where(p => !p.Inactive && !addressSettings.IsExcludedPhoneType(sessionContext, p.Type)).ToList())
                        {
                            addressPhones.Remove(phone);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One pairing of an RE education relation with a WH education entry; one side may be null.
        /// </summary>
        public class EducationRelationMatch
        {
            public IEducationRelation Education;
            public clBLL.nUserManagement.Education WHEducation;

            /// <summary>
            /// Sorts WH-backed matches first. Among them, entries with a sort_order come before
            /// entries without one, in ascending order, and ties fall back to school name ignoring
            /// case. RE-only matches all compare equal. For example, sort_order 2 against none
            /// gives -1, and 3 against 1 gives 1.
            /// </summary>
            public static int Compare(EducationRelationMatch a, EducationRelationMatch b)
            {
                if (a.WHEducation == null && b.WHEducation != null)
                {
                    return 1;
                }
                else if (a.WHEducation != null && b.WHEducation == null)
                {
                    return -1;
                }
                else if (a.WHEducation == null && b.WHEducation == null)
                {
                    return 0;
                }
                else
                {
                    // we have w/h sort values, try those first
                    if (a.WHEducation.sort_order.HasValue && !b.WHEducation.sort_order.HasValue)
                        return -1;
                    if (!a.WHEducation.sort_order.HasValue && b.WHEducation.sort_order.HasValue)
                        return 1;
                    if (a.WHEducation.sort_order.HasValue && b.WHEducation.sort_order.HasValue && a.WHEducation.sort_order.Value < b.WHEducation.sort_order.Value)
                        return -1;
                    if (a.WHEducation.sort_order.HasValue && b.WHEducation.sort_order.HasValue && a.WHEducation.sort_order.Value > b.WHEducation.sort_order.Value)
                        return 1;

                    // sort values aren't available or both are the same sort order, sort on school name
                    return String.Compare(a.WHEducation.school, b.WHEducation.school, true);
                }
            }
        }

        /// <summary>
        /// Pairs RE education relations with WH educations in four passes: vendor import id, school
        /// name, WH-only, then RE-only leftovers. There is no exclusion list. Either input null
        /// gives an empty list.
        /// </summary>
        public static List<EducationRelationMatch> MatchEducations(List<IEducationRelation> existingEducations, List<clBLL.nUserManagement.Education> whEducations, IBBSessionContext sessionContext)
        {
            // Match Educations with RE Education Records using same logic as addresses
            List<EducationRelationMatch> matches = new List<EducationRelationMatch>();

            if (existingEducations != null && whEducations != null)
            {
                foreach (clBLL.nUserManagement.Education waEducation in whEducations)
                {
                    if (waEducation.vendor_external_id != null)
                    {
                        IEducationRelation waEducationRecord = existingEducations.FirstOrDefault(a => string.Equals(a.ImportID, waEducation.vendor_external_id, StringComparison.OrdinalIgnoreCase));
                        if (waEducationRecord != null)
                        {
                            matches.Add(new EducationRelationMatch() { Education = waEducationRecord, WHEducation = waEducation });
                        }
                    }
                }

                foreach (clBLL.nUserManagement.Education educationItem in whEducations)
                {
                    // observer these are both codetable entries and all that
                    string school = educationItem.school;

                    if (sessionContext != null)
                    {
                        // The WH school value is looked up in the schools code table. When the
                        // lookup is empty the raw value is compared, as it also is without a
                        // session.
                        string compCodeTableDisplayValue = CodeTableServer.GetCodeTableDisplayValue(sessionContext, ECodeTableNumbers.tbnumSchools, school);

                        if (!string.IsNullOrEmpty(compCodeTableDisplayValue))
                            school = compCodeTableDisplayValue;
                    }
                    
                    // The school name is compared ignoring case, and RE and WH entries are both
                    // skipped once they are paired.
                    IEducationRelation waEducationRecord =  existingEducations.FirstOrDefault(a => string.Equals(a.School, school, StringComparison.OrdinalIgnoreCase) && !matches.Any(b => string.Equals(b.Education.Id, a.Id, StringComparison.Ordinal) || b.WHEducation.id == educationItem.id));
                    if (waEducationRecord != null)
                    {
                        matches.Add(new EducationRelationMatch() { Education = waEducationRecord, WHEducation = educationItem });
                    }
                }

                foreach (clBLL.nUserManagement.Education waEducation in whEducations)
                {
                    if (!matches.Any(a => a.WHEducation != null && a.WHEducation.id == waEducation.id))
                    {
                        // Add unmarked educations
                        matches.Add(new EducationRelationMatch() { WHEducation = waEducation });
                    }
                }

                foreach (IEducationRelation educationItem in existingEducations)
                {
                    if (!matches.Any(a => a.Education != null && string.Equals(educationItem.Id, a.Education.Id, StringComparison.Ordinal)))
                    {
                        matches.Add(new EducationRelationMatch() { Education = educationItem });
                    }
                }
            }

            return matches;
        }

        /// <summary>
        /// Writes a student's own education entry from the given school name, status and graduation
        /// year. Dates are written only when enrollment data is present: alumni get DateGraduated
        /// from DepartDate, everyone else gets DateLeft. A MinValue date is written as null.
        /// Sequence is always set to 1.
        /// </summary>
        public static void UpdateStudentInformation(IEducationRelation education, UserExtendedSync user, clDAL.nBusObjInterfaces.nUserManagement.cStudentInfoBase studentInfo, string schoolName, string status, bool isAlumni, bool hasEnrollmentData)
        {
            education.School = schoolName;
            education.Status = status;
            education.ClassOf = studentInfo.GradYear;

            if (hasEnrollmentData)
            {
                education.DateEntered = FormatFuzzyDate(user.EnrollDate);

                if (isAlumni)
                    education.DateGraduated = FormatFuzzyDate(user.DepartDate);
                else
                    education.DateLeft = FormatFuzzyDate(user.DepartDate);
            }

            education.Sequence = 1;
        }

        /// <summary>
        /// DateTime.MinValue stands for no date and becomes null. Any other date becomes a short
        /// date string in the current culture.
        /// </summary>
        private static string FormatFuzzyDate(DateTime value)
        {
            if (value == DateTime.MinValue)
                return null;

            return value.ToShortDateString();
        }

        /// <summary>
        /// Picks the status by precedence: current student, then incoming, then graduated,
        /// otherwise withdrew. For example, isStudent and isAlumni both true give "Current
        /// student". The name is then translated through the education status table using
        /// PluginMain.SessionContext, not a passed-in session.
        /// </summary>
        public static string GetStudentStatus(bool isIncomingStudent, bool isStudent, bool isAlumni)
        {
            string status;
            if (isStudent)
                status = "Current student";
            else if (isIncomingStudent)
                status = "Incoming student";
            else if (isAlumni)
                status = "Graduated";
            else
                status = "Withdrew";
            
            return CodeTableServer.GetCodeTableDisplayValue(PluginMain.SessionContext,ECodeTableNumbers.tbnumEducationStatus, status);
        }

        /// <summary>
        /// Copies the WH school, grad year, degree and major. The WH field value goes to Minor. A
        /// null WH id throws at .Value when the repository entry is built.
        /// </summary>
        public static void UpdateEducationRecord(List<RepositoryItem> repoMap, IEducationRelation education, clBLL.nUserManagement.Education educationItem)
        {
            education.School = educationItem.school;
            education.ClassOf = educationItem.grad_year;
            education.Degree = educationItem.degree;
            education.Major = educationItem.major;
            education.Minor = educationItem.field;

            UpdateRepositoryMap(repoMap, educationItem.id.Value, education, RepositoryItem.ObjectTypes.Education);
        }

        /// <summary>
        /// Rebuilds the relation list. Every non-spouse relation already in RE is kept; a WH
        /// relation is added unless one with the same person and both codes already exists. A WH
        /// relation is found through torbeRaRecordMap, else through its vendor import id; one
        /// found by neither is skipped. The current spouse stays only if WH still names that person
        /// as spouse, otherwise DeleteExistingSpouse replaces it. torbeRaRecordMap must not be
        /// null.
        /// </summary>
        public static void UpdateIndividualRelationships(List<IIndividualRelation> existingRelations, List<RelationshipSync> whRelations, Gender gender, IBBSessionContext sessionContext, Dictionary<int, IRecordSummary> torbeRaRecordMap, ParentSettings parentSettings)
        {
            // Either list null leaves the RE relations untouched.
            if (existingRelations != null && whRelations != null)
            {
                // nonSpouses becomes the rebuilt list. Only the first spouse-flagged relation is
                // kept aside, so any further spouse-flagged relations are dropped when the list is
                // rebuilt.
                var nonSpouses = existingRelations.Where(r => !r.IsSpouse).ToList();
                var spouse = existingRelations.FirstOrDefault(r => r.IsSpouse);

                whRelations = ScrubRelationshipSync(whRelations);

                foreach (RelationshipSync relationSync in whRelations)
                {
                    IIndividualRelation relation = null;
                    // Stays Other unless a lookup reports a gender. GetRelationCode then falls
                    // back to the WH short descriptions.
                    Gender relationGender = Gender.Other;

                    IRecordSummary recordSummary;

                    if (torbeRaRecordMap.TryGetValue(relationSync.GetRelationId(), out recordSummary))
                    {
                        relationGender = recordSummary.Gender;

                        // A valid record exists, sync it
                        relation = GetRelationFromRecordSummary(recordSummary, sessionContext);
                    }
                    else if (!string.IsNullOrEmpty(relationSync.RelatedUserVendorId))
                    {
                        // Records still haven't synced internal w/ RE, but we can use their import IDs to find them
                        relation = GetRelationFromImportID(relationSync.RelatedUserVendorId, ref relationGender, sessionContext);
                    }

                    if (relation != null)
                    {
                        // Without ParentSettings, SyncRelation writes no codes, so the check that
                        // follows drops the relation.
                        SyncRelation(relation, relationSync, gender, relationGender, parentSettings);

                        // A relation without a code is never added, and it does not keep a spouse
                        // in place.
                        if (!string.IsNullOrEmpty(relation.RelationCode))
                        {
                            // Looks for a relation already kept with the same person and both
                            // codes, ignoring case.
                            IIndividualRelation existingRelation = nonSpouses.FirstOrDefault(r => relation.RelationID == r.RelationID
                                    && string.Equals(relation.RelationCode, r.RelationCode, StringComparison.CurrentCultureIgnoreCase)
                                    && string.Equals(relation.ReciprocalRelationCode, r.ReciprocalRelationCode, StringComparison.CurrentCultureIgnoreCase));

                            // Prevent duplicate entries in the collection if the relation has already been added
                            if (relation.RelationID <= 0 || existingRelation == null)
                            {
                                // Reusing the existing spouse object lets the Contains check at
                                // the end find it, so the spouse is kept and not deleted.
                                if (spouse != null && relation.IsSpouse && spouse.RelationID == relation.RelationID)
                                {
                                    relation = spouse; 
                                }

                                // Relations to records without a positive ID are always added,
                                // since they cannot match an existing one.
                                nonSpouses.Add(relation);
                            }
                            else if (existingRelation != null && !existingRelation.IsSpouse && relation.IsSpouse)
                            {
                                // not a secondary spouse, let's see if this is the primary spouse
                                if (spouse == null || spouse.RelationID != existingRelation.RelationID)
                                {
                                    // not the correct spouse, mark this as the new primary spouse in RE.
                                    existingRelation.IsSpouse = true;
                                }
                                else if (spouse != null && spouse.RelationID == existingRelation.RelationID)
                                {
                                    // this is the primary spouse
                                    nonSpouses.Add(spouse);
                                }
                            }
                        }
                    }
                }

                // The list is rebuilt in place, so the caller's reference sees the new content.
                existingRelations.Clear();
                existingRelations.AddRange(nonSpouses);

                // The spouse is replaced only when no WH relation put that exact object back into
                // the list.
                if (spouse != null)
                {
                    // replace the spouse device if necessary
                    if (!existingRelations.Contains(spouse))
                    {
                        DeleteExistingSpouse(existingRelations, spouse, torbeRaRecordMap, sessionContext);
                    }
                }
            }
        }

        /// <summary>
        /// Turns the old spouse into an ex-spouse unless that person is still related another way,
        /// then adds the old spouse back flagged PendingDeletion so the save removes it.
        /// torbeRaRecordMap may hold at most one summary with a given ID; SingleOrDefault throws
        /// on more.
        /// </summary>
        private static void DeleteExistingSpouse(List<IIndividualRelation> existingRelations, IIndividualRelation existingSpouse, Dictionary<int, IRecordSummary> torbeRaRecordMap, IBBSessionContext sessionContext)
        {
            // Builds an ex-spouse relation only when the person is gone from the list altogether.
            // If they are still there under another relation, no ex-spouse is added.
            if (!existingRelations.Any(e => e.RelationID == existingSpouse.RelationID))
            {
                // the relation isn't still active, spin this into an ex-spouse relation
                // but before that... let's load the WH record which shouldn't have an ex-spouse so we can reciprocate that relation too
                IIndividualRelation wasSpouse = null;

                // A summary in the map gives a fresh relation object. Otherwise the relation is
                // built from the old spouse's record id.
                IRecordSummary spouseSummary = torbeRaRecordMap.Values.SingleOrDefault(r => r.ID == existingSpouse.RelationID);

                if (spouseSummary != null)
                {
                    wasSpouse = GetRelationFromRecordSummary(spouseSummary, sessionContext);
                }
                else
                {
                    Gender spouseGender = Gender.Other;
                    wasSpouse = GetRelationFromRecordID(existingSpouse.RelationID, ref spouseGender, sessionContext);
                }

                // Both directions are set to "Ex-spouse".
                wasSpouse.RelationCode = "Ex-spouse";
                wasSpouse.ReciprocalRelationCode = "Ex-spouse";

                existingRelations.Add(wasSpouse);
            }

            //apply the pending deletion flag, so this old relationship disappears
            existingSpouse.PendingDeletion = true;
            // The old spouse is added back flagged PendingDeletion, whether or not an ex-spouse
            // was added.
            existingRelations.Add(existingSpouse);
        }

        /// <summary>
        /// A summary with a positive ID gives a relation that points at that record by id. A
        /// summary without one, for a record not yet saved, gives a relation built from the summary
        /// itself. First name is copied in both cases.
        /// </summary>
        private static IIndividualRelation GetRelationFromRecordSummary(IRecordSummary recordSummary, IBBSessionContext sessionContext)
        {
            IIndividualRelation relation;

            int recordId = recordSummary.ID;

            if (recordId > 0)
            {
                relation = new IndividualRelation(sessionContext)
                {
                    RelationID = recordId
                };
            }
            else
            {
                relation = new IndividualRelation(recordSummary, sessionContext);
            }

            relation.RelationFirstName = recordSummary.FirstName;

            return relation;
        }

        /// <summary>
        /// Resolves a vendor import id to a record id. An id of zero or less gives null, and the
        /// caller then skips the relation.
        /// </summary>
        private static IIndividualRelation GetRelationFromImportID(string importId, ref Gender relationGender, IBBSessionContext sessionContext)
        {
            int relationId = SQLHelper.GetRecordsIDFromImportID(sessionContext, importId);

            if (relationId > 0)
            {
                return GetRelationFromRecordID(relationId, ref relationGender, sessionContext);
            }

            return null;
        }

        /// <summary>
        /// Keeps the WH order and drops duplicates and self-relations through AddRelationshipSync.
        /// Each add scans the results so far, so the cost grows with the square of the list length.
        /// </summary>
        private static List<RelationshipSync> ScrubRelationshipSync(List<RelationshipSync> whRelationships)
        {
            // we haev to do it this way because the latest library version won't compile against WH 7.12+ plugins
            // Hopefully 9/2011 LOCKBOX will fix this so we can avoid doing client side distinct() calls and improperly 
            // setting user.RelationshipList = null in later code

            List<RelationshipSync> results = new List<RelationshipSync>();
            foreach (RelationshipSync relationship in whRelationships)
            {
                AddRelationshipSync(results, relationship);
            }
            return results;
        }

        /// <summary>
        /// Drops a relation whose two user ids are equal, which includes both being null. Adds a
        /// relation unless the same pair, in either direction, is already present with the same
        /// rel_id, or with both entries spouse-type. For example, (1,2,Spouse) followed by
        /// (2,1,Spouse) keeps only the first; (1,2,Child) followed by (1,2,Grandparent) keeps both.
        /// </summary>
        private static void AddRelationshipSync(List<RelationshipSync> results, RelationshipSync relationship)
        {
            if (relationship.user_id1 != relationship.user_id2)
            {
                if (results.Count == 0 || !results.Any(q => relationship.user_id1 == q.user_id1 && relationship.user_id2 == q.user_id2 && (relationship.rel_id == q.rel_id || relationship.IsSpouse() && q.IsSpouse()) || relationship.user_id1 == q.user_id2 && relationship.user_id2 == q.user_id1 && (relationship.rel_id == q.rel_id || relationship.IsSpouse() && q.IsSpouse())))
                {
                    results.Add(relationship);
                }
            }
        }

        /// <summary>
        /// Sets relation codes and the spouse flag from one WH relationship. It changes nothing
        /// unless both user ids and ParentSettings are present. rel_id.Value throws when rel_id is
        /// null. A type not listed in the switch leaves the codes as they were and sets IsSpouse
        /// false.
        /// </summary>
        internal static void SyncRelation(IIndividualRelation relation, RelationshipSync whRelationship, Gender gender, Gender relationGender, ParentSettings parentSettings)
        {
            if (relation != null && whRelationship != null)
            {
                if (whRelationship.user_id1.HasValue)
                {
                    if (whRelationship.user_id2.HasValue)
                    {
                        if (parentSettings != null)
                        {
                            // True when the synced user is user_id1, which flips which short
                            // description describes the other person.
                            bool isMyRelative = (whRelationship.UserId == whRelationship.user_id1.Value);
                            bool isSpouse = false;

                            switch ((clEnum.cEnum.eUserRelationship)whRelationship.rel_id.Value)
                            {
                                case clEnum.cEnum.eUserRelationship.ExSpouse:
                                case clEnum.cEnum.eUserRelationship.Spouse:
                                case clEnum.cEnum.eUserRelationship.SignificantOther:
                                    // Ex-spouse and significant other are flagged as spouse here
                                    // just like spouse.
                                    isSpouse = true;

                                    // When the synced user is user_id1, the other person takes
                                    // short_description2 and the synced user short_description1;
                                    // otherwise the two swap.
                                    if (isMyRelative)
                                    {
                                        relation.RelationCode = whRelationship.short_description2;
                                        relation.ReciprocalRelationCode = whRelationship.short_description1;
                                    }
                                    else
                                    {
                                        relation.RelationCode = whRelationship.short_description1;
                                        relation.ReciprocalRelationCode = whRelationship.short_description2;
                                    }

                                    break;
                                case clEnum.cEnum.eUserRelationship.Child:
                                    if (isMyRelative)
                                    {
                                        // The other person's gender picks the configured male or
                                        // female child type. If that setting is empty, or the
                                        // gender is neither, the WH description is used. The
                                        // reciprocal code is picked the same way from the synced
                                        // user's gender and the parent types.
                                        relation.RelationCode = GetRelationCode(relationGender, parentSettings.MaleChildRelationshipType, parentSettings.FemaleChildRelationshipType, whRelationship.short_description2);
                                        relation.ReciprocalRelationCode = GetRelationCode(gender, parentSettings.MaleParentRelationshipType, parentSettings.FemaleParentRelationshipType, whRelationship.short_description1);
                                    }
                                    else
                                    {
                                        relation.RelationCode = GetRelationCode(relationGender, parentSettings.MaleParentRelationshipType, parentSettings.FemaleParentRelationshipType, whRelationship.short_description1);
                                        relation.ReciprocalRelationCode = GetRelationCode(gender, parentSettings.MaleChildRelationshipType, parentSettings.FemaleChildRelationshipType, whRelationship.short_description2);
                                    }
                                    break;
                                case clEnum.cEnum.eUserRelationship.Grandparent:
                                // Great-grandparent uses the same grandparent and grandchild
                                // settings as grandparent.
                                case clEnum.cEnum.eUserRelationship.GreatGrandparent:
                                    if (isMyRelative)
                                    {
                                        relation.RelationCode = GetRelationCode(relationGender, parentSettings.MaleGrandchildRelationshipType, parentSettings.FemaleGrandchildRelationshipType, whRelationship.short_description2);
                                        relation.ReciprocalRelationCode = GetRelationCode(gender, parentSettings.MaleGrandparentRelationshipType, parentSettings.FemaleGrandparentRelationshipType, whRelationship.short_description1);
                                    }
                                    else
                                    {
                                        relation.RelationCode = GetRelationCode(relationGender, parentSettings.MaleGrandparentRelationshipType, parentSettings.FemaleGrandparentRelationshipType, whRelationship.short_description1);
                                        relation.ReciprocalRelationCode = GetRelationCode(gender, parentSettings.MaleGrandchildRelationshipType, parentSettings.FemaleGrandchildRelationshipType, whRelationship.short_description2);
                                    }
                                    break;
                                // Executor codes come straight from the WH descriptions, in the
                                // same orientation as spouses.
                                case clEnum.cEnum.eUserRelationship.Executor:
                                    if (isMyRelative)
                                    {
                                        relation.RelationCode = whRelationship.short_description2;
                                        relation.ReciprocalRelationCode = whRelationship.short_description1;
                                    }
                                    else
                                    {
                                        relation.RelationCode = whRelationship.short_description1;
                                        relation.ReciprocalRelationCode = whRelationship.short_description2;
                                    }
                                    break;
                                case clEnum.cEnum.eUserRelationship.DevelopmentOfficer:
                                case clEnum.cEnum.eUserRelationship.DevelopmentStaff:
                                case clEnum.cEnum.eUserRelationship.EAStaff:
                                case clEnum.cEnum.eUserRelationship.AlumniOfficer:
                                case clEnum.cEnum.eUserRelationship.Volunteer:
                                    // anything we're ignoring, let's get it in RE as is
                                    break;
                            }

                            // Written for every handled type, so a relation that was flagged
                            // spouse but is now a child relation loses the flag.
                            relation.IsSpouse = isSpouse;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the configured code for male or female, or the neutral code when the gender is
        /// neither or the configured code is empty.
        /// </summary>
        private static string GetRelationCode(Gender gender, string maleOption, string femaleOption, string genderNeutralOption)
        {
            switch (gender)
            {
                case Gender.Male:
                    return string.IsNullOrEmpty(maleOption) ? genderNeutralOption : maleOption;
                case Gender.Female:
                    return string.IsNullOrEmpty(femaleOption) ? genderNeutralOption : femaleOption;
                default:
                    return genderNeutralOption;
            }
        }

        public class OrganizationRelationMatch
        {
            public IOrganizationRelation Organization;
            public Occupation Occupation;

            /// <summary>
            /// Sorts primary RE organization relations first. The check on a comes first, so a is
            /// placed first whenever it is primary, even when b is primary too. After that,
            /// WH-backed matches come before RE-only ones. RE-only matches are ordered by
            /// organization name, and WH-backed matches by business_name, ignoring case.
            /// </summary>
            public static int Compare(OrganizationRelationMatch a, OrganizationRelationMatch b)
            {
                // Sort so primary organization relations are first
                if (a.Organization != null && a.Organization.IsPrimary)
                {
                    return -1;
                }
                else if (b.Organization != null && b.Organization.IsPrimary)
                {
                    return 1;
                }
                // Otherwise sort on organization names
                else if (a.Occupation == null && b.Occupation != null)
                {
                    return 1;
                }
                else if (a.Occupation != null && b.Occupation == null)
                {
                    return -1;
                }
                else if (a.Occupation == null && b.Occupation == null && a.Organization == null && b.Organization == null)
                {
                    return 0;
                }
                else if (a.Occupation == null && b.Occupation == null)
                {
                    return String.Compare(a.Organization.OrganizationName, b.Organization.OrganizationName, true);
                }
                else
                {
                    return String.Compare(a.Occupation.business_name, b.Occupation.business_name, true);
                }
            }
        }

        /// <summary>
        /// Pairs RE organization relations with WH occupations in five passes: vendor import id;
        /// name and position; name alone when it is unique in RE; WH-only; RE-only leftovers.
        /// Paired occupations are tracked by UserOccupatoinId, and paired relations by Id
        /// (ordinal). Either input null gives an empty list.
        /// </summary>
        public static List<OrganizationRelationMatch> MatchOrganizations(List<IOrganizationRelation> organizations, List<Occupation> occupations)
        {
            // Match WH businesses with RE OrganizationRelations using same logic as addresses
            List<OrganizationRelationMatch> matches = new List<OrganizationRelationMatch>();

            if (organizations != null && occupations != null)
            {
                foreach (Occupation occupation in occupations)
                {
                    if (occupation.vendor_external_id != null)
                    {
                        IOrganizationRelation waOrganization = organizations.FirstOrDefault(a => string.Equals(a.ImportID, occupation.vendor_external_id, StringComparison.OrdinalIgnoreCase));
                        if (waOrganization != null)
                        {
                            matches.Add(new OrganizationRelationMatch() { Organization = waOrganization, Occupation = occupation });
                        }
                    }
                }

                foreach (Occupation occupation in occupations)
                {
                    string businessName = occupation.business_name;

                    // The same name rule is applied in both name passes: an empty name becomes
                    // "N/A", and a name over 60 characters is cut to its first 60. A 75-character
                    // WH name therefore matches an RE name equal to its first 60 characters.
                    if (string.IsNullOrEmpty(businessName))
                    {
                        // 50 character never empty constraint in RE
                        businessName = "N/A";
                    }
                    else if (businessName.Length > 60)
                    {
                        // 60 character limit in syncing
                        businessName = businessName.Substring(0, 60);
                    }

                    // Every match so far has an occupation, so Occupation can be read here without
                    // a null check.
                    if (!matches.Any(a => a.Occupation.UserOccupatoinId == occupation.UserOccupatoinId))
                    {
                        // look for perfect matches on length and proper name
                        IOrganizationRelation waOrganization = organizations.FirstOrDefault(a => string.Equals(a.OrganizationName, businessName, StringComparison.OrdinalIgnoreCase) && string.Equals(a.Position, occupation.job_title, StringComparison.OrdinalIgnoreCase) && !matches.Any(b => string.Equals(b.Organization.Id, a.Id, StringComparison.Ordinal)));

                        if (waOrganization != null)
                        {
                            matches.Add(new OrganizationRelationMatch() { Organization = waOrganization, Occupation = occupation });
                        }
                    }
                }

                foreach (Occupation occupation in occupations)
                {
                    string businessName = occupation.business_name;

                    if (string.IsNullOrEmpty(businessName))
                    {
                        // 50 character never empty constraint in RE
                        businessName = "N/A";
                    }
                    else if (businessName.Length > 60)
                    {
                        // 60 character limit in syncing
                        businessName = businessName.Substring(0, 60);
                    }

                    if (!matches.Any(a => a.Occupation.UserOccupatoinId == occupation.UserOccupatoinId))
                    {
                        // look for any match on business name, if there is a single match in RE, go for it regardless of position title
                        if (organizations.Count(a => string.Equals(a.OrganizationName, businessName, StringComparison.OrdinalIgnoreCase)) == 1)
                        {
                            // The single RE relation with that name may already be paired, in
                            // which case nothing is paired here.
                            IOrganizationRelation waOrganization = organizations.FirstOrDefault(a => string.Equals(a.OrganizationName, businessName, StringComparison.OrdinalIgnoreCase) && !matches.Any(b => string.Equals(b.Organization.Id, a.Id, StringComparison.Ordinal)));

                            if (waOrganization != null)
                            {
                                matches.Add(new OrganizationRelationMatch() { Organization = waOrganization, Occupation = occupation });
                            }
                        }
                    }
                }

                foreach (Occupation occupation in occupations)
                {
                    if (!matches.Any(a => a.Occupation != null && a.Occupation.UserOccupatoinId == occupation.UserOccupatoinId))
                    {
                        // Add unmarked occupations
                        matches.Add(new OrganizationRelationMatch() { Occupation = occupation });
                    }
                }

                foreach (IOrganizationRelation organization in organizations)
                {
                    if (!matches.Any(a => a.Organization != null && string.Equals(organization.Id, a.Organization.Id, StringComparison.Ordinal)))
                    {
                        matches.Add(new OrganizationRelationMatch() { Organization = organization });
                    }
                }
            }

            return matches;
        }

        /// <summary>
        /// Writes one WH occupation into an RE organization relation and appends its repository
        /// entry. The job title is cut to 50 characters. Dates are swapped when begin is later than
        /// a set end date: begin 2015 and end 2010 give DateFrom 2010 and DateTo 2015. A MinValue
        /// end date writes DateTo as null. A null UserOccupatoinId throws at .Value.
        /// </summary>
        public static void UpdateBusinessRecord(List<RepositoryItem> repoMap, IOrganizationRelation organization, Occupation occupationItem)
        {
            if (!string.IsNullOrEmpty(occupationItem.job_title) && occupationItem.job_title.Length > 50)
            {
                organization.Position = occupationItem.job_title.Substring(0, 50);
            }
            else
            {
                organization.Position = occupationItem.job_title;
            }

            organization.Profession = occupationItem.occupation;
            organization.Industry = occupationItem.industry;

            if (occupationItem.begin_date > occupationItem.end_date && occupationItem.end_date != DateTime.MinValue)
            {
                organization.DateTo = FormatFuzzyDate(occupationItem.begin_date);
                organization.DateFrom = FormatFuzzyDate(occupationItem.end_date);
            }
            else
            {
                organization.DateFrom = FormatFuzzyDate(occupationItem.begin_date);
                organization.DateTo = FormatFuzzyDate(occupationItem.end_date);
            }

            // Every synced organization relation is flagged as employment.
            organization.IsEmployee = true;
            organization.WebAddress = occupationItem.business_url;

            UpdateRepositoryMap(repoMap, occupationItem.UserOccupatoinId.Value, organization, RepositoryItem.ObjectTypes.Occupation);
        }

        /// <summary>
        /// Finds the first WH address whose type is exactly "Business", the single primary
        /// organization relation, and the RE alternate business addresses. SingleOrDefault throws
        /// when more than one relation is primary. In multi-address mode it first archives or
        /// removes old business addresses. It then fills BusinessAddressToSave when the mode's
        /// condition holds.
        /// </summary>
        public static void UpdateBusinessAddress(IRecord record, List<AddressExtended> addressList, IBBSessionContext sessionContext, DataScrubbingSettings dataScrubbingSettings, bool allowMultipleAddresses)
        {
            var whAddress = addressList.FirstOrDefault(a => a.address_type == "Business");

            var primaryBusiness = record.OrganizationRelations.SingleOrDefault(r => r.IsPrimary);

            var alternateBusinessAddresses = record.Addresses.Where(r => r.Type == "Business" && r.IsAlternate).ToList();

            if (allowMultipleAddresses)
            {
                CopyBusinessAddressIfNecessary(primaryBusiness, record.Addresses, alternateBusinessAddresses, whAddress, sessionContext, dataScrubbingSettings);
            }

            // Single-address mode needs both a primary business and a WH business address.
            // Multi-address mode needs either one: with a primary business but no WH address, a
            // blank business address is set.
            if ((!allowMultipleAddresses && primaryBusiness != null && whAddress != null) || (allowMultipleAddresses && (whAddress != null || primaryBusiness != null)))
            {
                PopulateBusinessAddressToSave(record, whAddress, sessionContext);
            }
        }

        /// <summary>
        /// Picks the previous business address. Without a primary business, this is the first
        /// alternate business address. With a primary business whose Id is numeric, it is that
        /// business's address. A non-blank previous address is copied to history when WH no longer
        /// has a business address while a primary business exists, or when it differs from the WH
        /// address. Each alternate business address is then marked historical, removed or left
        /// alone.
        /// </summary>
        private static void CopyBusinessAddressIfNecessary(IOrganizationRelation primaryBusiness, IAddresses addresses, List<IAddress> alternateBusinessAddresses, AddressExtended whAddress, IBBSessionContext sessionContext, DataScrubbingSettings dataScrubbingSettings)
        {
            IViewAddress previousAddress = null;
            IViewAddress historicalAddress = null;

            if (primaryBusiness == null)
            {
                previousAddress = alternateBusinessAddresses.FirstOrDefault();
            }
            else 
            {
                int relationId;
                // A non-numeric relation Id leaves no previous address, so nothing is archived
                // from the relation.
                if (int.TryParse(primaryBusiness.Id, out relationId))
                {
                    previousAddress = primaryBusiness.Address;
                }
            }

            if (previousAddress != null && !previousAddress.IsBlank)
            {
                if ((whAddress == null && primaryBusiness != null) || (whAddress != null && CheckAddressDifference(previousAddress, whAddress, sessionContext, dataScrubbingSettings)))
                {
                    AddHistoricalCopy(addresses, previousAddress);

                    // Holds the archived source address, not the new copy, so alternates can be
                    // compared against it.
                    historicalAddress = previousAddress;
                }
            }

            foreach (IAddress v in alternateBusinessAddresses)
            {
                // An alternate is kept as history only when it is non-blank and differs from both
                // the WH address and the address just archived. When it equals either one and a
                // primary business exists, it is removed. When no primary business exists, it is
                // left unchanged.
                if(!v.IsBlank 
                    && (whAddress == null || CheckAddressDifference(v,whAddress, sessionContext, dataScrubbingSettings))
                    && (historicalAddress == null || CheckAddressDifference(v, historicalAddress, sessionContext, dataScrubbingSettings)))
                {
                    // mark this one historical
                    addresses.MarkHistorical(v);
                    v.SetAsAlternate(true);
                }
                else if(primaryBusiness != null)
                {
                    // the primary business has been converted, remove this old copy of the address
                    addresses.Remove(v);
                }
            }
        }

        /// <summary>
        /// Always replaces BusinessAddressToSave with a new view address. Without a WH address it
        /// stays blank. Country, state and region are translated to code table display values; zip
        /// and block are not. The address is primary only when primary_ind is true, so a null flag
        /// counts as not primary.
        /// </summary>
        private static void PopulateBusinessAddressToSave(IRecord record, AddressExtended whAddress, IBBSessionContext sessionContext)
        {
            record.BusinessAddressToSave = new ViewAddress();

            if (whAddress != null)
            {
                record.BusinessAddressToSave.Country = CodeTableServer.GetCodeTableDisplayValue(sessionContext, ECodeTableNumbers.tbnumCountry, whAddress.country);
                record.BusinessAddressToSave.Type = "Business";
                record.BusinessAddressToSave.Block = AddressFormatter.BuildAddressBlock(whAddress);
                record.BusinessAddressToSave.City = whAddress.city;

                if (!string.IsNullOrEmpty(whAddress.state_short))
                    record.BusinessAddressToSave.State = CodeTableServer.GetCodeTableDisplayValue(sessionContext, ECodeTableNumbers.tbnumStates, whAddress.state_short);
                else
                    record.BusinessAddressToSave.State = CodeTableServer.GetCodeTableDisplayValue(sessionContext, ECodeTableNumbers.tbnumStates, whAddress.province);

                record.BusinessAddressToSave.Zipcode = whAddress.zip;
                record.BusinessAddressToSave.Region = CodeTableServer.GetCodeTableDisplayValue(sessionContext, ECodeTableNumbers.tbnumRegions, whAddress.region);
                record.BusinessAddressToSave.IsPrimary = whAddress.primary_ind == true;
            }
        }

        /// <summary>
        /// Can only set IsConstituent to true; an existing constituent is never re-evaluated.
        /// </summary>
        public static void UpdateConstituencyStatus(IRecord record, ConstituencyCalculator.ConstituencyCalculatorParameters parameters)
        {
            if (!record.IsConstituent)
            {
                if (ConstituencyCalculator.ShouldUserBeAConstituent(parameters))
                {
                    record.IsConstituent = true;
                }
            }
        }

        internal class UpdateConstituentCodesParameters
        {
            public IRecord Record { get; set; }
            public UserExtendedSync User { get; set; }
            public ConnectionSettings ConnectionSettings { get; set; }
            public RoleSettings RoleSettings { get; set; }
            public EmployeeSettings EmployeeSettings { get; set; }
            public ParentSettings ParentSettings { get; set; }
            public StudentSettings StudentSettings { get; set; }
            public DateTime? ParentGrandparentPastStudentExpirationDate { get; set; }
            public DateTime? ParentGrandparentAlumniExpirationDate { get; set; }
            public DateTime? StudentPastStudentExpirationDate { get; set; }
            public DateTime? StudentAlumniExpirationDate { get; set; }
            public DateTime? FacultyExpirationDate { get; set; }
        }

        /// <summary>
        /// Runs only for constituents. Parent, grandparent, student and employment codes are
        /// updated in that order on the same collection, and each group is skipped when its
        /// settings are null.
        /// </summary>
        public static void UpdateConstituentCodes(UpdateConstituentCodesParameters parameters)
        {
            IRecord record = parameters.Record;
            UserExtendedSync user = parameters.User;

            if (record.IsConstituent)
            {
                UpdateParentConstituentCodes(record.ConstituentCodes, 
                                                user, 
                                                parameters.ParentSettings,
                                                parameters.ParentGrandparentPastStudentExpirationDate,
                                                parameters.ParentGrandparentAlumniExpirationDate);
                UpdateGrandparentConstituentCodes(record.ConstituentCodes, 
                                                    user, 
                                                    parameters.ParentSettings,
                                                    parameters.ParentGrandparentPastStudentExpirationDate,
                                                    parameters.ParentGrandparentAlumniExpirationDate);
                UpdateStudentConstituentCodes(record.ConstituentCodes, 
                                                user, 
                                                parameters.StudentSettings,
                                                parameters.StudentPastStudentExpirationDate,
                                                parameters.StudentAlumniExpirationDate);
                UpdateEmploymentConstituentCodes(record.ConstituentCodes, 
                                                    user, 
                                                    parameters.EmployeeSettings, 
                                                    parameters.RoleSettings,
                                                    parameters.FacultyExpirationDate);
            }
        }

        /// <summary>
        /// Maintains four parent codes. The incoming code is added for a parent of an incoming
        /// student, and expired as of yesterday once the user is a current parent instead. The
        /// school-year code is added for a current parent, and expired when they are only a parent
        /// of a past student or alumnus, using the past-student date first. The leaves and
        /// graduates codes are added only when the user is not a current parent and are never
        /// expired here.
        /// </summary>
        public static void UpdateParentConstituentCodes(IConstituentCodes constituentCodes, UserExtendedSync user, ParentSettings parentSettings, DateTime? pastStudentExpirationDate, DateTime? alumniExpirationDate)
        {
            if (parentSettings != null)
            {
                bool parentOfIncoming = user.HasRole(BaseRoles.ParentOfIncomingStudent);
                bool parent = user.HasRole(BaseRoles.Parent);
                bool parentOfPastStudent = user.HasRole(BaseRoles.ParentOfPastStudent);
                bool parentOfAlumni = user.HasRole(BaseRoles.ParentOfAlumni);

                UpdateConstituentCode(constituentCodes, parentSettings.StudentInitialEnroll_ParentConstituentCode, parentOfIncoming, !parentOfIncoming && parent, DateTime.Today.AddDays(-1));
                // The yesterday fallback is reached only when the user has neither past role. In
                // that case hasPastRole is false and the date is not used.
                UpdateConstituentCode(constituentCodes, parentSettings.StudentSchoolYearStarts_ParentConstituentCode, parent, (!parent) && (parentOfPastStudent || parentOfAlumni), parentOfPastStudent ? pastStudentExpirationDate : (parentOfAlumni ? alumniExpirationDate : DateTime.Today.AddDays(-1)));
                UpdateConstituentCode(constituentCodes, parentSettings.StudentLeaves_ParentConstituentCode, parentOfPastStudent && !parent, false, null);
                UpdateConstituentCode(constituentCodes, parentSettings.StudentGraduates_ParentConstituentCode, parentOfAlumni && !parent, false, null);
            }
        }

        /// <summary>
        /// Same rules as the parent codes, driven by the grandparent roles and the grandparent code
        /// settings.
        /// </summary>
        public static void UpdateGrandparentConstituentCodes(IConstituentCodes constituentCodes, UserExtendedSync user, ParentSettings parentSettings, DateTime? pastStudentExpirationDate, DateTime? alumniExpirationDate)
        {
            if (parentSettings != null)
            {
                bool grandparentOfIncoming = user.HasRole(BaseRoles.GrandparentOfIncomingStudent);
                bool grandparent = user.HasRole(BaseRoles.Grandparent);
                bool grandparentOfPastStudent = user.HasRole(BaseRoles.GrandparentOfPastStudent);
                bool grandparentOfAlumni = user.HasRole(BaseRoles.GrandparentOfAlumni);

                UpdateConstituentCode(constituentCodes, parentSettings.StudentInitialEnroll_GrandparentConstituentCode, grandparentOfIncoming, !grandparentOfIncoming && grandparent, DateTime.Today.AddDays(-1));
                UpdateConstituentCode(constituentCodes, parentSettings.StudentSchoolYearStarts_GrandparentConstituentCode, grandparent, (!grandparent) && (grandparentOfPastStudent || grandparentOfAlumni), grandparentOfPastStudent ? pastStudentExpirationDate : (grandparentOfAlumni ? alumniExpirationDate : DateTime.Today.AddDays(-1)));
                UpdateConstituentCode(constituentCodes, parentSettings.StudentLeaves_GrandparentConstituentCode, grandparentOfPastStudent && !grandparent, false, null);
                UpdateConstituentCode(constituentCodes, parentSettings.StudentGraduates_GrandparentConstituentCode, grandparentOfAlumni && !grandparent, false, null);
            }
        }

        /// <summary>
        /// Same pattern as the parent codes, except that the leaves and graduate codes are added
        /// whenever the user has the role, even alongside a current Student role.
        /// </summary>
        public static void UpdateStudentConstituentCodes(IConstituentCodes constituentCodes, UserExtendedSync user, StudentSettings studentSettings, DateTime? pastStudentExpirationDate, DateTime? alumniExpirationDate)
        {
            if (studentSettings != null)
            {
                bool incomingStudent = user.HasRole(BaseRoles.IncomingStudent);
                bool student = user.HasRole(BaseRoles.Student);
                bool pastStudent = user.HasRole(BaseRoles.PastStudent);
                bool alumni = user.HasRole(BaseRoles.Alumni);

                UpdateConstituentCode(constituentCodes, studentSettings.BeforeSchoolStartsConstituentCode, incomingStudent, !incomingStudent && student, DateTime.Today.AddDays(-1));
                UpdateConstituentCode(constituentCodes, studentSettings.EnrolledConstituentCode, student, (!student) && (pastStudent || alumni), pastStudent ? pastStudentExpirationDate : (alumni ? alumniExpirationDate : DateTime.Today.AddDays(-1)));
                UpdateConstituentCode(constituentCodes, studentSettings.LeavesConstituentCode, pastStudent, false, null);
                UpdateConstituentCode(constituentCodes, studentSettings.GraduateConstituentCode, alumni, false, null);
            }
        }

        /// <summary>
        /// Gathers codes to add and codes to expire across the roles enabled in RoleSettings, then
        /// adds and expires them. A code is expired only when no role added it, since several roles
        /// may share one code. For example, if Coach and Teacher share a code and the user is
        /// Teacher and PastCoach, the code is added and not expired.
        /// </summary>
        public static void UpdateEmploymentConstituentCodes(IConstituentCodes constituentCodes, UserExtendedSync user, EmployeeSettings employeeSettings, RoleSettings roleSettings, DateTime? expirationDate)
        {
            if (employeeSettings != null && roleSettings != null)
            {
                List<string> employmentCodesToEnsure = new List<string>();
                List<string> employmentCodesToExpire = new List<string>();

                if (roleSettings.ActivityLeader)
                {
                    DetermineEmploymentConstituentCodeNecessity(employmentCodesToEnsure, employmentCodesToExpire, user.HasRole(BaseRoles.ActivityLeader), user.HasRole(BaseRoles.PastActivityLeader), employeeSettings.ActivityLeaderCode);
                }
                if (roleSettings.Advisor)
                {
                    DetermineEmploymentConstituentCodeNecessity(employmentCodesToEnsure, employmentCodesToExpire, user.HasRole(BaseRoles.Advisor), user.HasRole(BaseRoles.PastAdvisor), employeeSettings.AdvisorCode);
                }
                if (roleSettings.Coach)
                {
                    DetermineEmploymentConstituentCodeNecessity(employmentCodesToEnsure, employmentCodesToExpire, user.HasRole(BaseRoles.Coach), user.HasRole(BaseRoles.PastCoach), employeeSettings.CoachCode);
                }
                if (roleSettings.DormSupervisor)
                {
                    DetermineEmploymentConstituentCodeNecessity(employmentCodesToEnsure, employmentCodesToExpire, user.HasRole(BaseRoles.DormSupervisor), user.HasRole(BaseRoles.PastDormSupervisor), employeeSettings.DormSupervisorCode);
                }
                if (roleSettings.NonTeachingStaff)
                {
                    DetermineEmploymentConstituentCodeNecessity(employmentCodesToEnsure, employmentCodesToExpire, user.HasRole(BaseRoles.NonTeachingStaff), user.HasRole(BaseRoles.PastNonTeachingStaff), employeeSettings.NonTeachingStaffCode);
                }
                if (roleSettings.Teacher)
                {
                    DetermineEmploymentConstituentCodeNecessity(employmentCodesToEnsure, employmentCodesToExpire, user.HasRole(BaseRoles.Teacher), user.HasRole(BaseRoles.PastTeacher), employeeSettings.TeacherCode);
                }

                foreach (string employmentCode in employmentCodesToEnsure)
                {
                    // The expiration date is passed along but not used when adding a code.
                    UpdateConstituentCode(constituentCodes, employmentCode, true, false, expirationDate);
                }

                foreach (string employmentCode in employmentCodesToExpire)
                {
                    if (!employmentCodesToEnsure.Contains(employmentCode))
                    {
                        UpdateConstituentCode(constituentCodes, employmentCode, false, true, expirationDate);
                    }
                }
            }
        }

        /// <summary>
        /// A current role puts the code on the add list; a past role without the current one puts
        /// it on the expire list. Empty codes and duplicates are skipped.
        /// </summary>
        private static void DetermineEmploymentConstituentCodeNecessity(List<string> codesToEnsure, List<string> codesToExpire, bool hasRole, bool hasPastRole, string code)
        {
            if (!string.IsNullOrEmpty(code))
            {
                if (hasRole)
                {
                    if (!codesToEnsure.Contains(code))
                    {
                        codesToEnsure.Add(code);
                    }
                }
                else if (hasPastRole)
                {
                    if (!codesToExpire.Contains(code))
                    {
                        codesToExpire.Add(code);
                    }
                }
            }
        }

        /// <summary>
        /// An empty code is ignored. A current role wins over a past role, and with neither role
        /// the code is left untouched.
        /// </summary>
        private static void UpdateConstituentCode(IConstituentCodes constituentCodes, string constituentCode, bool hasRole, bool hasPastRole, DateTime? expirationDate)
        {
            if (!string.IsNullOrEmpty(constituentCode))
            {
                if (hasRole)
                {
                    EnsureConstituentCodeExists(constituentCodes, constituentCode);
                }
                else if(hasPastRole)
                {
                    EnsureConstituentCodeExpired(constituentCodes, constituentCode, expirationDate);
                }
            }
        }

        /// <summary>
        /// Translates the code through the constituencies table using PluginMain.SessionContext and
        /// looks it up ignoring case. A missing code is added with DateFrom today. A code that
        /// ended before today has its end date cleared. An open code, or one ending today or later,
        /// is untouched, because a null DateTo makes the comparison false.
        /// </summary>
        private static void EnsureConstituentCodeExists(IConstituentCodes constituentCodes, string constituentCode)
        {
            constituentCode = CodeTableServer.GetCodeTableDisplayValue(PluginMain.SessionContext, ECodeTableNumbers.tbnumConstituencies, constituentCode);

            var existingCode = constituentCodes.FirstOrDefault(c => string.Equals(c.Code, constituentCode, StringComparison.CurrentCultureIgnoreCase));

            if (existingCode == null)
            {
                existingCode = constituentCodes.Add();
                existingCode.Code = constituentCode;
                existingCode.DateFrom = DateTime.Today;
            }
            else if (existingCode.DateTo < DateTime.Today)
            {
                // The code expired so we need to un-expire it.
                existingCode.DateTo = null;
            }
        }

        /// <summary>
        /// Sets an end date only on an existing code that has none. A code that already has an end
        /// date keeps it, and a missing code is not added. A null expirationDate leaves the code
        /// open.
        /// </summary>
        private static void EnsureConstituentCodeExpired(IConstituentCodes constituentCodes, string constituentCode, DateTime? expirationDate)
        {
            constituentCode = CodeTableServer.GetCodeTableDisplayValue(PluginMain.SessionContext, ECodeTableNumbers.tbnumConstituencies, constituentCode);

            var existingCode = constituentCodes.FirstOrDefault(c => string.Equals(c.Code, constituentCode, StringComparison.CurrentCultureIgnoreCase));

            if (existingCode != null)
            {
                if (!existingCode.DateTo.HasValue)
                {
                    existingCode.DateTo = expirationDate;
                }
            }
        }
    }
}
