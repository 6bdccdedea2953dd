/*
 * Compares a before and after snapshot of a person record and builds a list of readable
 * differences, each holding a message plus before and after display text. FindDifferences is the
 * entry point. It filters business addresses, then runs the bio, address, business-address,
 * per-address web and phone, education, job and relationship comparisons in that order, and each
 * step appends to one shared list, so entries come out in that order. Field checks go through the
 * CheckDifference overloads and AddDifference, and string comparisons go through Equal, which
 * trims and treats null, empty and whitespace alike. Global flags on IntegrationManager and
 * PluginMain switch legacy business handling and per-address phone comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BelraNor.Settings;
using RE7DataObjects = BelraNor.RE7DataObjects;

using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor
{
    /// <summary>
    /// Holds no fields; every method works only on its arguments and the global flags it reads, so
    /// the helpers carry no state between calls.
    /// </summary>
    internal static class RecordComparer
    {
        /// <summary>
        /// Pairs an old phone with a new one; MatchPhones leaves Before null for an added phone and
        /// After null for a removed one, and never leaves both null.
        /// </summary>
        public class PhoneMatch
        {
            // ReSharper disable InconsistentNaming
            public IPhone Before, After;
            // ReSharper restore InconsistentNaming
        }

        /// <summary>
        /// Difference is the message shown to the user; Before and After hold display text and are
        /// empty strings for event-style entries such as marriages.
        /// </summary>
        public class DifferenceInfo
        {
            public string Difference { get; set; }
            public string Before { get; set; }
            public string After { get; set; }
        }

        /// <summary>
        /// DataScrubbingSettings may be null; the address scrub checks then compare the raw street
        /// block without abbreviation cleanup.
        /// </summary>
        public class FindDifferencesParameters
        {
            public IRecord Before { get; set; }
            public IRecord After { get; set; }
            public DataScrubbingSettings DataScrubbingSettings { get; set; }
        }

        /// <summary>
        /// Returns an empty list, never null, when the parameters or either record are null.
        /// </summary>
        public static List<DifferenceInfo> FindDifferences(FindDifferencesParameters parameters)
        {
            var differenceList = new List<DifferenceInfo>();

            if (parameters != null && parameters.Before != null && parameters.After != null)
            {
                // IsBusiness addresses are always dropped; addresses typed exactly "Business" are
                // dropped too unless legacy business processing is on, in which case they go
                // through the normal address comparison instead of
                // FindDifferences_BusinessAddress.
                var realBeforeAddresses = parameters.Before.Addresses.Where(a => !a.IsBusiness && (a.Type != "Business" || IntegrationManager.UseLegacyBusinessProcessing)).ToList();
                var realAfterAddresses = parameters.After.Addresses.Where(a => !a.IsBusiness && (a.Type != "Business" || IntegrationManager.UseLegacyBusinessProcessing)).ToList();

                FindDifferences_BasicBio(differenceList, parameters.Before, parameters.After);
                // Controls the wording of "moved" address messages and whether a vanished business
                // address is reported at all.
                var allowMultipleAddresses = parameters.After.IsConstituent || parameters.After.IntegrationID > 0;

                FindDifferences_Addresses(differenceList, realBeforeAddresses, realAfterAddresses, parameters.After, parameters.DataScrubbingSettings, allowMultipleAddresses);

                if (!IntegrationManager.UseLegacyBusinessProcessing)
                {
                    // Skipped in legacy mode because business-typed addresses were already kept in
                    // the regular address lists above.
                    FindDifferences_BusinessAddress(differenceList, parameters.Before, parameters.After, parameters.DataScrubbingSettings, allowMultipleAddresses);
                }

                // Each new address is paired with the old address of the same Id; when none exists
                // the old phone list is empty, so every active phone on that address is reported
                // as new. Inactive phones are ignored on both sides.
                foreach (var afterAddress in realAfterAddresses)
                {
                    var afterPhones = afterAddress.Phones.Where(p => !p.Inactive).ToList();

                    // SingleOrDefault throws if two old addresses share this Id.
                    var beforeAddress = realBeforeAddresses.SingleOrDefault(a => a.Id == afterAddress.Id);
                    var beforePhones = beforeAddress != null ? beforeAddress.Phones.Where(p => !p.Inactive).ToList() : new List<RE7DataObjects.Contracts.IPhone>();

                    FindDifferences_Web(differenceList, beforePhones, afterPhones);
                    FindDifferences_Phones(differenceList, beforePhones, afterPhones);

                    // When phones are not tied to addresses, only the first new address's phones
                    // are compared; with no new addresses at all, no phone or web comparison runs.
                    if (!PluginMain.PhonesTiedToAddresses)
                        break;
                }

                FindDifferences_Educations(differenceList, parameters.Before, parameters.After);
                FindDifferences_Businesses(differenceList, parameters.Before, parameters.After);
                FindDifferences_Relationships(differenceList, parameters.Before, parameters.After);
            }

            return differenceList;
        }

        /// <summary>
        /// Title, first, last and suffix are judged together and yield one full-name entry; the
        /// other fields each get their own entry. Messages use the new first name.
        /// </summary>
        private static void FindDifferences_BasicBio(List<DifferenceInfo> differenceList, IRecord before, IRecord after)
        {
            var findingFoundInfoTitle = string.Format("Found some more info about {0}", after.FirstName);

            // Example: only Suffix1 changes from empty to "Jr" with Title1 "Dr", FirstName "A",
            // LastName "B"; one entry is added with before "Dr A B" and after "Dr A B Jr".
            if (!Equal(before.Title1, after.Title1) || !Equal(before.FirstName, after.FirstName) || !Equal(before.LastName, after.LastName) || !Equal(before.Suffix1, after.Suffix1))
                AddDifference(findingFoundInfoTitle, BuildName(before), BuildName(after), differenceList);

            CheckDifference(findingFoundInfoTitle, before.MiddleName, after.MiddleName, differenceList);
            CheckDifference(findingFoundInfoTitle, before.MaidenName, after.MaidenName, differenceList);
            
            // Compared as enum values; GetGenderString supplies the display text for each side.
            if (before.Gender != after.Gender)
                AddDifference(findingFoundInfoTitle, GetGenderString(before.Gender), GetGenderString(after.Gender), differenceList);

            // Ethnicity, marital status and religion are only compared when the new record is a
            // constituent.
            if (after.IsConstituent)
            {
                CheckDifference(findingFoundInfoTitle, before.Ethnicity, after.Ethnicity, differenceList);
                CheckDifference(findingFoundInfoTitle, before.MaritalStatus, after.MaritalStatus, differenceList);
                CheckDifference("Found a new religion", before.Religion, after.Religion, differenceList);
            }

            CheckDifference("Found a new nickname", before.NickName, after.NickName, differenceList);
            // Uses the DateTime? overload, so only the date part of the birth date is compared.
            CheckDifference(string.Format("Found out when {0} was born", after.FirstName), before.DateOfBirth, after.DateOfBirth, differenceList);

            // Triggered by a change in either the flag or the date; the message is chosen from the
            // new state only. Example: old record alive with no date, new record deceased with a
            // date gives "passed away on" with before "" and the short date as after.
            if (before.IsDeceased != after.IsDeceased || before.DeceasedDate != after.DeceasedDate)
            {
                if (after.IsDeceased)
                {
                    if (after.DeceasedDate.HasValue)
                        AddDifference(string.Format("{0} unfortunately passed away on {1}", after.FirstName, GetDateTimeString(after.DeceasedDate)), GetDateTimeString(before.DeceasedDate), GetDateTimeString(after.DeceasedDate), differenceList);
                    else
                        AddDifference(string.Format("{0} unfortunately passed away", after.FirstName), differenceList);
                }
                else
                {
                    AddDifference(string.Format("{0} came back to life!", after.FirstName), differenceList);
                }
            }
        }

        /// <summary>
        /// Email, web address and CC email are compared by type here; ExcludeWeb removes the same
        /// three types from the phone comparison, so each is reported once. CC email entries share
        /// the "email address" wording.
        /// </summary>
        private static void FindDifferences_Web(List<DifferenceInfo> differenceList, List<IPhone> beforePhones, List<IPhone> afterPhones)
        {
            var before = BuildPhoneMap(beforePhones);
            var after = BuildPhoneMap(afterPhones);

            FindDifferences_Web(differenceList, before, after, "email address", "Email");
            FindDifferences_Web(differenceList, before, after, "web address", "Web address");
            FindDifferences_Web(differenceList, before, after, "email address", "CC Email");
        }

        /// <summary>
        /// Groups by type ignoring case and keeps only the first phone of each type. Example:
        /// phones typed "email" and "Email" become one key holding whichever came first.
        /// </summary>
        private static Dictionary<string, IPhone> BuildPhoneMap(List<IPhone> phones)
        {
            return phones
                .GroupBy(r => r.Type, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(r => r.Key, r => r.First(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A type missing from a map leaves its side null, which the IPhone CheckDifference turns
        /// into a "new", "no longer using" or "different" entry.
        /// </summary>
        private static void FindDifferences_Web(List<DifferenceInfo> differenceList, Dictionary<string, IPhone> beforePhones, Dictionary<string, IPhone> afterPhones, string field, string phoneType)
        {
            IPhone before = null;
            IPhone after = null;

            beforePhones.TryGetValue(phoneType, out before);
            afterPhones.TryGetValue(phoneType, out after);

            CheckDifference(field, before, after, differenceList);
        }

        /// <summary>
        /// New addresses drive the first loop and old addresses the second; matching is by Id.
        /// Historical new addresses are skipped in the first loop, but they still count as present
        /// in the second loop.
        /// </summary>
        private static void FindDifferences_Addresses(List<DifferenceInfo> differenceList, List<IAddress> beforeAddresses, List<IAddress> afterAddresses, IRecord after, DataScrubbingSettings dataScrubbingSettings, bool allowMultipleAddresses)
        {
            foreach (var afterAddress in afterAddresses)
            {
                // Historical addresses produce no entries of their own.
                if (after.Addresses.IsHistorical(afterAddress))
                    continue;

                // An empty Id marks an address not yet saved, so it is reported as new with an
                // empty before text.
                if (string.IsNullOrEmpty(afterAddress.Id))
                    AddDifference(string.Format("Moved to a new {0} address", afterAddress.Type), "", AddressFormatter.BuildAddress(afterAddress), differenceList);
                else
                {
                    var beforeAddress = beforeAddresses.FirstOrDefault(a => a.Id == afterAddress.Id);
                    if (beforeAddress != null)
                    {
                        // Blank-to-filled and filled-to-blank transitions get move or stop
                        // messages; when both sides are blank or both are filled,
                        // CheckAddressDifference decides, and it adds nothing when the fields
                        // match.
                        if (!beforeAddress.IsBlank && afterAddress.IsBlank)
                            AddDifference(string.Format("Is no longer using the address as the {0} address", beforeAddress.Type), AddressFormatter.BuildAddress(beforeAddress), "", differenceList);
                        else if (beforeAddress.IsBlank && !afterAddress.IsBlank)
                            AddDifference(string.Format("Moved to a new {0} address", afterAddress.Type), "", AddressFormatter.BuildAddress(afterAddress), differenceList);
                        else
                            CheckAddressDifference(beforeAddress, afterAddress, dataScrubbingSettings, differenceList, allowMultipleAddresses);
                    }
                    else
                    {
                        // No matches found at all
                        throw new NotImplementedException();
                    }
                }
            }

            // Compares against the full new list, historical entries included, so an old address
            // whose Id survives only as historical is not reported as removed.
            foreach (var beforeAddress in beforeAddresses)
            {
                // Check for addresses that are no longer there
                if (!afterAddresses.Any(a => beforeAddress.Id == a.Id))
                    AddDifference(string.Format("Is no longer using the address as the {0} address", beforeAddress.Type), AddressFormatter.BuildAddress(beforeAddress), "", differenceList);
            }
        }

        /// <summary>
        /// The whole check is skipped when any organization relation changed its primary flag. The
        /// old business address is the first IsBusiness address, or else the first typed
        /// "Business"; the new one is BusinessAddressToSave.
        /// </summary>
        private static void FindDifferences_BusinessAddress(List<DifferenceInfo> differenceList, IRecord before, IRecord after, DataScrubbingSettings dataScrubbingSettings, bool allowMultipleAddresses)
        {
            if (!after.OrganizationRelations.Any(r => r.WasPrimary != r.IsPrimary))
            {
                var beforeBusinessAddress = before.Addresses.FirstOrDefault(a => a.IsBusiness) ?? before.Addresses.FirstOrDefault(a => a.Type == "Business");
                var afterBusinessAddress = after.BusinessAddressToSave;

                if (beforeBusinessAddress != null && afterBusinessAddress != null)
                {
                    // A new business address with an empty Type counts as removal when the old one
                    // was filled; otherwise the fields are compared unless both sides are blank.
                    if (!beforeBusinessAddress.IsBlank && string.IsNullOrEmpty(afterBusinessAddress.Type))
                        AddDifference(string.Format("Is no longer using the address as the {0} address", "Business"), AddressFormatter.BuildAddress(beforeBusinessAddress), string.Empty, differenceList);
                    else if (!beforeBusinessAddress.IsBlank || !afterBusinessAddress.IsBlank)
                        CheckAddressDifference(beforeBusinessAddress, afterBusinessAddress, dataScrubbingSettings, differenceList, allowMultipleAddresses);
                }
                else if (beforeBusinessAddress == null && afterBusinessAddress != null)
                {
                    AddDifference(string.Format("Moved to a new {0} address", "Business"), string.Empty, AddressFormatter.BuildAddress(afterBusinessAddress), differenceList);
                }
                else if (beforeBusinessAddress != null && afterBusinessAddress == null)
                {
                    // A business address that disappears is only reported when multiple addresses
                    // are allowed.
                    if (allowMultipleAddresses)
                    {
                        AddDifference(string.Format("Is no longer using the address as the {0} address", "Business"), AddressFormatter.BuildAddress(beforeBusinessAddress), string.Empty, differenceList);
                    }
                }
            }
        }

        /// <summary>
        /// Runs four passes. First it pairs by Id ignoring case, skipping new phones with a null
        /// Id. Then it pairs by type among phones not yet used. Unpaired new phones become
        /// additions and unpaired old phones become removals. Either list being null yields an
        /// empty result. Example: old [id1 Home, id2 Mobile] and new [id1 Home, null-Id Mobile]
        /// give (id1, id1) from the Id pass and (id2, null-Id) from the type pass.
        /// </summary>
        public static List<PhoneMatch> MatchPhones(List<IPhone> before, List<IPhone> after)
        {
            var phoneMatches = new List<PhoneMatch>();

            if (before != null && after != null)
            {
                foreach (var phone in after)
                {
                    if (phone.Id == null)
                        continue;
                    var beforePhone = before.FirstOrDefault(a => string.Equals(a.Id, phone.Id, StringComparison.OrdinalIgnoreCase));
                    if (beforePhone != null)
                        phoneMatches.Add(new PhoneMatch {Before = beforePhone, After = phone});
                }
                foreach (var phone in after)
                {
                    // An old phone qualifies if its type matches, its Id is not already a Before
                    // in the list, and the current new phone's Id is not already an After. That
                    // last test keeps phones paired by Id out of this pass.
                    var beforePhone = before.FirstOrDefault(a => string.Equals(a.Type, phone.Type, StringComparison.OrdinalIgnoreCase)
                    && !phoneMatches.Any(b => string.Equals(b.Before.Id, a.Id,StringComparison.Ordinal) || b.After.Id == phone.Id));
                    if (beforePhone != null)
                        phoneMatches.Add(new PhoneMatch { Before = beforePhone, After = phone });
                }
                foreach (var phone in after)
                {
                    // Pass three: any new phone still unpaired, judged by the phone's own Equals,
                    // is recorded as an addition.
                    if (!phoneMatches.Any(a => a.After != null && phone.Equals(a.After)))
                        phoneMatches.Add(new PhoneMatch { After = phone });
                }
                foreach (var phone in before)
                {
                    // Pass four: any old phone still unpaired is recorded as a removal.
                    if (!phoneMatches.Any(a => a.Before != null && phone.Equals(a.Before)))
                        phoneMatches.Add(new PhoneMatch {Before = phone});
                }
            }
            return phoneMatches;
        }

        /// <summary>
        /// Web-style types are removed first so they are not reported twice. A matched pair is
        /// reported when its number or its type differs after trimming, and the message uses the
        /// new type.
        /// </summary>
        private static void FindDifferences_Phones(List<DifferenceInfo> differenceList, List<IPhone> beforePhones, List<IPhone> afterPhones)
        {
            var before = beforePhones.Where(ExcludeWeb).ToList();
            var after = afterPhones.Where(ExcludeWeb).ToList();

            var matches = MatchPhones(before,after);

            foreach (var phoneMatch in matches)
            {
                if (phoneMatch.Before == null && phoneMatch.After != null)
                {
                    AddDifference(string.Format("Using a new {0} phone number", phoneMatch.After.Type), "", phoneMatch.After.Number, differenceList);
                }
                else if (phoneMatch.Before != null && phoneMatch.After == null)
                {
                    AddDifference(string.Format("Is no longer using the phone number as a {0} phone", phoneMatch.Before.Type), phoneMatch.Before.Number, "", differenceList);
                }
                else if (!Equal(phoneMatch.Before.Number, phoneMatch.After.Number) || !Equal(phoneMatch.Before.Type, phoneMatch.After.Type))
                {
                    AddDifference(string.Format("Has a different {0} phone number", phoneMatch.After.Type), phoneMatch.Before.Number, phoneMatch.After.Number, differenceList);
                }
            }
        }

        /// <summary>
        /// The student information record is compared separately; its paired old record is removed
        /// from the old list and all student information records are removed from the new list.
        /// Only new educations drive the loop, so an old education with no new counterpart adds no
        /// entry.
        /// </summary>
        private static void FindDifferences_Educations(List<DifferenceInfo> differenceList, IRecord before, IRecord after)
        {
            var beforeStudentInformationRecord = ProcessStudentInformationRecord(differenceList, before.EducationRelations, after.EducationRelations, after.FirstName);
            var beforeEducations = before.EducationRelations.Where(e => !e.Equals(beforeStudentInformationRecord)).ToList();
            var afterEducations = after.EducationRelations.Where(e => !e.IsStudentInformationRecord).ToList();

            foreach (var afterEducation in afterEducations)
            {
                // if there was no before record with the same id, this must be a new education
                if (string.IsNullOrEmpty(afterEducation.Id))
                    AddDifference("Received more education", "", BuildEducation(afterEducation), differenceList);
                else
                {
                    var beforeEducation = beforeEducations.FirstOrDefault(a => a.Id == afterEducation.Id);
                    if (beforeEducation != null)
                    {
                        var educationMessage = string.Format("Found some more info about {0}'s education", after.FirstName);
                        CheckDifference(educationMessage, beforeEducation.School, afterEducation.School, differenceList);
                        CheckDifference(educationMessage, beforeEducation.Degree, afterEducation.Degree, differenceList);
                        CheckDifference(educationMessage, beforeEducation.ClassOf, afterEducation.ClassOf, differenceList);

                        educationMessage = "Found some more info about {0}'s {1}";
                        CheckDifference(string.Format(educationMessage, after.FirstName, "major"), beforeEducation.Major, afterEducation.Major, differenceList);
                        CheckDifference(string.Format(educationMessage, after.FirstName, "minor"), beforeEducation.Minor, afterEducation.Minor, differenceList);
                    }
                    else
                    {
                        // No matches found at all
                        throw new NotImplementedException();
                    }
                }
            }
        }

        /// <summary>
        /// Returns null and adds nothing when there is no new student information record, when its
        /// Id is empty, or when no old education shares its Id, compared after trimming.
        /// SingleOrDefault throws if more than one new record is flagged. Otherwise it compares
        /// class, status and the three dates, and returns the old record so the caller can exclude
        /// it.
        /// </summary>
        private static IEducationRelation ProcessStudentInformationRecord(List<DifferenceInfo> differenceList, List<IEducationRelation> beforeEducations, List<IEducationRelation> afterEducations, string firstName)
        {
            IEducationRelation rstn = null;
            var afterStudentInformationRecord = afterEducations.SingleOrDefault(e => e.IsStudentInformationRecord);
            if (afterStudentInformationRecord == null || string.IsNullOrEmpty(afterStudentInformationRecord.Id))
                return rstn;

            var beforeStudentInformationRecord = beforeEducations.FirstOrDefault(e => Equal(e.Id, afterStudentInformationRecord.Id));
            if (beforeStudentInformationRecord == null)
                return rstn;

            rstn = beforeStudentInformationRecord;

            var educationMessage = string.Format("Found some more info about {0}'s education", firstName);
            CheckDifference(educationMessage, beforeStudentInformationRecord.ClassOf, afterStudentInformationRecord.ClassOf, differenceList);
            CheckDifference(educationMessage, beforeStudentInformationRecord.Status, afterStudentInformationRecord.Status, differenceList);

            educationMessage = string.Format("Found some more info about when {0} enrolled here", firstName);
            // The enrolled, graduated and left dates use the DateTime? overload, so only the
            // calendar date matters.
            CheckDifference(educationMessage, beforeStudentInformationRecord.DateEntered, afterStudentInformationRecord.DateEntered, differenceList);

            educationMessage = string.Format("Found some more info about when {0} graduated", firstName);
            CheckDifference(educationMessage, beforeStudentInformationRecord.DateGraduated, afterStudentInformationRecord.DateGraduated, differenceList);

            educationMessage = string.Format("Found some more info about when {0} left", firstName);
            CheckDifference(educationMessage, beforeStudentInformationRecord.DateLeft, afterStudentInformationRecord.DateLeft, differenceList);

            return rstn;
        }

        /// <summary>
        /// Organizations with an empty Id are new jobs; others are matched by Id. Name and position
        /// changes use the "new job" message, while the other fields use the "more info" message.
        /// Old organizations with no new counterpart add no entry.
        /// </summary>
        private static void FindDifferences_Businesses(List<DifferenceInfo> differenceList, IRecord before, IRecord after)
        {
            var beforeOrganizations = before.OrganizationRelations;
            var afterOrganizations = after.OrganizationRelations;

            var notePrefixForNew = "Found a new job";
            var notePrefixForExisting = string.Format("Found some more info about {0}'s job", after.FirstName);
            var notePrefixForDifferent = "Is no longer working at {0}";
            var choseFormForIgnore = string.Format("Found {0}'s current job", after.FirstName);

            foreach (var afterOrganization in afterOrganizations)
            {
                // if there was no before record with the same id, this must be a new organization
                var afterId = afterOrganization.Id;
                if (string.IsNullOrEmpty(afterId))
                {
                    AddDifference(notePrefixForNew, "", BuildBusiness(afterOrganization), differenceList);
                }
                else
                {
                    var beforeOrganization = beforeOrganizations.FirstOrDefault(a => a.Id == afterId);
                    if (beforeOrganization != null)
                    {
                        CheckDifference(notePrefixForNew, beforeOrganization.OrganizationName, afterOrganization.OrganizationName, differenceList);
                        CheckDifference(notePrefixForNew, beforeOrganization.Position, afterOrganization.Position, differenceList);

                        CheckDifference(notePrefixForExisting, beforeOrganization.Industry, afterOrganization.Industry, differenceList);
                        CheckDifference(notePrefixForExisting, beforeOrganization.WebAddress, afterOrganization.WebAddress, differenceList);
                        CheckDifference(notePrefixForExisting, beforeOrganization.Profession, afterOrganization.Profession, differenceList);
                        CheckDifference(notePrefixForExisting, beforeOrganization.DateFrom, afterOrganization.DateFrom, differenceList);
                        CheckDifference(notePrefixForExisting, beforeOrganization.DateTo, afterOrganization.DateTo, differenceList);

                        // Primary flag changes get separate entries that use "Primary business" as
                        // the value. Example: an organization primary before and not after gives
                        // "Is no longer working at" followed by its old name, with before "Primary
                        // business" and after "".
                        if (beforeOrganization.IsPrimary && !afterOrganization.IsPrimary)
                            AddDifference(string.Format(notePrefixForDifferent, beforeOrganization.OrganizationName), "Primary business", "", differenceList);
                        if (!beforeOrganization.IsPrimary && afterOrganization.IsPrimary)
                            AddDifference(choseFormForIgnore, "", "Primary business", differenceList);
                    }
                    else
                    {
                        // No matches found at all
                        throw new NotImplementedException();
                    }
                }
            }
        }

        /// <summary>
        /// Relations pending deletion are ignored, so a spouse relation marked for deletion counts
        /// as gone. afterSpouse ends as the last spouse in the new list; only relations with an
        /// empty Id are reported as new.
        /// </summary>
        private static void FindDifferences_Relationships(List<DifferenceInfo> differenceList, IRecord before, IRecord after)
        {
            var beforeSpouse = before.IndividualRelations.FirstOrDefault(r => r.IsSpouse);
            IIndividualRelation afterSpouse = null;

            foreach (var afterRelation in after.IndividualRelations.Where(i => !i.PendingDeletion))
            {
                if (afterRelation.IsSpouse)
                    afterSpouse = afterRelation;

                if (string.IsNullOrEmpty(afterRelation.Id))
                {
                    if (afterRelation.IsSpouse)
                    {
                        // Whether the entry reads "Got married" or "Got remarried" depends only on
                        // whether the old record had a spouse.
                        if (beforeSpouse == null)
                            AddDifference("Got married", differenceList);
                        else
                            AddDifference("Got remarried", differenceList);
                    }
                    else
                    {
                        // Reads as the new first name, then the related person's first name, then
                        // the reciprocal relation code, e.g. "A is now B's C".
                        AddDifference(string.Format("{0} is now {1}'s {2}", after.FirstName, afterRelation.RelationFirstName, afterRelation.ReciprocalRelationCode), differenceList);
                    }
                }
            }

            // Reported when the old record had a spouse and no non-pending spouse remains.
            if (beforeSpouse != null && afterSpouse == null)
                AddDifference("No longer married", differenceList);
        }

        /// <summary>
        /// Nothing is added when both sides are null; when both exist only Number is compared,
        /// through the trimming string overload.
        /// </summary>
        private static void CheckDifference(string fieldType, IPhone before, IPhone after, List<DifferenceInfo> differenceList)
        {
            if (before == null && after != null)
                AddDifference("Found a new " + fieldType, "", after.Number, differenceList);
            else if (before != null && after == null)
                AddDifference("Is no longer using the " + fieldType, before.Number, "", differenceList);
            else if (before != null && after != null)
                CheckDifference("Has a different " + fieldType, before.Number, after.Number, differenceList);
        }

        /// <summary>
        /// Works as a cascade. No difference adds nothing. If the fields differ only by case, block
        /// abbreviations or a shorter zip, the entry is "Cleaned up". If the old filled fields all
        /// agree with the new ones, so the new record only fills blanks, the entry is "Found out
        /// more". Any other change is a move. Example: old city "springfield" and new city
        /// "Springfield" with all else equal gives "Cleaned up existing" plus the type.
        /// </summary>
        private static void CheckAddressDifference(IViewAddress before, IViewAddress after, DataScrubbingSettings settings, List<DifferenceInfo> differenceList, bool allowMultipleAddresses)
        {
            String message = null;

            if (CheckAddressDifferenceAnyDifference(before, after))
            {
                if (CheckAddressDifferenceDataScrubbed(before, after, settings))
                {
                    if (CheckAddressDifferenceDataScrubbedChangeOrDelete(before, after, settings))
                    {
                        if (allowMultipleAddresses)
                        {
                            message = string.Format("Moved to a new {0} address, old {1} address copied to a former address", after.Type, before.Type);
                        }
                        else
                            message = string.Format("Moved to a new {0} address", after.Type, before.Type);
                    }
                    else
                        message = string.Format("Found out more about existing {0} address", after.Type);
                }
                else
                    message = string.Format("Cleaned up existing {0} address", after.Type);
            }

            if (message != null)
                AddDifference(message, AddressFormatter.BuildAddress(before), AddressFormatter.BuildAddress(after), differenceList);
        }

        /// <summary>
        /// Strict check: trimmed fields compared case-sensitively. The zip counts as unchanged when
        /// ShouldKeepExistingZipcode holds, e.g. old "12345-6789" and new "12345".
        /// </summary>
        private static bool CheckAddressDifferenceAnyDifference(IViewAddress before, IViewAddress after)
        {
            return !Equal(before.Block, after.Block) || !Equal(before.City, after.City) || !Equal(before.State, after.State) || !ShouldKeepExistingZipcode(before.Zipcode, after.Zipcode) || !Equal(before.Region, after.Region) || !Equal(before.Country, after.Country);
        }

        /// <summary>
        /// Returns true when the addresses still differ after lenient comparison. Block, city and
        /// zip ignore case, and the old block is abbreviation-scrubbed first when settings allow
        /// it; state, region and country stay case-sensitive.
        /// </summary>
        private static bool CheckAddressDifferenceDataScrubbed(IViewAddress before, IViewAddress after, DataScrubbingSettings settings)
        {
            var beforeBlock = settings != null && settings.CleanupAddressAbbreviations ? DataScrubber.ScrubAbbreviations(before.Block, settings.AddressDataScrubMethod, settings.AddressAbbreviations) : before.Block;
            if (Equal(beforeBlock, after.Block, true) && Equal(before.City, after.City, true) && Equal(before.State, after.State) && (ShouldKeepExistingZipcode(before.Zipcode, after.Zipcode) || Equal(before.Zipcode, after.Zipcode, true)) && Equal(before.Region, after.Region) && Equal(before.Country, after.Country))
                return false;
            return true;
        }

        /// <summary>
        /// Returns false when every non-empty old field matches the new one, meaning the new
        /// address only adds information. Example: old city empty, new city set, all else equal
        /// gives false, which leads to "Found out more".
        /// </summary>
        private static bool CheckAddressDifferenceDataScrubbedChangeOrDelete(IViewAddress before, IViewAddress after, DataScrubbingSettings settings)
        {
            var beforeBlock = settings != null && settings.CleanupAddressAbbreviations ? DataScrubber.ScrubAbbreviations(before.Block, settings.AddressDataScrubMethod, settings.AddressAbbreviations) : before.Block;
            if ((string.IsNullOrEmpty(before.Block) || Equal(beforeBlock, after.Block, true)) && (string.IsNullOrEmpty(before.City) || Equal(before.City, after.City, true)) && (string.IsNullOrEmpty(before.State) || Equal(before.State, after.State)) && (string.IsNullOrEmpty(before.Zipcode) || ZipcodeEffectivelySame(before.Zipcode, after.Zipcode)) && (string.IsNullOrEmpty(before.Region) || Equal(before.Region, after.Region)) && (string.IsNullOrEmpty(before.Country) || Equal(before.Country, after.Country)))
                return false;

            return true;
        }

        /// <summary>
        /// Checks if the zipcodes are effectively the same
        /// </summary>
        internal static bool ZipcodeEffectivelySame(string before, string after)
        {
            // Requires the first five characters to match ignoring case, and then either side may
            // be five characters or fewer, or the first ten must match. Example: "12345" and
            // "12345-6789" give true; "12345-1111" and "12345-2222" give false.
            return (
                Equal(Left(before, 5), Left(after, 5), true) &&
                (TrimString(before).Length <= 5 ||
                TrimString(after).Length <= 5 ||
                Equal(Left(before, 10), Left(after, 10), true))
            );
        }

        /// <summary>
        /// Checks to see if the new zipcode is simply a more specific form
        /// if so, we should keep the current one.
        /// </summary>
        internal static bool ShouldKeepExistingZipcode(string before, string after)
        {
            // Case-sensitive. It needs the first five characters equal and either a new zip of at
            // most five characters or equal first ten characters. Example: old "12345-6789" and
            // new "12345" give true; old "12345" and new "12345-6789" give false.
            return (
                Equal(Left(before, 5), Left(after, 5)) &&
                (TrimString(after).Length <= 5 ||
                Equal(Left(before, 10), Left(after, 10))
                )
            );
        }

        private static string Left(string str, int length)
        {
            // Trimming first turns null or whitespace into an empty string, so Substring never
            // runs past the end.
            str = TrimString(str);
            return str.Substring(0, Math.Min(length, str.Length));
        }

        private static string TrimString(string str)
        {
            return string.IsNullOrWhiteSpace(str) ? String.Empty : str.Trim();
        }

        private static bool ExcludeWeb(IPhone phone)
        {
            // Exact, case-sensitive type names; these are the same three types that
            // FindDifferences_Web looks up.
            return (phone.Type != "Email" && phone.Type != "Web address" && phone.Type != "CC Email");
        }

        /// <summary>
        /// Formats a name for the changes table (empty string if no name, e.g. browser constituent)
        /// </summary>
        private static string BuildName(IRecord record)
        {
            // Joins the non-empty parts with single spaces. Example: Title1 null, FirstName "A",
            // LastName "B", Suffix1 empty gives "A B"; all parts empty gives "".
            var rstn = new StringBuilder(100);

            if (!string.IsNullOrEmpty(record.Title1))
                rstn.Append(record.Title1);
            if (!string.IsNullOrEmpty(record.FirstName))
            {
                if (rstn.Length > 0)
                    rstn.Append(" ");
                rstn.Append(record.FirstName);
            }
            if (!string.IsNullOrEmpty(record.LastName))
            {
                if (rstn.Length > 0)
                    rstn.Append(" ");
                rstn.Append(record.LastName);
            }
            if (!string.IsNullOrEmpty(record.Suffix1))
            {
                if (rstn.Length > 0)
                    rstn.Append(" ");
                rstn.Append(record.Suffix1);
            }

            return rstn.ToString();
        }

        /// <summary>
        /// School comes first, then " -" and clauses only if some detail exists. Example: School
        /// "S", Degree "D", Major "M", Minor "N" gives "S - with a degree in D, major in M, minor
        /// in N".
        /// </summary>
        public static string BuildEducation(IEducationRelation education)
        {
            var major = education.Major;
            var minor = education.Minor;

            var rstn = new StringBuilder(100);
            rstn.Append(education.School);
            if (!string.IsNullOrEmpty(education.ClassOf) || !string.IsNullOrEmpty(education.Degree) || !string.IsNullOrEmpty(major) || !string.IsNullOrEmpty(minor))
            {
                rstn.Append(" -");
                if (!string.IsNullOrEmpty(education.ClassOf))
                    rstn.AppendFormat(" Class of {0}", education.ClassOf);
                if (!string.IsNullOrEmpty(education.Degree))
                    rstn.AppendFormat(" with a degree in {0}", education.Degree);
                if (!string.IsNullOrEmpty(major) || !string.IsNullOrEmpty(minor))
                {
                    // The comma separates the class or degree clause from the major and minor
                    // clauses.
                    if (!string.IsNullOrEmpty(education.ClassOf) || !string.IsNullOrEmpty(education.Degree))
                        rstn.Append(",");
                    if (!string.IsNullOrEmpty(major))
                    {
                        rstn.AppendFormat(" major in {0}", major);
                        if (!string.IsNullOrEmpty(minor))
                            rstn.Append(",");
                    }
                    if (!string.IsNullOrEmpty(minor))
                        rstn.AppendFormat(" minor in {0}", minor);
                }
            }

            return rstn.ToString();
        }

        public static string BuildBusiness(IOrganizationRelation organization)
        {
            var rstn = new StringBuilder(100);
            rstn.Append(organization.OrganizationName);
            if (!string.IsNullOrEmpty(organization.Position) || !string.IsNullOrEmpty(organization.DateFrom) || !string.IsNullOrEmpty(organization.DateTo) || !string.IsNullOrEmpty(organization.Industry) || !string.IsNullOrEmpty(organization.Profession) || !string.IsNullOrEmpty(organization.WebAddress))
            {
                rstn.Append(" -");
                if (!string.IsNullOrEmpty(organization.Position))
                    rstn.AppendFormat(" {0}", organization.Position);
                if (!string.IsNullOrEmpty(organization.DateFrom))
                    rstn.AppendFormat(" from {0}", organization.DateFrom);
                if (!string.IsNullOrEmpty(organization.DateTo))
                    rstn.AppendFormat(" to {0}", organization.DateTo);
                if (!string.IsNullOrEmpty(organization.Industry))
                {
                    rstn.AppendFormat(" in the {0} industry", organization.Industry);
                    if (!string.IsNullOrEmpty(organization.Profession))
                        rstn.Append(" and");
                }
                if (!string.IsNullOrEmpty(organization.Profession))
                    rstn.AppendFormat(" in the {0} profession", organization.Profession);
                if (!string.IsNullOrEmpty(organization.WebAddress))
                    rstn.AppendFormat(" ({0})", organization.WebAddress);
            }

            return rstn.ToString();
        }

        /// <summary>
        /// Case-sensitive form of the trimming comparison.
        /// </summary>
        public static bool Equal(string a, string b)
        {
            return Equal(a, b, false);
        }

        public static bool Equal(string a, string b, bool ignoreCase)
        {
            // Both sides go through Trim, so null, "" and "  " are all equal. Example: Equal(" a",
            // "A", true) is true.
            return String.Equals(Trim(a), Trim(b), ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        private static void CheckDifference(string difference, string before, string after, List<DifferenceInfo> differenceList)
        {
            // Stores the raw, untrimmed values, so the before and after text may keep surrounding
            // spaces.
            if (!Equal(before, after))
                AddDifference(difference, before, after, differenceList);
        }

        internal static string Trim(string value)
        {
            // Null-safe: null, empty and whitespace-only values all become string.Empty.
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        private static void AddDifference(string difference, List<DifferenceInfo> differenceList)
        {
            // Used for event-style entries; both display values are empty strings rather than
            // null.
            AddDifference(difference, string.Empty, string.Empty, differenceList);
        }

        private static void AddDifference(string difference, string before, string after, List<DifferenceInfo> differenceList)
        {
            differenceList.Add(new DifferenceInfo { Difference = difference, Before = before, After = after });
        }

        private static string GetDateTimeString(DateTime? value)
        {
            // Null and DateTime.MinValue both display as an empty string; other values use the
            // current culture's short date format.
            return value != null && value != DateTime.MinValue ? value.Value.ToShortDateString() : string.Empty;
        }

        /// <summary>
        /// Nothing is added when both sides are null. Example: two values on the same day at
        /// different times add no entry.
        /// </summary>
        private static void CheckDifference(string difference, DateTime? before, DateTime? after, List<DifferenceInfo> differenceList)
        {
            // Don't report the time; just the date
            if ((before == null && after != null)
                || (before != null && after == null)
                || (before != null && after != null && before.Value.Date != after.Value.Date))
                AddDifference(difference, GetDateTimeString(before), GetDateTimeString(after), differenceList);
        }

        private static string GetGenderString(RE7DataObjects.Contracts.Gender value)
        {
            // NonBinary gets a hyphenated label; every other value displays as its enum name.
            switch (value)
            {
                case RE7DataObjects.Contracts.Gender.NonBinary:
                    return "Non-binary";
                default:
                    return value.ToString();
            }
        }
    }
}
