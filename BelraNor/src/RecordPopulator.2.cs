/*
 * Copies one user's data, held in a UserExtendedSync, onto a target record: biography, deceased
 * status, addresses, phones, education, employment, relationships and constituent codes.
 * Addresses, phones and organizations follow one pattern. A Match method pairs existing record
 * items with incoming items in passes of decreasing certainty, the nested Compare methods sort the
 * pairs so those carrying incoming data come first, and an update step then creates, rewrites,
 * archives or removes record items in that order. Rewritten phones, education items and
 * occupations are appended to the caller's repoMap list with their WH-side ids. UpdateAddresses
 * records each synced address in addresses.TorbeRaAddresses, which FixAddressSharing reads, so
 * FixAddressSharing must run after UpdateAddresses on the same collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Eltelix.DatabaseAccess.DALObjects;
using Eltelix.PIA.RE7.BBInterfaces;
using clBLL;
using clBLL.nUserManagement;
using clDAL.nBusObjInterfaces.nUserManagement;
using BelraNor.RE7DataObjects;
using BelraNor.RE7DataObjects.Contracts;
using BelraNor.Settings;
using ADODB;
using Eltelix.DataSecurity;
using clBLL.nBusObjValidatorDTO.nUser;
using clBLL.nExecuteNonQuery;
using Newtonsoft.Json;
using clBLL.nSync;

namespace BelraNor
{
    internal static partial class RecordPopulator
    {
        #region Private Methods

		/// <summary>
		/// Appends one entry linking the record-side item to its WH-side id and object type.
		/// Nothing is checked before adding, so calling this twice for the same item leaves two
		/// entries.
		/// </summary>
		private static void UpdateRepositoryMap(List<RepositoryItem> repoMap, int whRecordId, IImportable record, RepositoryItem.ObjectTypes objectType)
		{
			repoMap.Add(new RepositoryItem(record) { InternalId = whRecordId, ObjectType = (int)objectType });
		}

        /// <summary>
        /// Overwrites the record's name and personal fields from the user. FirstName, LastName,
        /// MiddleName, Suffix1, MaidenName, Ethnicity, Religion and MaritalStatus are assigned even
        /// when the incoming value is null or empty, so a blank incoming value clears them. Title,
        /// nickname, birth date and gender are written only when the user supplies a value, so an
        /// existing value survives a blank one.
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

            // DateTime.MinValue is treated as no birth date, so a user without one leaves the
            // stored date unchanged.
            if (user.dob != DateTime.MinValue)
                record.DateOfBirth = user.dob;

            // Unspecified gender is skipped for the same reason: an incoming user with no gender
            // never erases a known one.
            Gender gender = user.GetGender();
            if (gender != Gender.Unspecified)
                record.Gender = gender;

            record.Ethnicity = user.Ethnicity;
            record.Religion = user.Religion;

            record.MaritalStatus = user.living_status;
        }

        /// <summary>
        /// A null deceased flag becomes false, so the record is marked not deceased, while the date
        /// is copied as given.
        /// </summary>
        private static void UpdateDeceasedStatus(IRecord record, UserExtendedSync user)
        {
            record.IsDeceased = user.deceased ?? false;
            record.DeceasedDate = user.deceased_date;
        }

        /// <summary>
        /// Returns the record's primary address. When there is none, it adds a new entry to the
        /// record's address collection and marks it primary, so calling it can add an address as a
        /// side effect.
        /// </summary>
        public static IAddress GetPrimaryAddress(IRecord record)
        {
            IAddress primary = record.Addresses.Primary;

            if (primary == null)
            {
                primary = record.Addresses.Add();
                primary.SetAsPrimary();
            }

            return primary;
        }

        /// <summary>
        /// Pairs record addresses with incoming extended addresses and returns every pairing as an
        /// AddressMatch. An entry holding both sides is updated in place. An entry with only
        /// AddressExtended needs a new address, and an entry with only Address has no incoming
        /// counterpart. Addresses in exclusionList are never considered and never appear in the
        /// result. When either input list is null the result is empty. When only the incoming list
        /// is empty, every non-excluded record address comes back alone.
        /// </summary>
        public static List<AddressMatch> MatchAddresses(List<IAddress> addresses, List<AddressExtended> addressesExtended, List<IAddress> exclusionList, Dictionary<int, List<int>> sharedAddressUsageMap, Dictionary<int, IRecordSummary> torbeRaRecordMap, IBBSessionContext sessionContext)
        {
            List<AddressMatch> addressMatchList = new List<AddressMatch>();

            if (addresses != null && addressesExtended != null)
            {
                // A record address is kept unless it Equals some excluded address; a null
                // exclusionList excludes nothing.
                List<IAddress> filteredAddresses = addresses.Where(a => exclusionList == null || !exclusionList.Any(e => a.Equals(e))).ToList();

                // Remove duplicate TorbeRa addresses
                addressesExtended = RemoveDuplicateWHAddresses(addressesExtended);

                #region Match by vendor_external_id

                // First pass: an incoming address with a vendor_external_id is paired with the
                // first record address whose ImportID matches it, ignoring case. The incoming list
                // used here has already passed through RemoveDuplicateWHAddresses, which also
                // sorts the caller's list in place.
                foreach (AddressExtended addressExtended in addressesExtended)
                {
                    if (addressExtended.vendor_external_id != null)
                    {
                        IAddress address = filteredAddresses.FirstOrDefault(a => string.Equals(a.ImportID, addressExtended.vendor_external_id, StringComparison.OrdinalIgnoreCase));

                        if (address != null)
                            addressMatchList.Add(new AddressMatch { Address = address, AddressExtended = addressExtended });
                    }
                }

                #endregion

                #region Match by address type

                // Second pass pairs by address type, ignoring case. A candidate is skipped if it
                // is already paired, or if any existing pair already holds this incoming
                // address_id; this is what leaves entries paired in the first pass alone. Record
                // addresses for which AddressSharedInREWithConstitNotInWH returns true are skipped
                // as well. Example: incoming Home (id 5) and Business (id 7) against record
                // addresses A of type Home and B of type Other give one pair, Home with A.
                foreach (AddressExtended addressExtended in addressesExtended)
                {
                    IAddress address = filteredAddresses.FirstOrDefault(a => string.Equals(a.Type, addressExtended.address_type, StringComparison.OrdinalIgnoreCase) && 
                                                                            !addressMatchList.Any(b => b.Address.Equals(a) ||
                                                                                                      b.AddressExtended.address_id == addressExtended.address_id) &&
                                                                            !AddressSharedInREWithConstitNotInWH(sharedAddressUsageMap, torbeRaRecordMap, sessionContext, a.AddressId));

                    if (address != null)
                        addressMatchList.Add(new AddressMatch { Address = address, AddressExtended = addressExtended });
                }

                #endregion

                #region Sync those not matched already by id for when both addresses are unimported

                // Third pass: each incoming address still unpaired gets an entry with no Address,
                // which the update step fills with a new one. In the example, Business (id 7) is
                // added alone.
                foreach (AddressExtended addressExtended in addressesExtended)
                {
                    if (!addressMatchList.Any(a => a.AddressExtended != null && a.AddressExtended.address_id == addressExtended.address_id))
                    {
                        addressMatchList.Add(new AddressMatch { AddressExtended = addressExtended });
                    }
                }

                #endregion

                #region Sync those not matched to WH already

                // Fourth pass: each filtered record address still unpaired is added alone. In the
                // example B ends up here, giving three entries in all.
                foreach (IAddress address in filteredAddresses)
                {
                    if (!addressMatchList.Any(a => a.Address != null && a.Address.Equals(address)))
                    {
                        addressMatchList.Add(new AddressMatch { Address = address });
                    }
                }

                #endregion
            }

            return addressMatchList;
        }

        /// <summary>
        /// Keeps one entry per address_id and uses a sort to decide which one. The list is sorted
        /// by WHAddressOrder and the first entry seen for each id wins. Example: two entries with
        /// address_id 3, one non-primary Home and one primary Business, keep the primary Business,
        /// because it ranks 0 against 1. List.Sort is not stable, so when entries have equal rank
        /// the input order does not decide which survives. The caller's list is reordered as a side
        /// effect.
        /// </summary>
        private static List<AddressExtended> RemoveDuplicateWHAddresses(List<AddressExtended> addressesExtended)
        {
            List<AddressExtended> dedupAddressList = new List<AddressExtended>();

            // Sort the addresses so that we end up with the addresses we would want to sync first.
            addressesExtended.Sort((a1, a2) => WHAddressOrder(a1).CompareTo(WHAddressOrder(a2)));

            foreach (AddressExtended address in addressesExtended)
            {
                if (!dedupAddressList.Exists(a => a.address_id == address.address_id))
                    dedupAddressList.Add(address);
            }

            return dedupAddressList;
        }

        /// <summary>
        /// Ranks an incoming address: any primary address ranks 0, then Home 1, Home 2 ranks 2,
        /// Business 3, Summer 4, Winter 5, and every other type 6. The switch compares type names
        /// exactly, so a type written in different case, such as home, ranks 6.
        /// </summary>
        public static int WHAddressOrder(AddressExtended address)
        {
            if (address.primary_ind.HasValue && address.primary_ind.Value)
                return 0;

            switch (address.address_type)
            {
                case "Home":
                    return 1;
                case "Home 2":
                    return 2;
                case "Business":
                    return 3;
                case "Summer":
                    return 4;
                case "Winter":
                    return 5;
            }

            return 6;
        }

        /// <summary>
        /// Brings a record's address collection in line with the incoming addresses and returns the
        /// sorted match list. It records the current primary address id, builds the pairs with
        /// MatchAddresses and sorts them with AddressMatch.Compare. It then applies them all when
        /// allowMultipleAddresses is true, or only the first pair when it is false. In
        /// multi-address mode every returned match ends with an Address set; in single mode only
        /// the first one is processed.
        /// </summary>
        public static List<AddressMatch> UpdateAddresses(List<RepositoryItem> repoMap, IAddresses addresses, List<AddressExtended> addressesExtended, IBBSessionContext sessionContext, List<IAddress> exclusionList, Dictionary<int, List<int>> sharedAddressUsageMap, Dictionary<int, IRecordSummary> torbeRaRecordMap, DataScrubbingSettings dataScrubbingSettings, bool allowMultipleAddresses)
        {
            List<IAddress> existingAddresses = addresses.ToList();
            // Despite its name this holds the collection's current primary address.
            // SingleOrDefault throws InvalidOperationException if more than one address is
            // primary.
            IAddress existingBusinessAddressToSave = existingAddresses.SingleOrDefault(a => a.IsPrimary);

            int addressId;

            // Only a positive numeric Id is recorded as the previous primary. An Id that does not
            // parse, or parses to zero or less, leaves PreviousPrimaryAddressId untouched.
            if (existingBusinessAddressToSave != null && int.TryParse(existingBusinessAddressToSave.Id, out addressId) && addressId > 0)
            {
                addresses.PreviousPrimaryAddressId = addressId;
            }

            List<AddressMatch> addressMatches = MatchAddresses(existingAddresses, addressesExtended, exclusionList, sharedAddressUsageMap, torbeRaRecordMap, sessionContext);

            // The sort must come before processing, because both processing paths take Sequence
            // from list position and treat the first entry specially.
            addressMatches.Sort(AddressMatch.Compare);

            if (allowMultipleAddresses)
            {
                ProcessMultipleAddresses(repoMap, addressMatches, addresses, sessionContext, dataScrubbingSettings);
            }
            else
            {
                ProcessSingleAddress(repoMap, addressMatches, addresses, sessionContext);
            }

            return addressMatches;
        }

        /// <summary>
        /// Applies every match in sorted order, numbering them from 1. A record address with no
        /// incoming counterpart is either emptied into a historical copy, when it comes first, or
        /// demoted to an alternate; in both cases its link is broken. A paired address that differs
        /// from its incoming data first gets a historical copy of its old content. A match with no
        /// record address gets a new one. Every entry then reaches UpdateAddress.
        /// </summary>
        private static void ProcessMultipleAddresses(List<RepositoryItem> repoMap, List<AddressMatch> addressMatches, IAddresses addresses, IBBSessionContext sessionContext, DataScrubbingSettings dataScrubbingSettings)
        {
            int sequence = 1;

            foreach (AddressMatch addressMatch in addressMatches)
            {
                IAddress historicalAddress = null;

                if (addressMatch.Address != null)
                {
                    if (addressMatch.AddressExtended == null)
                    {
                        // The RE address has no match in WH SYNC

                        if (sequence == 1 && !addressMatch.Address.IsBlank)
                        {
                            // Paired entries sort first, so an unpaired record address is in
                            // position 1 only when the incoming list was empty. Its content is
                            // kept as a historical copy before Clear empties the address itself. A
                            // blank address in position 1 skips this and is demoted instead.
                            AddHistoricalCopy(addresses, addressMatch.Address);

                            addressMatch.Address.Clear();
                        }
                        else
                        {
                            // Home, Home 2, Summer and Winter addresses are demoted with true and
                            // every other type with false. The comparison is exact, so case
                            // matters.
                            bool isAltPrimary = addressMatch.Address.Type == "Home" || addressMatch.Address.Type == "Home 2" || addressMatch.Address.Type == "Summer" || addressMatch.Address.Type == "Winter";

                            addressMatch.Address.SetAsAlternate(isAltPrimary);

                        }

                        addressMatch.Address.BreakLink();
                    } 
                    else if (CheckAddressDifference(addressMatch.Address, addressMatch.AddressExtended, sessionContext, dataScrubbingSettings))
                    {
                        // CheckAddressDifference returns true when the addresses differ, and only
                        // then is the old content preserved. The copy is handed to UpdateAddress
                        // so it can be recorded next to the updated address.
                        historicalAddress = AddHistoricalCopy(addresses, addressMatch.Address);
                    }
                }
                else
                {
                    // Only entries built from an incoming address lack a record address, so
                    // UpdateAddress fills this new address from AddressExtended.
                    addressMatch.Address = addresses.Add();
                }

                // Sequence follows list position, so paired primary addresses get the lowest
                // numbers and unpaired record addresses the highest.
                UpdateAddress(repoMap, addresses, sessionContext, addressMatch, sequence, historicalAddress);

                sequence++;
            }
        }

        /// <summary>
        /// Applies only the first sorted match and leaves all other matches as they are. Other
        /// record addresses are untouched, and no address is created for leftover incoming ones.
        /// Unlike the multi-address path, an unpaired first address is cleared without a historical
        /// copy, and a changed paired address is overwritten without one. An empty match list does
        /// nothing.
        /// </summary>
        private static void ProcessSingleAddress(List<RepositoryItem> repoMap, List<AddressMatch> addressMatches, IAddresses addresses, IBBSessionContext sessionContext)
        {
            if (addressMatches.Count > 0)
            {
                AddressMatch addressMatch = addressMatches[0];

                if (addressMatch.Address != null)
                {
                    if (addressMatch.AddressExtended == null)
                    {
                        if (!addressMatch.Address.IsBlank)
                            addressMatch.Address.Clear();

                        addressMatch.Address.BreakLink();
                    }
                }
                else
                {
                    addressMatch.Address = addresses.Add();
                }

                UpdateAddress(repoMap, addresses, sessionContext, addressMatch, 1);
            }
        }

        /// <summary>
        /// Adds a historical address to the collection, copies seven location fields into it
        /// (Country, Block, City, State, Zipcode, Region and Type), and marks it alternate with
        /// true. Because it accepts IViewAddress, callers can copy from a record address or from a
        /// built view.
        /// </summary>
        private static IAddress AddHistoricalCopy(IAddresses addresses, IViewAddress address)
        {
            IAddress newAddress = addresses.AddHistoricalAddress();

            newAddress.Country = address.Country;
            newAddress.Block = address.Block;
            newAddress.City = address.City;
            newAddress.State = address.State;
            newAddress.Zipcode = address.Zipcode;
            newAddress.Region = address.Region;
            newAddress.Type = address.Type;

            newAddress.SetAsAlternate(true);

            return newAddress;
        }

        /// <summary>
        /// Converts an incoming address to a view and compares the two. The block text comes from
        /// AddressFormatter.BuildAddressBlock. State takes state_short when it is non-empty and
        /// province otherwise, so a province-only address compares its province against the
        /// record's state.
        /// </summary>
        public static bool CheckAddressDifference(IViewAddress before, AddressExtended after, IBBSessionContext sessionContext, DataScrubbingSettings settings)
        {
            IViewAddress afterViewAddress = new ViewAddress()
            {
                Type = after.address_type,
                Block = AddressFormatter.BuildAddressBlock(after),
                City = after.city,
                Region = after.region,
                Zipcode = after.zip,
                State = !string.IsNullOrEmpty(after.state_short) ? after.state_short : after.province,
                Country = after.country
            };

            return CheckAddressDifference(before, afterViewAddress, sessionContext, settings);
        }

        /// <summary>
        /// Returns true when the addresses differ and false when they match. Fields are checked in
        /// this order: type, block, city, region, zip code, state, country. Any field that is empty
        /// on the before side counts as matching whatever the after side holds. Example: before
        /// City empty and after City Springfield, with everything else equal, returns false. Zip
        /// codes are compared with RecordComparer.ZipcodeEffectivelySame rather than
        /// RecordComparer.Equal.
        /// </summary>
        public static bool CheckAddressDifference(IViewAddress before, IViewAddress after, IBBSessionContext sessionContext, DataScrubbingSettings settings)
        {
            string beforeBlock;
            string afterBlock;

            #region Figure out what abbrehistory block settings look like.

            // With abbreviation cleanup enabled, both blocks are scrubbed with the same method and
            // list, so the block comparison runs on scrubbed text on both sides. Null settings
            // mean the raw blocks are compared.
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

            #endregion

            if (string.IsNullOrEmpty(before.Type) || RecordComparer.Equal(before.Type, after.Type, true))
            {
                if (string.IsNullOrEmpty(beforeBlock) || RecordComparer.Equal(beforeBlock, afterBlock, true))
                {
                    if (string.IsNullOrEmpty(before.City) || RecordComparer.Equal(before.City, after.City, true))
                    {
                        if (string.IsNullOrEmpty(before.Region) || RecordComparer.Equal(before.Region, after.Region, true))
                        {
                            if (string.IsNullOrEmpty(before.Zipcode) || RecordComparer.ZipcodeEffectivelySame(before.Zipcode, after.Zipcode))
                            {
                                // A state passes when the text matches, or when CodeTablesAreEqual
                                // reports the two values as equal in the states code table.
                                if (string.IsNullOrEmpty(before.State) || RecordComparer.Equal(before.State, after.State, true) ||
                                    CodeTablesAreEqual(ECodeTableNumbers.tbnumStates, before.State, after.State, sessionContext))
                                {
                                    // Country is the exception among the fields: it is compared
                                    // only through the country code table, never as plain text.
                                    if (string.IsNullOrEmpty(before.Country) ||
                                        CodeTablesAreEqual(ECodeTableNumbers.tbnumCountry, before.Country, after.Country, sessionContext))
                                    {
                                        // Addresses match
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Overload for callers that have no historical copy to record.
        /// </summary>
        private static void UpdateAddress(List<RepositoryItem> repoMap, IAddresses addresses, IBBSessionContext sessionContext, AddressMatch match, int sequence)
        {
            UpdateAddress(repoMap, addresses, sessionContext, match, sequence, null);
        }

        /// <summary>
        /// Writes incoming data into the match's address and sets its Sequence. When the match
        /// carries an incoming address, the four-argument UpdateAddress overload applies it. The
        /// address is then recorded in addresses.TorbeRaAddresses under its address_id, together
        /// with any historical copy, for FixAddressSharing. match.Address must already be set; both
        /// processing methods set it before calling.
        /// </summary>
        private static void UpdateAddress(List<RepositoryItem> repoMap, IAddresses addresses, IBBSessionContext sessionContext, AddressMatch match, int sequence, IAddress historicalAddress)
        {
            if (match.AddressExtended != null)
            {
                UpdateAddress(repoMap, match.Address, match.AddressExtended, sessionContext);

                // RemoveDuplicateWHAddresses leaves at most one incoming entry per address_id, so
                // within one UpdateAddresses call each key is added once.
                addresses.TorbeRaAddresses.Add(match.AddressExtended.address_id, new ChangedAddressInfo
                {
                    UpdatedAddress = match.Address,
                    HistoricalAddress = historicalAddress
                });
            }

            // Entries without incoming data still get a sequence, so record order follows the
            // sorted list.
            match.Address.Sequence = sequence;
        }

        /// <summary>
        /// After saving, gives every synced school address the shared address id recorded for it. A
        /// mapped historical id goes to the registered historical copy, or to a new copy if none.
        /// </summary>
        public static void FixAddressSharing(IAddresses addresses, Dictionary<int, MappedAddress> torbeRaAddressMap)
        {
            // Each recorded entry is keyed by its incoming address_id, and that key is looked up
            // in torbeRaAddressMap.
            if (torbeRaAddressMap != null && addresses.TorbeRaAddresses != null)
            {
                foreach(KeyValuePair<int, ChangedAddressInfo> kvp in addresses.TorbeRaAddresses)
                {
                    if (torbeRaAddressMap.ContainsKey(kvp.Key))
                    {
                        MappedAddress mapped = torbeRaAddressMap[kvp.Key];

                        // The mapped numeric id is written back as the updated address's AddressId
                        // string.
                        kvp.Value.UpdatedAddress.AddressId = mapped.AddressId.ToString();

                        if (mapped.HistoricalAddressId != null)
                        {
                            // If no historical copy was recorded during the sync, one is made now
                            // from the updated address. By this point that address already holds
                            // the new content.
                            IAddress historicalAddress = kvp.Value.HistoricalAddress ?? AddHistoricalCopy(addresses, kvp.Value.UpdatedAddress);

                            historicalAddress.AddressId = mapped.HistoricalAddressId.Value.ToString();
                        }
                    }
                    else
                    {
                        int addressId;

                        // An unmapped entry is changed only when its current AddressId is a
                        // positive number that some mapped entry also uses. Non-numeric and
                        // non-positive ids are left alone.
                        if (int.TryParse(kvp.Value.UpdatedAddress.AddressId, out addressId))
                        {
                            if (addressId > 0 && torbeRaAddressMap.Any(r => r.Value.AddressId == addressId))
                            {
                                // If this is shared but doesn't have a map, then we're instantiating it as a way to break it in Eltelix.
                                kvp.Value.UpdatedAddress.BreakLink();
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Marks the first match's address primary when it is not primary already, unless
        /// businessAddressToSave is itself primary. The first match must have an Address; an empty
        /// list does nothing.
        /// </summary>
        private static void SetPrimaryAddress(List<AddressMatch> addressMatches, IViewAddress businessAddressToSave)
        {
            if (addressMatches.Count > 0 && !addressMatches[0].Address.IsPrimary)
            {
                if (businessAddressToSave == null || !businessAddressToSave.IsPrimary)
                {
                    addressMatches[0].Address.SetAsPrimary();
                }
            }
        }

        /// <summary>
        /// Pairs record phones with incoming phones in four passes, like MatchAddresses: vendor id
        /// against ImportID, then type, then leftover incoming phones alone, then leftover record
        /// phones alone. Record phones are identified by Id with ordinal comparison, and incoming
        /// ones by phone_index_id. Excluded phones never appear, and a null input list gives an
        /// empty result. Unlike addresses, the incoming list is neither de-duplicated nor
        /// reordered.
        /// </summary>
        public static List<PhoneMatch> MatchPhones(List<IPhone> phoneList, List<Phone> whPhones, List<IPhone> exclusionList)
        {
            List<PhoneMatch> phoneMatchList = new List<PhoneMatch>();

            if (phoneList != null && whPhones != null)
            {
                List<IPhone> filteredPhones = phoneList.Where(a => exclusionList == null || !exclusionList.Any(e => a.Equals(e))).ToList();

                #region Match by vendor_external_id

                foreach (Phone phone in whPhones)
                {
                    if (phone.vendor_external_id != null)
                    {
                        IPhone repPhone = filteredPhones.FirstOrDefault(a => string.Equals(a.ImportID, phone.vendor_external_id, StringComparison.OrdinalIgnoreCase));

                        if (repPhone != null)
                            phoneMatchList.Add(new PhoneMatch { Phone = repPhone, WHPhone = phone });
                    }
                }

                #endregion

                #region Match by phone type
                // A record phone is paired by type only if its Id is not in any existing pair and
                // this phone's phone_index_id is not either. Both type strings are compared
                // ignoring case.
                foreach (Phone phone in whPhones)
                {
                    IPhone repPhone = filteredPhones.FirstOrDefault(a => string.Equals(a.Type, phone.phone_type, StringComparison.OrdinalIgnoreCase) &&
                                                                            !phoneMatchList.Any(b => string.Equals(b.Phone.Id, a.Id, StringComparison.Ordinal) ||
                                                                                                     b.WHPhone.phone_index_id == phone.phone_index_id));
                    if (repPhone != null)
                    {
                        phoneMatchList.Add(new PhoneMatch { Phone = repPhone, WHPhone = phone });
                    }
                }

                #endregion

                #region Sync those not matched already by id for when both phones are unimported

                foreach (Phone phone in whPhones)
                {
                    if (!phoneMatchList.Any(a => a.WHPhone != null && a.WHPhone.phone_index_id == phone.phone_index_id))
                    {
                        phoneMatchList.Add(new PhoneMatch { WHPhone = phone });
                    }
                }

                #endregion

                #region Sync those not matched to WH already

                // Two record phones whose Id is null compare equal here, so only the first of them
                // is added alone.
                foreach (IPhone phone in filteredPhones)
                {
                    if (!phoneMatchList.Any(a => a.Phone != null && string.Equals(phone.Id, a.Phone.Id, StringComparison.Ordinal)))
                    {
                        phoneMatchList.Add(new PhoneMatch { Phone = phone });
                    }
                }

                #endregion
            }

            return phoneMatchList;
        }

        /// <summary>
        /// Rewrites the phone collection from the incoming phones. The sort puts incoming phones
        /// first, ordered by type. Each one updates or creates a record phone, which gets the next
        /// sequence number, is marked not shared and is added to repoMap. A record phone with no
        /// incoming counterpart is removed. Example: incoming Home and Mobile against record Home
        /// (a) and Fax (b) gives a sequence 1, a new Mobile phone sequence 2, and b removed.
        /// </summary>
        public static void UpdatePhones(List<RepositoryItem> repoMap, IPhones phones, List<IPhone> phoneList, List<Phone> whPhones, List<IPhone> exclusionList)
        {
            List<PhoneMatch> phoneMatchList = MatchPhones(phoneList, whPhones, exclusionList);
            
            phoneMatchList.Sort(PhoneMatch.Compare);
            int sequence = 1;
            foreach (PhoneMatch match in phoneMatchList)
            {
                if (match.Phone == null)
                {
                    match.Phone = phones.Add();
                }

                // New phones are created only for incoming entries, so a match without WHPhone is
                // always an existing record phone. Sequence advances only for kept phones, so
                // removed ones leave no gaps.
                if (match.WHPhone == null)
                {
                    phones.Remove(match.Phone);
                }
                else
                {
                    match.Phone.Type = match.WHPhone.phone_type;
                    match.Phone.Number = match.WHPhone.phone_number;
                    match.Phone.ShareStatus = PhoneShareStatus.NotShared;
                    match.Phone.Sequence = sequence;
                    sequence += 1;
					UpdateRepositoryMap(repoMap, match.WHPhone.phone_index_id, match.Phone, RepositoryItem.ObjectTypes.Phone);
                }
            }
        }

        /// <summary>
        /// For each non-primary address, removes every active phone whose type
        /// addressSettings.IsExcludedPhoneType does not report. Inactive phones and phones of the
        /// reported types stay. Primary addresses and matches without an address are skipped, and
        /// null settings turn the whole step off.
        /// </summary>
        public static void RemoveInvalidNonPrimaryAddressPhones(List<AddressMatch> addressMatches, AddressSettings addressSettings, IBBSessionContext sessionContext)
        {
            if (addressSettings != null)
            {
                foreach (AddressMatch addressMatch in addressMatches)
                {
                    if (addressMatch.Address != null && !addressMatch.Address.IsPrimary)
                    {
                        IPhones phones = addressMatch.Address.Phones;

                        // ToList takes a copy first, so phones can be removed without changing the
                        // collection being enumerated.
                        foreach (IPhone phone in phones.Where(p => !p.Inactive && !addressSettings.IsExcludedPhoneType(sessionContext, p.Type)).ToList())
                        {
                            phones.Remove(phone);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills the student's education entry. School, status and class year are always written.
        /// Entry and departure dates are written only when hasEnrollmentData is true. The departure
        /// date goes to DateGraduated for alumni and to DateLeft otherwise, and the other field is
        /// not cleared, so any value already there stays. Sequence is fixed at 1.
        /// </summary>
        public static void UpdateStudentInformation(IEducationRelation education, UserExtendedSync user, cStudentInfoBase studentInfo, string schoolName, string status, bool isAlumni, bool hasEnrollmentData)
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
        /// Treats DateTime.MinValue as no date and returns null for it. Any other value is
        /// formatted with ToShortDateString, so the text follows the current culture's short date
        /// pattern.
        /// </summary>
        private static string FormatFuzzyDate(DateTime value)
        {
            if (value == DateTime.MinValue)
                return null;

            return value.ToShortDateString();
        }

        /// <summary>
        /// Copies an incoming education item onto a record education entry; the item's field value
        /// goes to Minor. educationItem.id must have a value, because reading Value of an empty
        /// nullable throws InvalidOperationException.
        /// </summary>
        public static void UpdateEducationRecord(List<RepositoryItem> repoMap, IEducationRelation education, Education educationItem)
        {
            education.School = educationItem.school;
            education.ClassOf = educationItem.grad_year;
            education.Degree = educationItem.degree;
            education.Major = educationItem.major;
            education.Minor = educationItem.field;

			UpdateRepositoryMap(repoMap, educationItem.id.Value, education, RepositoryItem.ObjectTypes.Education);
        }

        /// <summary>
        /// Rebuilds the record's individual relations from incoming relationship rows. All existing
        /// non-spouse relations are kept, and the existing spouse, if any, is held aside. Each
        /// scrubbed row is resolved to a relation and given codes by SyncRelation. It is kept only
        /// if it then has a RelationCode. A row that matches a kept relation is not added twice. At
        /// the end the list is refilled, and an old spouse that was not carried over goes to
        /// DeleteExistingSpouse. torbeRaRecordMap must be non-null whenever rows exist.
        /// </summary>
        public static void UpdateIndividualRelationships(List<IIndividualRelation> existingRelations, List<RelationshipSync> whRelations, Gender gender, IBBSessionContext sessionContext, Dictionary<int, IRecordSummary> torbeRaRecordMap, ParentSettings parentSettings)
        {
            if (existingRelations != null && whRelations != null)
            {
                List<IIndividualRelation> processedRelations = existingRelations.Where(r => !r.IsSpouse).ToList();
                // FirstOrDefault holds aside only the first spouse relation. Any other spouse
                // relations are left out of processedRelations as well, so they drop out when the
                // list is refilled.
                IIndividualRelation existingSpouseRelation = existingRelations.FirstOrDefault(r => r.IsSpouse);

                whRelations = ScrubRelationshipSync(whRelations);
                foreach (RelationshipSync item in whRelations)
                {
                    IIndividualRelation relation = null;
                    Gender relationGender = Gender.Unspecified;

                    #region Get Gender and Initialize Relation
                    IRecordSummary relationRecord = null;
                    // A related person found in the record map supplies both the relation and its
                    // gender. Otherwise the vendor id is used, and the gender is filled through
                    // the ref parameter. A row with neither produces no relation and is skipped.
                    if (torbeRaRecordMap.TryGetValue(item.GetRelationId(), out relationRecord))
                    {
                        #region Create relationship
                        relationGender = relationRecord.Gender;
                        
                        relation = GetRelationFromRecordSummary(relationRecord, sessionContext);
                        #endregion
                    }
                    else if (!string.IsNullOrEmpty(item.RelatedUserVendorId))
                    {
                        relation = GetRelationFromImportID(item.RelatedUserVendorId, ref relationGender, sessionContext);
                    }
                    #endregion

                    if (relation != null)
                    {
                        SyncRelation(relation, item, gender, relationGender, parentSettings);

                        if (!string.IsNullOrEmpty(relation.RelationCode))
                        {
                            // A kept relation matches when its RelationID is equal and both codes
                            // are equal, ignoring case in the current culture.
                            IIndividualRelation existingMatch = processedRelations.FirstOrDefault(r => relation.RelationID == r.RelationID && 
                                                                                                       string.Equals(relation.RelationCode, r.RelationCode, StringComparison.CurrentCultureIgnoreCase) &&
                                                                                                       string.Equals(relation.ReciprocalRelationCode, r.ReciprocalRelationCode, StringComparison.CurrentCultureIgnoreCase));

                            // A match counts only for a positive RelationID. A relation whose
                            // RelationID is zero or less is always added as new.
                            if (relation.RelationID > 0 && existingMatch != null)
                            {
                                // When the row says spouse but the kept relation does not, the
                                // kept relation is flagged as spouse. The exception is when it is
                                // the same person as the held-aside spouse; then the original
                                // spouse object is carried over instead.
                                if (existingMatch != null && !existingMatch.IsSpouse && relation.IsSpouse)
                                {
                                    if (existingSpouseRelation == null || existingSpouseRelation.RelationID != existingMatch.RelationID)
                                    {
                                        existingMatch.IsSpouse = true;
                                    }
                                    else if (existingSpouseRelation != null && existingSpouseRelation.RelationID == existingMatch.RelationID)
                                    {
                                        processedRelations.Add(existingSpouseRelation);
                                    }
                                }
                            }
                            else
                            {
                                // A new spouse row for the same person as the existing spouse
                                // reuses the existing object, so the old spouse relation is kept
                                // rather than replaced.
                                if (existingSpouseRelation != null && relation.IsSpouse && existingSpouseRelation.RelationID == relation.RelationID)
                                {
                                    relation = existingSpouseRelation;
                                }

                                processedRelations.Add(relation);
                            }
                        }
                    }
                }

                // The caller's list object is kept and refilled, so any other references to it see
                // the new contents.
                existingRelations.Clear();
                existingRelations.AddRange(processedRelations);

                // Contains decides whether the old spouse was carried over; if it was not, the old
                // spouse relation is retired.
                if (existingSpouseRelation != null && !existingRelations.Contains(existingSpouseRelation))
                {
                    DeleteExistingSpouse(existingRelations, existingSpouseRelation, torbeRaRecordMap, sessionContext);
                }
            }
        }

        /// <summary>
        /// Retires a spouse relation. Unless the list already holds some relation to that person,
        /// it adds a new relation to them with both codes set to Ex-spouse. The old spouse relation
        /// is then flagged PendingDeletion and appended, so it stays in the list marked for
        /// deletion.
        /// </summary>
        private static void DeleteExistingSpouse(List<IIndividualRelation> existingRelations, IIndividualRelation existingSpouse, Dictionary<int, IRecordSummary> torbeRaRecordMap, IBBSessionContext sessionContext)
        {
            if(!existingRelations.Any(e => e.RelationID == existingSpouse.RelationID))
            {
                IIndividualRelation exRelation = null;
                // The related record is looked up by ID among the record map's values, with a
                // fallback lookup by record ID. SingleOrDefault throws if two summaries share the
                // ID. The gender returned by the fallback lookup is discarded.
                IRecordSummary summary = torbeRaRecordMap.Values.SingleOrDefault(r => r.ID == existingSpouse.RelationID);

                if (summary != null)
                {
                    exRelation = GetRelationFromRecordSummary(summary, sessionContext);
                }
                else
                {
                    Gender relationGender = Gender.Unspecified;
                    exRelation = GetRelationFromRecordID(existingSpouse.RelationID, ref relationGender, sessionContext);
                }

                exRelation.RelationCode = "Ex-spouse";
                exRelation.ReciprocalRelationCode = "Ex-spouse";

                existingRelations.Add(exRelation);
            }

            existingSpouse.PendingDeletion = true;
            existingRelations.Add(existingSpouse);
        }

        /// <summary>
        /// Returns a new list with the rows in their original order, minus self-references and
        /// duplicates. The input list is not changed.
        /// </summary>
        private static List<RelationshipSync> ScrubRelationshipSync(List<RelationshipSync> whRelationships)
        {
            List<RelationshipSync> results = new List<RelationshipSync>();

            foreach (RelationshipSync item in whRelationships)
            {
                AddRelationshipSync(results, item);
            }

            return results;
        }

        /// <summary>
        /// Adds a row unless it links a user to themselves or repeats a row already kept. A repeat
        /// is the same pair of users, in either direction, with the same rel_id or with both rows
        /// reporting IsSpouse(). Example: rows (1, 2, spouse) then (2, 1, additional spouse) keep
        /// only the first, provided both report IsSpouse(). A row with both user ids null compares
        /// as a self-reference and is dropped.
        /// </summary>
        private static void AddRelationshipSync(List<RelationshipSync> results, RelationshipSync relationship)
        {
            // Don't allow references to self.
            if (relationship.user_id1 != relationship.user_id2)
            {
                if (results.Count == 0 || !results.Any(q => (relationship.user_id1 == q.user_id1 && relationship.user_id2 == q.user_id2 && (relationship.rel_id == q.rel_id || (relationship.IsSpouse() && q.IsSpouse()))) ||
                                                         (relationship.user_id1 == q.user_id2 && relationship.user_id2 == q.user_id1 && (relationship.rel_id == q.rel_id || (relationship.IsSpouse() && q.IsSpouse())))))
                {
                    // No need to check duplicates if there are no existing relationships 
                    // or the relationship doesn't exist yet

                    results.Add(relationship);
                }
            }
        }

        /// <summary>
        /// Sets the relation codes and the spouse flag from one incoming row, oriented to the side
        /// this user is on. Nothing changes, not even IsSpouse, unless both user ids and
        /// parentSettings are present. Row types without a case leave the codes unchanged but still
        /// set IsSpouse to false.
        /// </summary>
        internal static void SyncRelation(IIndividualRelation relation, RelationshipSync whRelationship, Gender gender, Gender relationGender, ParentSettings parentSettings)
        {
            if (relation != null && whRelationship != null)
            {
                if(whRelationship.user_id1 != null && whRelationship.user_id2 != null && parentSettings != null)
                {
                    // isPrimaryUser is true when the row's UserId is user_id1. In that case
                    // RelationCode comes from the user_id2 side and the reciprocal code from the
                    // user_id1 side; otherwise the two are swapped.
                    bool isPrimaryUser = whRelationship.UserId == (int)whRelationship.user_id1;
                    bool isSpouse = false;

                    // rel_id is cast straight to the enum, so any integer is accepted. A value
                    // with no case falls through without changing the codes.
                    switch ((clEnum.cEnum.eUserRelationship)whRelationship.rel_id)
                    {
                        case clEnum.cEnum.eUserRelationship.SpouseRelationship:
                        case clEnum.cEnum.eUserRelationship.AdditionalSpouse:
                        case clEnum.cEnum.eUserRelationship.ExSpouseRelationship:
                            isSpouse = true;

                            if (isPrimaryUser)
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

                        // For family rows user_id1 is the parent side: when this user is user_id1,
                        // the related person gets a child code and this user a parent code.
                        // Example: with this user male, the related person female, and settings
                        // Father and Daughter, RelationCode becomes Daughter and
                        // ReciprocalRelationCode becomes Father.
                        case clEnum.cEnum.eUserRelationship.FamilyMember:
                            if (isPrimaryUser)
                            {
                                relation.RelationCode = GetRelationCode(relationGender, parentSettings.MaleChildRelationshipType, parentSettings.FemaleChildRelationshipType, whRelationship.short_description2);
                                relation.ReciprocalRelationCode = GetRelationCode(gender, parentSettings.MaleParentRelationshipType, parentSettings.FemaleParentRelationshipType, whRelationship.short_description1);
                            }
                            else
                            {
                                relation.RelationCode = GetRelationCode(relationGender, parentSettings.MaleParentRelationshipType, parentSettings.FemaleParentRelationshipType, whRelationship.short_description1);
                                relation.ReciprocalRelationCode = GetRelationCode(gender, parentSettings.MaleChildRelationshipType, parentSettings.FemaleChildRelationshipType, whRelationship.short_description2);
                            }
                            break;

                        // Grandparent rows use the same orientation with grandchild and
                        // grandparent codes, and both enum values are handled the same way.
                        case clEnum.cEnum.eUserRelationship.Grandparent:
                        case clEnum.cEnum.eUserRelationship.GrandparentChild:
                            if (isPrimaryUser)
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

                        // Additional family rows take the short descriptions as given, with no
                        // choice by gender.
                        case clEnum.cEnum.eUserRelationship.AdditionalFamilyMember:
                            if (isPrimaryUser)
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

                            // Do Nothing, relation is not necessary
                        case clEnum.cEnum.eUserRelationship.UnknownRelationship:
                        case clEnum.cEnum.eUserRelationship.FriendOrPersonalConnection:
                        case clEnum.cEnum.eUserRelationship.OrganizationContact:
                        case clEnum.cEnum.eUserRelationship.VendorRelationship:
                        case clEnum.cEnum.eUserRelationship.BusinessAssociation:
                            break;
                    }

                    // Only the three spouse types set this to true; every other row type that
                    // reaches this point sets it to false.
                    relation.IsSpouse = isSpouse;
                }
            }
        }

        /// <summary>
        /// Uses the gender-specific code when one is configured. It falls back to
        /// genderNeutralOption when that setting is empty or when the gender is neither Male nor
        /// Female.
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

        /// <summary>
        /// Pairs record organization relations with incoming occupations in five passes: vendor id
        /// against ImportID, then name and position, then name alone when it is unambiguous, then
        /// leftover occupations alone, then leftover organizations alone. Occupations are
        /// identified by UserOccupatoinId and organizations by Id. A null input gives an empty
        /// result. Unlike addresses and phones, there is no exclusion list.
        /// </summary>
        public static List<OrganizationRelationMatch> MatchOrganizations(List<IOrganizationRelation> organizations, List<Occupation> occupations)
        {
            List<OrganizationRelationMatch> organizationMatchList = new List<OrganizationRelationMatch>();

            if (organizations != null && occupations != null)
            {
                #region Match by vendor_external_id

                foreach (Occupation occupation in occupations)
                {
                    if (occupation.vendor_external_id != null)
                    {
                        var organization = organizations.FirstOrDefault(a => string.Equals(a.ImportID, occupation.vendor_external_id, StringComparison.OrdinalIgnoreCase));

                        if (organization != null)
                            organizationMatchList.Add(new OrganizationRelationMatch { Organization = organization, Occupation = occupation});
                    }
                }

                #endregion

                #region Match by org id, handling trimmmed business names
                foreach (Occupation occupation in occupations)
                {
                    // The occupation name is normalized before comparing: an empty name becomes
                    // N/A, and a name longer than 60 characters is cut to its first 60. A
                    // 75-character name therefore compares by its first 60 characters. The third
                    // pass repeats the same normalization.
                    string organizationName = occupation.business_name;

                    if (String.IsNullOrEmpty(organizationName))
                    {
                        organizationName = "N/A";
                    }
                    else if (organizationName.Length > 60) // Trim for matching purposes
                    {
                        organizationName = organizationName.Substring(0, 60);
                    }
                    
                    // Occupations already paired are skipped, and an organization that is already
                    // paired is never taken a second time.
                    if (!organizationMatchList.Any(a => a.Occupation.UserOccupatoinId == occupation.UserOccupatoinId))
                    {
                        // Both the organization name and the position must match the occupation,
                        // ignoring case.
                        var organization = organizations.FirstOrDefault(a => string.Equals(a.OrganizationName, organizationName, StringComparison.OrdinalIgnoreCase) &&
                                                                                      string.Equals(a.Position, occupation.job_title, StringComparison.OrdinalIgnoreCase) &&
                                                                                      !organizationMatchList.Any(b => string.Equals(b.Organization.Id, a.Id, StringComparison.Ordinal)));
                        if (organization != null)
                        {
                            organizationMatchList.Add(new OrganizationRelationMatch { Organization = organization, Occupation = occupation });                            
                        }
                    }
                }
                #endregion

                #region Match by org, one possibility
                foreach (Occupation occupation in occupations)
                {
                    string organizationName = occupation.business_name;

                    if (String.IsNullOrEmpty(organizationName))
                    {
                        organizationName = "N/A";
                    }
                    else if (organizationName.Length > 60) // Trim for matching purposes
                    {
                        organizationName = organizationName.Substring(0, 60);
                    }

                    if (!organizationMatchList.Any(a => a.Occupation.UserOccupatoinId == occupation.UserOccupatoinId))
                    {
                        // This pass pairs only when exactly one organization in the whole list,
                        // paired or not, has that name. Example: an occupation at Alder Works
                        // titled Engineer pairs with the only Alder Works organization even if its
                        // position is Manager. With two such organizations the count is 2, and the
                        // occupation stays unpaired until the next pass adds it alone.
                        if (organizations.Count(a => string.Equals(a.OrganizationName, organizationName, StringComparison.OrdinalIgnoreCase)) == 1)
                        {
                            var organization = organizations.FirstOrDefault(a => string.Equals(a.OrganizationName, organizationName, StringComparison.OrdinalIgnoreCase) &&
                            !organizationMatchList.Any(b => string.Equals(b.Organization.Id, a.Id, StringComparison.Ordinal)));

                            if (organization != null)
                            {
                                organizationMatchList.Add(new OrganizationRelationMatch { Organization = organization, Occupation = occupation });
                            }
                        }
                    }
                }
                #endregion

                #region Sync those not matched already by id for when both addresses are unimported
                foreach (Occupation occupation in occupations)
                {
                    if (!organizationMatchList.Any(a => a.Occupation != null && a.Occupation.UserOccupatoinId == occupation.UserOccupatoinId))
                    {
                        organizationMatchList.Add(new OrganizationRelationMatch { Occupation = occupation });
                    }
                }

                #endregion

                #region Sync those not matched to WH already
                foreach (IOrganizationRelation organization in organizations)
                {
                    if (!organizationMatchList.Any(a => a.Organization != null && string.Equals(organization.Id, a.Organization.Id, StringComparison.Ordinal)))
                    {
                        organizationMatchList.Add(new OrganizationRelationMatch { Organization = organization });
                    }
                }

                #endregion
            }

            return organizationMatchList;
        }

        /// <summary>
        /// Copies an occupation onto an organization relation and adds the pair to repoMap. The job
        /// title is cut to its first 50 characters. When begin_date is later than an end_date that
        /// is set, the two are swapped, so DateFrom always holds the earlier one. An end_date of
        /// DateTime.MinValue prevents the swap and becomes a null DateTo. IsEmployee is always set
        /// to true.
        /// </summary>
        public static void UpdateBusinessRecord(List<RepositoryItem> repoMap, IOrganizationRelation organization, Occupation occupationItem)
        {
            if (!String.IsNullOrEmpty(occupationItem.job_title) && occupationItem.job_title.Length > 50)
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

            organization.IsEmployee = true;
            organization.WebAddress = occupationItem.business_url;

			UpdateRepositoryMap(repoMap, (int)occupationItem.UserOccupatoinId, organization, RepositoryItem.ObjectTypes.Occupation);
        }

        /// <summary>
        /// Takes the first incoming address typed exactly Business (case-sensitive) and the
        /// record's primary organization relation; SingleOrDefault throws if more than one relation
        /// is primary. In multi-address mode the old business addresses are archived first.
        /// PopulateBusinessAddressToSave then runs in single mode when both a primary organization
        /// and an incoming business address exist. In multi-address mode it runs when either one
        /// exists.
        /// </summary>
        public static void UpdateBusinessAddress(IRecord record, List<AddressExtended> addressList, IBBSessionContext sessionContext, DataScrubbingSettings dataScrubbingSettings, bool allowMultipleAddresses)
        {
            AddressExtended businessAddress = addressList.FirstOrDefault(a => a.address_type == "Business");
            IOrganizationRelation businessToSave = record.OrganizationRelations.SingleOrDefault(r => r.IsPrimary);
            // Alternate Business addresses are collected before any change, so the archiving step
            // works on the addresses as loaded.
            List<IAddress> existingAlternateBusAddresses = record.Addresses.Where(r => r.Type == "Business" && r.IsAlternate).ToList();

            if (allowMultipleAddresses)
            {
                CopyBusinessAddressIfNecessary(businessToSave, record.Addresses, existingAlternateBusAddresses, businessAddress, sessionContext, dataScrubbingSettings);
            }

            if ((!allowMultipleAddresses && businessToSave != null && businessAddress != null) || (allowMultipleAddresses && (businessAddress != null || businessToSave != null)))
            {
                PopulateBusinessAddressToSave(record, businessAddress, sessionContext);
            }
        }

        /// <summary>
        /// Archives business addresses that the incoming data replaces. The source is the primary
        /// organization's address when its Id parses as an integer, or the first alternate business
        /// address when there is no primary organization. A non-blank source gets a historical copy
        /// when it differs from the incoming address, or when there is no incoming address but a
        /// primary organization exists. Each non-blank alternate that differs from both the
        /// incoming address and the archived source becomes historical. Any other alternate is
        /// removed, but only when a primary organization exists.
        /// </summary>
        private static void CopyBusinessAddressIfNecessary(IOrganizationRelation primaryBusiness, IAddresses addresses, List<IAddress> alternateBusinessAddresses, 
            AddressExtended whAddress, IBBSessionContext sessionContext, DataScrubbingSettings dataScrubbingSettings)
        {
            IViewAddress busToCopy = null;
            IViewAddress addressToSave = null;

            #region Copy from alt if needed

                if (primaryBusiness == null)
                {
                    busToCopy = alternateBusinessAddresses.FirstOrDefault();
                }
                else
                {
                    int addressId;

                    if (int.TryParse(primaryBusiness.Id, out addressId))
                    {
                        busToCopy = primaryBusiness.Address;
                    }
                }

                if (busToCopy != null && !busToCopy.IsBlank)
                {
                    if ((whAddress == null && primaryBusiness != null) || (whAddress != null && CheckAddressDifference(busToCopy, whAddress, sessionContext, dataScrubbingSettings)))
                    {
                        AddHistoricalCopy(addresses, busToCopy);

                        addressToSave = busToCopy;
                    }
                }
                #endregion

            #region Copy or remove previously alt primary needed

                foreach (var altBus in alternateBusinessAddresses)
                {
                    // Example: with a primary organization, an alternate equal to the incoming
                    // address fails the first difference test and is removed, while one unlike
                    // both is kept as history.
                    if (!altBus.IsBlank && (whAddress == null || CheckAddressDifference(altBus, whAddress, sessionContext, dataScrubbingSettings)) &&
                                           (addressToSave == null || CheckAddressDifference(altBus, addressToSave, sessionContext, dataScrubbingSettings)))
                    {
                        addresses.MarkHistorical(altBus);

                        altBus.SetAsAlternate(true);
                    }
                    else if (primaryBusiness != null)
                    {
                        addresses.Remove(altBus);
                    }
                }

            #endregion
        }

        /// <summary>
        /// Only ever promotes. A record that is not a constituent becomes one when
        /// ConstituencyCalculator.ShouldUserBeAConstituent returns true, and this method never
        /// demotes an existing constituent.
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

        /// <summary>
        /// Codes are maintained only for constituents. The four updates run in this order: parent,
        /// grandparent, student, employment. Each one skips itself when its settings are null.
        /// </summary>
        public static void UpdateConstituentCodes(UpdateConstituentCodesParameters parameters)
        {
            IRecord record = parameters.Record;
            UserExtendedSync user = parameters.User;

            if (record.IsConstituent)
            {
                UpdateParentConstituentCodes(record.ConstituentCodes, user, parameters.ParentSettings, parameters.ParentGrandparentPastStudentExpirationDate, parameters.ParentGrandparentAlumniExpirationDate);
                UpdateGrandparentConstituentCodes(record.ConstituentCodes, user, parameters.ParentSettings, parameters.ParentGrandparentPastStudentExpirationDate, parameters.ParentGrandparentAlumniExpirationDate);
                UpdateStudentConstituentCodes(record.ConstituentCodes, user, parameters.StudentSettings, parameters.StudentPastStudentExpirationDate, parameters.StudentAlumniExpirationDate);
                UpdateEmploymentConstituentCodes(record.ConstituentCodes, user, parameters.EmployeeSettings, parameters.RoleSettings, parameters.FacultyExpirationDate);
            }
        }

        /// <summary>
        /// Maintains the four parent codes. The initial-enroll code is ensured for a parent of an
        /// incoming student, and expired as of yesterday once that role gives way to the parent
        /// role. The school-year code is ensured for a parent. When only past-student or alumni
        /// parent roles remain, it is expired at the past-student date, or else at the alumni date.
        /// The leaves and graduates codes are ensured by their roles only while the parent role is
        /// absent, and are never expired.
        /// </summary>
        public static void UpdateParentConstituentCodes(IConstituentCodes constituentCodes, UserExtendedSync user, ParentSettings parentSettings, DateTime? pastStudentExpirationDate, DateTime? alumniExpirationDate)
        {
            if (parentSettings != null)
            {
                bool hasParentIncomingRole = user.HasRole(BaseRoles.ParentOfIncomingStudent);
                bool hasParentRole = user.HasRole(BaseRoles.Parent);

                bool hasParentPastStudentRole = user.HasRole(BaseRoles.ParentOfPastStudent);
                bool hasParentAlumniRole = user.HasRole(BaseRoles.ParentOfAlumni);

                UpdateConstituentCode(constituentCodes, parentSettings.StudentInitialEnroll_ParentConstituentCode, hasParentIncomingRole, (!hasParentIncomingRole && hasParentRole), DateTime.Today.AddDays(-1));
                // Example: a user with only ParentOfAlumni gets the school-year code expired at
                // alumniExpirationDate and the graduates code ensured, while the leaves code is
                // left as it is. When both past-student and alumni roles are present, the
                // past-student date is used.
                UpdateConstituentCode(constituentCodes, parentSettings.StudentSchoolYearStarts_ParentConstituentCode, hasParentRole, (!hasParentRole && (hasParentPastStudentRole || hasParentAlumniRole)), hasParentPastStudentRole ? pastStudentExpirationDate : hasParentAlumniRole ? alumniExpirationDate : DateTime.Today.AddDays(-1)); // Student
                UpdateConstituentCode(constituentCodes, parentSettings.StudentLeaves_ParentConstituentCode, hasParentPastStudentRole && !hasParentRole, false);
                UpdateConstituentCode(constituentCodes, parentSettings.StudentGraduates_ParentConstituentCode, hasParentAlumniRole && !hasParentRole, false);
            }
        }

        /// <summary>
        /// Follows the same rules as the parent codes, driven by the grandparent roles and the
        /// grandparent codes in ParentSettings.
        /// </summary>
        public static void UpdateGrandparentConstituentCodes(IConstituentCodes constituentCodes, UserExtendedSync user, ParentSettings parentSettings, DateTime? pastStudentExpirationDate, DateTime? alumniExpirationDate)
        {
            if (parentSettings != null)
            {
                bool hasGrandparentIncomingRole = user.HasRole(BaseRoles.GrandparentOfIncomingStudent);
                bool hasGrandparentRole = user.HasRole(BaseRoles.Grandparent);

                bool hasGrandparentPastStudentRole = user.HasRole(BaseRoles.GrandparentOfPastStudent);
                bool hasGrandparentAlumniRole = user.HasRole(BaseRoles.GrandparentOfAlumni);

                UpdateConstituentCode(constituentCodes, parentSettings.StudentInitialEnroll_GrandparentConstituentCode, hasGrandparentIncomingRole, (!hasGrandparentIncomingRole && hasGrandparentRole), DateTime.Today.AddDays(-1));
                UpdateConstituentCode(constituentCodes, parentSettings.StudentSchoolYearStarts_GrandparentConstituentCode, hasGrandparentRole, (!hasGrandparentRole && (hasGrandparentPastStudentRole || hasGrandparentAlumniRole)), hasGrandparentPastStudentRole ? pastStudentExpirationDate : hasGrandparentAlumniRole ? alumniExpirationDate : DateTime.Today.AddDays(-1)); // Student
                UpdateConstituentCode(constituentCodes, parentSettings.StudentLeaves_GrandparentConstituentCode, hasGrandparentPastStudentRole && !hasGrandparentRole, false);
                UpdateConstituentCode(constituentCodes, parentSettings.StudentGraduates_GrandparentConstituentCode, hasGrandparentAlumniRole && !hasGrandparentRole, false);
            }
        }

        /// <summary>
        /// Follows the same pattern for the student's own roles, with one difference: the leaves
        /// and graduates codes are ensured by the past-student and alumni roles even when the
        /// student role is also present.
        /// </summary>
        public static void UpdateStudentConstituentCodes(IConstituentCodes constituentCodes, UserExtendedSync user, StudentSettings studentSettings, DateTime? pastStudentExpirationDate, DateTime? alumniExpirationDate)
        {
            if (studentSettings != null)
            {
                bool hasIncomingRole = user.HasRole(BaseRoles.IncomingStudent);
                bool hasStudentRole = user.HasRole(BaseRoles.Student);

                bool hasPastStudentRole = user.HasRole(BaseRoles.PastStudent);
                bool hasAlumniRole = user.HasRole(BaseRoles.Alumni);

                // hasIncomingRole ? false : hasStudentRole equals !hasIncomingRole &&
                // hasStudentRole. The before-school code therefore expires as of yesterday once
                // the student role replaces the incoming role.
                UpdateConstituentCode(constituentCodes, studentSettings.BeforeSchoolStartsConstituentCode, hasIncomingRole, hasIncomingRole ? false : hasStudentRole, DateTime.Today.AddDays(-1));
                UpdateConstituentCode(constituentCodes, studentSettings.EnrolledConstituentCode, hasStudentRole, !hasStudentRole && (hasPastStudentRole || hasAlumniRole), hasPastStudentRole ? pastStudentExpirationDate : hasAlumniRole ? alumniExpirationDate : DateTime.Today.AddDays(-1)); // Student
                UpdateConstituentCode(constituentCodes, studentSettings.LeavesConstituentCode, hasPastStudentRole, false); // Past Student
                UpdateConstituentCode(constituentCodes, studentSettings.GraduateConstituentCode, hasAlumniRole, false); // Alumni
            }
        }

        /// <summary>
        /// Collects codes for each role type enabled in roleSettings. It then ensures every code
        /// tied to a current role, and expires codes tied only to past roles. A code shared by
        /// several roles is expired only when no enabled role currently holds it. Example: with
        /// TeacherCode and CoachCode both set to Staff, and roles Teacher and PastCoach, Staff is
        /// ensured and never expired. Nothing happens if either settings object is null.
        /// </summary>
        public static void UpdateEmploymentConstituentCodes(IConstituentCodes constituentCodes, UserExtendedSync user, EmployeeSettings employeeSettings, RoleSettings roleSettings, DateTime? expirationDate)
        {
            if (employeeSettings != null && roleSettings != null)
            {
                List<string> codesToEnsure = new List<string>();
                List<string> codesToExpire = new List<string>();

                if (roleSettings.ActivityLeader)
                {
                    DetermineEmploymentConstituentCodeNecessity(codesToEnsure, codesToExpire, user.HasRole(BaseRoles.ActivityLeader), user.HasRole(BaseRoles.PastActivityLeader), employeeSettings.ActivityLeaderCode);
                }

                if (roleSettings.Advisor)
                {
                    DetermineEmploymentConstituentCodeNecessity(codesToEnsure, codesToExpire, user.HasRole(BaseRoles.Advisor), user.HasRole(BaseRoles.PastAdvisor), employeeSettings.AdvisorCode);
                }
                if (roleSettings.Coach)
                {
                    DetermineEmploymentConstituentCodeNecessity(codesToEnsure, codesToExpire, user.HasRole(BaseRoles.Coach), user.HasRole(BaseRoles.PastCoach), employeeSettings.CoachCode);
                }

                if (roleSettings.DormSupervisor)
                {
                    DetermineEmploymentConstituentCodeNecessity(codesToEnsure, codesToExpire, user.HasRole(BaseRoles.DormSupervisor), user.HasRole(BaseRoles.PastDormSupervisor), employeeSettings.DormSupervisorCode);
                }

                if (roleSettings.NonTeachingStaff)
                {
                    DetermineEmploymentConstituentCodeNecessity(codesToEnsure, codesToExpire, user.HasRole(BaseRoles.NonTeachingStaff), user.HasRole(BaseRoles.PastNonTeachingStaff), employeeSettings.NonTeachingStaffCode);
                }

                if (roleSettings.Teacher)
                {
                    DetermineEmploymentConstituentCodeNecessity(codesToEnsure, codesToExpire, user.HasRole(BaseRoles.Teacher), user.HasRole(BaseRoles.PastTeacher), employeeSettings.TeacherCode);
                }

                foreach (string constituentCode in codesToEnsure)
                {
                    // UpdateConstituentCode reads expirationDate only when it expires a code, so
                    // passing it here has no effect.
                    UpdateConstituentCode(constituentCodes, constituentCode, true, false, expirationDate);
                }

                foreach (string constituentCode in codesToExpire)
                {
                    if (!codesToEnsure.Contains(constituentCode))
                    {
                        UpdateConstituentCode(constituentCodes, constituentCode, false, true, expirationDate);
                    }
                }
            }
        }

        /// <summary>
        /// Puts the code in at most one list: codesToEnsure for a current role, or codesToExpire
        /// for a past role without a current one. An empty code, or no role at all, adds nothing.
        /// Neither list ever holds the same code twice.
        /// </summary>
        private static void DetermineEmploymentConstituentCodeNecessity(List<string> codesToEnsure, List<string> codesToExpire, bool hasRole, bool hasPastRole, string code)
        {
            if (!String.IsNullOrEmpty(code))
            {
                if (hasRole)
                {
                    if (!codesToEnsure.Contains(code))
                    {
                        codesToEnsure.Add(code);
                    }
                }
                else if (hasPastRole) // don't expire it unless there are no conflicting roles
                {
                    if (!codesToExpire.Contains(code))
                    {
                        codesToExpire.Add(code);
                    }
                }
            }
        }

        /// <summary>
        /// Ensures that the constituent code exists if a user has a relevant role. Expires the constituent 
        /// code if the user has a relevant past role.
        /// </summary>
        private static void UpdateConstituentCode(IConstituentCodes constituentCodes, string constituentCode, bool hasRole, bool hasPastRole, DateTime? expirationDate = null)
        {
            // An empty code does nothing. A current role takes precedence over a past role, and
            // with neither flag set the code is left unchanged. A null expirationDate is passed to
            // EnsureConstituentCodeExpired as given.
            if (!string.IsNullOrEmpty(constituentCode))
            {
                if (hasRole)
                {
                    EnsureConstituentCodeExists(constituentCodes, constituentCode);
                }
                else if (hasPastRole)
                {
                    EnsureConstituentCodeExpired(constituentCodes, constituentCode, expirationDate);
                }
            }
        }
        #endregion

        #region Sub Classes

        /// <summary>
        /// Pairs one record address with one incoming extended address. Either side may be null,
        /// and the processing methods branch on which sides are set.
        /// </summary>
        public class AddressMatch
        {
            public IAddress Address;
            public AddressExtended AddressExtended;

            /// <summary>
            /// Ordering used with List.Sort. Matches with an incoming address come first, primary
            /// incoming addresses before the rest, and each group is ordered by address_type
            /// ignoring case. Matches without one follow, ordered by their record Sequence.
            /// Example: Business, primary Home, a record-only address with Sequence 2, and a
            /// non-primary Home sort as primary Home, Business, Home, then the record-only address.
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
                    if (a.Address != null && b.Address != null)
                    {
                        // Of two record-only matches, the one with the lower existing Sequence
                        // sorts first.
                        return a.Address.Sequence - b.Address.Sequence;
                    }
                    else
                    {
                        return 0;
                    }
                }
                else if (a.AddressExtended.primary_ind.HasValue && a.AddressExtended.primary_ind.Value == true &&
                    b.AddressExtended.primary_ind.HasValue && b.AddressExtended.primary_ind.Value == true)
                {
                    return string.Compare(a.AddressExtended.address_type, b.AddressExtended.address_type, StringComparison.CurrentCultureIgnoreCase);
                }
                else if (a.AddressExtended.primary_ind.HasValue && a.AddressExtended.primary_ind.Value == true)
                {
                    return -1;
                }
                else if (b.AddressExtended.primary_ind.HasValue && b.AddressExtended.primary_ind.Value == true &&
                    (!a.AddressExtended.primary_ind.HasValue || a.AddressExtended.primary_ind.Value == false))
                {
                    return 1;
                }
                else
                {
                    return string.Compare(a.AddressExtended.address_type, b.AddressExtended.address_type, StringComparison.CurrentCultureIgnoreCase);
                }
            }
        }

        /// <summary>
        /// Pairs a record phone with an incoming phone; either side may be null.
        /// </summary>
        public class PhoneMatch
        {
            public IPhone Phone;
            public Phone WHPhone;

            /// <summary>
            /// Incoming phones sort first, ordered by phone_type ignoring case, followed by
            /// record-only phones ordered by their Type.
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
                        return string.Compare(a.Phone.Type, b.Phone.Type, StringComparison.CurrentCultureIgnoreCase);
                    else
                        return 0;
                }
                else
                {
                    return string.Compare(a.WHPhone.phone_type, b.WHPhone.phone_type, StringComparison.CurrentCultureIgnoreCase);
                }
            }
        }

        /// <summary>
        /// Pairs a record education entry with an incoming education item; either side may be null.
        /// </summary>
        public class EducationRelationMatch
        {
            public IEducationRelation Education;
            public Education WHEducation;

            /// <summary>
            /// Entries with incoming data sort first. Among them, a set sort_order ranks before a
            /// missing one and lower values come first. Equal values, and pairs where both are
            /// missing, are ordered by school name ignoring case. Entries without incoming data
            /// compare equal to each other.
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
                else if (a.WHEducation.sort_order != null && b.WHEducation.sort_order != null)
                {
                    if (a.WHEducation.sort_order < b.WHEducation.sort_order)
                    {
                        return -1;
                    }
                    else if (a.WHEducation.sort_order > b.WHEducation.sort_order)
                    {
                        return 1;
                    }
                    else
                    {
                        return string.Compare(a.WHEducation.school, b.WHEducation.school, StringComparison.CurrentCultureIgnoreCase);
                    }
                }
                else if (a.WHEducation.sort_order != null && b.WHEducation.sort_order == null)
                {
                    return -1;
                }
                else if (a.WHEducation.sort_order == null && b.WHEducation.sort_order != null)
                {
                    return 1;
                }
                else
                {
                    return string.Compare(a.WHEducation.school, b.WHEducation.school, StringComparison.CurrentCultureIgnoreCase);
                }
            }
        }

        /// <summary>
        /// Pairs a record organization relation with an incoming occupation; either side may be
        /// null.
        /// </summary>
        public class OrganizationRelationMatch
        {
            public IOrganizationRelation Organization;
            public Occupation Occupation;

            /// <summary>
            /// A primary organization on the left sorts first, checked before anything else, and
            /// then a primary organization on the right. After that, entries with an occupation
            /// come before those without and are ordered by business_name. Organization-only
            /// entries are ordered by OrganizationName, ignoring case throughout.
            /// </summary>
            public static int Compare(OrganizationRelationMatch a, OrganizationRelationMatch b)
            {
                if (a.Organization != null && a.Organization.IsPrimary)
                {
                    return -1;
                }
                else if (b.Organization != null && b.Organization.IsPrimary)
                {
                    return 1;
                }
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
                    return string.Compare(a.Organization.OrganizationName, b.Organization.OrganizationName, StringComparison.CurrentCultureIgnoreCase);
                }
                else
                {
                    return string.Compare(a.Occupation.business_name, b.Occupation.business_name, StringComparison.CurrentCultureIgnoreCase);
                }
            }
        }

        /// <summary>
        /// Property bag holding the user, target record, session, lookup maps, expiration dates and
        /// settings for one load, so they can be passed as a single argument.
        /// </summary>
        internal class LoadUserExtendedParameters
        {
            public SyncItem SyncItem { get; set; }
            public IRecord Record { get; set; }
            public UserExtendedSync User { get; set; }
            public bool HasEnrollmentData { get; set; }
            public IBBSessionContext SessionContext { get; set; }
            public List<UserExtendedSync> TorbeRaData { get; set; }
            public Dictionary<int, IRecordSummary> TorbeRaRecordMap { get; set; }
            public Dictionary<int, UserExtendedSync> TorbeRaUserMap { get; set; }
            public string SchoolName { get; set; }
            public Dictionary<int, MappedAddress> TorbeRaAddressMap { get; set; }
            public Dictionary<int, List<int>> SharedAddressUsageMap { get; set; }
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
            public bool PhonesTiedToAddresses { get; set; }
            public List<string> GraduatingGradeLevels { get; set; }
            public bool UseLegacyBusinessProcessing { get; set; }
        }

        /// <summary>
        /// Inputs for UpdateConstituentCodes: the record and the user, plus the settings and
        /// expiration dates it passes on to the four code updates.
        /// </summary>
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

        #endregion
    }
}
