/*
 * Compares two versions of a record, before and after, and returns a flat list of readable change
 * entries, each holding a message plus before and after display text. FindDifferences is the entry
 * point. It filters out business addresses, then runs the section comparers in a fixed order:
 * basic bio, addresses, business address, web entries and phones per address, education, jobs and
 * relationships. Every comparer appends to one shared list, so the output order follows that call
 * order. The small CheckDifference, Equal and AddDifference overloads do the field-level work, and
 * MatchPhones pairs phone entries first by Id, then by type. The class keeps no state between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BelraNor.RE7DataObjects.Contracts;
using BelraNor.Settings;

namespace BelraNor
{
	internal static class RecordComparer
	{
		/// <summary>
		/// Pairing produced by MatchPhones; a null Before means the phone is new, and a null After
		/// means it was removed.
		/// </summary>
		public class PhoneMatch
		{
			public IPhone Before;
			public IPhone After;
		}

		/// <summary>
		/// One reported change; Before and After hold display text and are empty strings when a
		/// side is absent or the event carries no value.
		/// </summary>
		public class DifferenceInfo
		{
			public string Difference { get; set; }
			public string Before { get; set; }
			public string After { get; set; }
		}

		/// <summary>
		/// DataScrubbingSettings may be null; the address scrubbing helpers test for null and then
		/// compare the raw block text.
		/// </summary>
		public class FindDifferencesParameters
		{
			public IRecord Before { get; set; }
			public IRecord After { get; set; }
			public DataScrubbingSettings DataScrubbingSettings { get; set; }
		}

		/// <summary>
		/// Returns an empty list when the parameters or either record is null; otherwise the
		/// comparers append in the order called below.
		/// </summary>
		public static List<DifferenceInfo> FindDifferences(FindDifferencesParameters parameters)
		{
			var differenceList = new List<DifferenceInfo>();
			if (parameters != null
				&& parameters.Before != null
				&& parameters.After != null)
			{
				// Addresses flagged IsBusiness are always excluded; addresses typed "Business" are
				// excluded too unless legacy business processing is on, in which case they go
				// through the general address comparison instead of
				// FindDifferences_BusinessAddress.
				var beforeAddresses = parameters.Before.Addresses.Where(a => !a.IsBusiness && (a.Type != "Business" || IntegrationManager.UseLegacyBusinessProcessing)).ToList();
				var afterAddresses = parameters.After.Addresses.Where(a => !a.IsBusiness && (a.Type != "Business" || IntegrationManager.UseLegacyBusinessProcessing)).ToList();

				FindDifferences_BasicBio(differenceList, parameters.Before, parameters.After);
				// Controls the wording of an address move and whether a removed business address
				// is reported at all.
				var allowMultipleAddresses = parameters.After.IsConstituent || parameters.After.IntegrationID > 0;
				FindDifferences_Addresses(differenceList, beforeAddresses, afterAddresses, parameters.After, parameters.DataScrubbingSettings, allowMultipleAddresses);
				if (!IntegrationManager.UseLegacyBusinessProcessing)
				{
					FindDifferences_BusinessAddress(differenceList, parameters.Before, parameters.After, parameters.DataScrubbingSettings, allowMultipleAddresses);
				}
				// Phones are compared per after address, matched by Id to a before address. Before
				// addresses missing from the after list get no phone comparison, and an empty
				// after list means no phone or web entries are checked.
				foreach (var afterAddress in afterAddresses)
				{
					// Inactive phones are dropped on both sides, so a phone that becomes inactive
					// is reported as no longer used.
					var afterPhones = afterAddress.Phones.Where(p => !p.Inactive).ToList();
					// Before addresses must have distinct Ids here, because SingleOrDefault throws
					// when more than one matches; with no match, every active phone of this
					// address counts as new.
					var beforeAddress = beforeAddresses.SingleOrDefault(a => a.Id == afterAddress.Id);
					var beforePhones = beforeAddress == null ? new List<IPhone>() : beforeAddress.Phones.Where(p => !p.Inactive).ToList();
					FindDifferences_Web(differenceList, beforePhones, afterPhones);
					FindDifferences_Phones(differenceList, beforePhones, afterPhones);
					// When phones are not tied to addresses, only the first after address supplies
					// phones, so the loop stops after one pass.
					if (!PluginMain.PhonesTiedToAddresses)
					{
						break;
					}
				}
				FindDifferences_Educations(differenceList, parameters.Before, parameters.After);
				FindDifferences_Businesses(differenceList, parameters.Before, parameters.After);
				FindDifferences_Relationships(differenceList, parameters.Before, parameters.After);
			}
			return differenceList;
		}

		private static void FindDifferences_BasicBio(List<DifferenceInfo> differenceList, IRecord before, IRecord after)
		{
			// Most bio messages share this text and name the person by the after record's first
			// name.
			var fewMoreInfo = string.Format("Found some more info about {0}", after.FirstName);
			// Title, first, last and suffix are reported together as one entry showing the full
			// built names, rather than as one entry per part.
			if (!Equal(before.Title1, after.Title1)
				|| !Equal(before.FirstName, after.FirstName)
				|| !Equal(before.LastName, after.LastName)
				|| !Equal(before.Suffix1, after.Suffix1))
			{
				AddDifference(fewMoreInfo, BuildName(before), BuildName(after), differenceList);
			}
			CheckDifference(fewMoreInfo, before.MiddleName, after.MiddleName, differenceList);
			CheckDifference(fewMoreInfo, before.MaidenName, after.MaidenName, differenceList);
			if (before.Gender != after.Gender)
			{
				AddDifference(fewMoreInfo, GetGenderString(before.Gender), GetGenderString(after.Gender), differenceList);
			}
			// Ethnicity, marital status and religion are compared only when the after record is a
			// constituent.
			if (after.IsConstituent)
			{
				CheckDifference(fewMoreInfo, before.Ethnicity, after.Ethnicity, differenceList);
				CheckDifference(fewMoreInfo, before.MaritalStatus, after.MaritalStatus, differenceList);
				CheckDifference("Found a new religion", before.Religion, after.Religion, differenceList);
			}
			CheckDifference("Found a new nickname", before.NickName, after.NickName, differenceList);
			CheckDifference(string.Format("Found out when {0} was born", after.FirstName), before.DateOfBirth, after.DateOfBirth, differenceList);
			// Fires when either the flag or the date changed. For example, if before is not
			// deceased and after is deceased with a date, the message includes that date, and
			// Before shows the old date text, which is empty when that date was null. The else
			// branch covers every change where the after record is not deceased.
			if (before.IsDeceased != after.IsDeceased
				|| before.DeceasedDate != after.DeceasedDate)
			{
				if (after.IsDeceased)
				{
					if (after.DeceasedDate != null)
					{
						AddDifference(string.Format("{0} unfortunately passed away on {1}", after.FirstName, GetDateTimeString(after.DeceasedDate)), GetDateTimeString(before.DeceasedDate), GetDateTimeString(after.DeceasedDate), differenceList);
					}
					else
					{
						AddDifference(string.Format("{0} unfortunately passed away", after.FirstName), differenceList);
					}
				}
				else
				{
					AddDifference(string.Format("{0} came back to life!", after.FirstName), differenceList);
				}
			}
		}

		/// <summary>
		/// Handles only the three web-style types that ExcludeWeb removes from the phone
		/// comparison. "Email" and "CC Email" both use the field text "email address".
		/// </summary>
		private static void FindDifferences_Web(List<DifferenceInfo> differenceList, List<IPhone> beforePhones, List<IPhone> afterPhones)
		{
			var beforePhonesMap = BuildPhoneMap(beforePhones);
			var afterPhonesMap = BuildPhoneMap(afterPhones);

			FindDifferences_Web(differenceList, beforePhonesMap, afterPhonesMap, "email address", "Email");
			FindDifferences_Web(differenceList, beforePhonesMap, afterPhonesMap, "web address", "Web address");
			FindDifferences_Web(differenceList, beforePhonesMap, afterPhonesMap, "email address", "CC Email");
		}

		private static Dictionary<string, IPhone> BuildPhoneMap(List<IPhone> phones)
		{
			// Grouping and lookup are case-insensitive, so "email" is found as "Email". Only the
			// first phone of each type is kept, so later duplicates of a type are not compared.
			return phones.GroupBy(r => r.Type, StringComparer.OrdinalIgnoreCase).ToDictionary(r => r.Key, r => r.First(), StringComparer.OrdinalIgnoreCase);
		}

		private static void FindDifferences_Web(List<DifferenceInfo> differenceList, Dictionary<string, IPhone> beforePhones, Dictionary<string, IPhone> afterPhones, string field, string phoneType)
		{
			IPhone before;
			IPhone after;
			// A missing type leaves the variable null, which CheckDifference treats as an absent
			// entry on that side.
			beforePhones.TryGetValue(phoneType, out before);
			afterPhones.TryGetValue(phoneType, out after);
			CheckDifference(field, before, after, differenceList);
		}

		/// <summary>
		/// The first loop reports new, blanked, filled-in and changed addresses, skipping any that
		/// the after record marks historical. The second loop reports before addresses whose Id no
		/// longer appears. An after address with an Id but no before match produces nothing.
		/// </summary>
		private static void FindDifferences_Addresses(List<DifferenceInfo> differenceList, List<IAddress> beforeAddresses, List<IAddress> afterAddresses, IRecord after, DataScrubbingSettings dataScrubbingSettings, bool allowMultipleAddresses)
		{
			foreach (var afterAddress in afterAddresses)
			{
				if (!after.Addresses.IsHistorical(afterAddress))
				{
					// An empty Id marks an address not yet saved, so it is always reported as a
					// move to a new address.
					if (string.IsNullOrEmpty(afterAddress.Id))
					{
						AddDifference(string.Format("Moved to a new {0} address", afterAddress.Type), "", AddressFormatter.BuildAddress(afterAddress), differenceList);
					}
					else
					{
						var beforeAddress = beforeAddresses.FirstOrDefault(a => a.Id == afterAddress.Id);
						if (beforeAddress != null)
						{
							if (!beforeAddress.IsBlank && afterAddress.IsBlank)
							{
								AddDifference(string.Format("Is no longer using the address as the {0} address", beforeAddress.Type), AddressFormatter.BuildAddress(beforeAddress), "", differenceList);
							}
							else if (beforeAddress.IsBlank && !afterAddress.IsBlank)
							{
								AddDifference(string.Format("Moved to a new {0} address", afterAddress.Type), "", AddressFormatter.BuildAddress(afterAddress), differenceList);
							}
							else
							{
								CheckAddressDifference(beforeAddress, afterAddress, dataScrubbingSettings, differenceList, allowMultipleAddresses);
							}
						}
					}
				}
			}
			foreach (var beforeAddress in beforeAddresses)
			{
				if (!afterAddresses.Any(a => beforeAddress.Id == a.Id))
				{
					AddDifference(string.Format("Is no longer using the address as the {0} address", beforeAddress.Type), AddressFormatter.BuildAddress(beforeAddress), "", differenceList);
				}
			}
		}

		/// <summary>
		/// The whole check is skipped when any organization relation changed its primary flag. Both
		/// blank yields nothing, an after address with an empty Type means removal, and a removal
		/// with no after address is reported only when multiple addresses are allowed.
		/// </summary>
		private static void FindDifferences_BusinessAddress(List<DifferenceInfo> differenceList, IRecord before, IRecord after, DataScrubbingSettings dataScrubbingSettings, bool allowMultipleAddresses)
		{
			if (!after.OrganizationRelations.Any(r => r.WasPrimary != r.IsPrimary))
			{
				// Prefers an address flagged IsBusiness and falls back to one typed "Business".
				var beforeBusinessAddress = before.Addresses.FirstOrDefault(a => a.IsBusiness) ?? before.Addresses.FirstOrDefault(a => a.Type == "Business");
				var afterBusinessAddress = after.BusinessAddressToSave;
				if (beforeBusinessAddress != null && afterBusinessAddress != null)
				{
					if (!beforeBusinessAddress.IsBlank && string.IsNullOrEmpty(afterBusinessAddress.Type))
					{
						AddDifference(string.Format("Is no longer using the address as the {0} address", "Business"), AddressFormatter.BuildAddress(beforeBusinessAddress), string.Empty, differenceList);
					}
					else if (!beforeBusinessAddress.IsBlank || !afterBusinessAddress.IsBlank)
					{
						CheckAddressDifference(beforeBusinessAddress, afterBusinessAddress, dataScrubbingSettings, differenceList, allowMultipleAddresses);
					}
				}
				else if (beforeBusinessAddress == null && afterBusinessAddress != null)
				{
					AddDifference(string.Format("Moved to a new {0} address", "Business"), string.Empty, AddressFormatter.BuildAddress(afterBusinessAddress), differenceList);
				}
				else if (beforeBusinessAddress != null && afterBusinessAddress == null && allowMultipleAddresses)
				{
					AddDifference(string.Format("Is no longer using the address as the {0} address", "Business"), AddressFormatter.BuildAddress(beforeBusinessAddress), string.Empty, differenceList);
				}
			}
		}

		/// <summary>
		/// Runs in four passes over the two lists. Pass one pairs by Id, ignoring case. Pass two
		/// pairs the remaining phones by type, also ignoring case. Pass three adds unmatched after
		/// phones alone, and pass four adds unmatched before phones alone. Example: before has Home
		/// (id1) and Mobile (id2), after has Home (id1) and a Mobile with a null Id. Pass one pairs
		/// the two Homes and pass two pairs the two Mobiles, so nothing is left for the last two
		/// passes. Returns an empty list if either input is null.
		/// </summary>
		public static List<PhoneMatch> MatchPhones(List<IPhone> before, List<IPhone> after)
		{
			List<PhoneMatch> phoneMatches = new List<PhoneMatch>();
			if (before != null && after != null)
			{
				foreach (var phone in after)
				{
					if (phone.Id != null)
					{
						var beforePhone = before.FirstOrDefault(a => string.Equals(a.Id, phone.Id, StringComparison.OrdinalIgnoreCase));
						if (beforePhone != null)
						{
							phoneMatches.Add(new PhoneMatch { Before = beforePhone, After = phone });
						}
					}
				}
				foreach (var phone in after)
				{
					// Skips before phones already used in a pairing and after phones whose Id is
					// already paired, so a phone matched by Id in pass one is not paired again by
					// type.
					var beforePhone = before.FirstOrDefault(a => string.Equals(a.Type, phone.Type, StringComparison.OrdinalIgnoreCase) && !phoneMatches.Any(b => string.Equals(b.Before.Id, a.Id, StringComparison.Ordinal) || b.After.Id == phone.Id));
					if (beforePhone != null)
					{
						phoneMatches.Add(new PhoneMatch { Before = beforePhone, After = phone });
					}
				}
				foreach (var phone in after)
				{
					// Uses Equals on the phone objects to find after phones that no pass has
					// placed.
					if (!phoneMatches.Any(a => a.After != null && phone.Equals(a.After)))
					{
						phoneMatches.Add(new PhoneMatch { After = phone });
					}
				}
				foreach (var phone in before)
				{
					if (!phoneMatches.Any(a => a.Before != null && phone.Equals(a.Before)))
					{
						phoneMatches.Add(new PhoneMatch { Before = phone });
					}
				}
			}
			return phoneMatches;
		}

		/// <summary>
		/// Web-type entries are removed first, so they are reported only by FindDifferences_Web.
		/// The final branch is reached only with both sides set, because MatchPhones never yields a
		/// pairing with both sides null.
		/// </summary>
		private static void FindDifferences_Phones(List<DifferenceInfo> differenceList, List<IPhone> beforePhones, List<IPhone> afterPhones)
		{
			var beforeList = beforePhones.Where(ExcludeWeb).ToList();
			var afterList = afterPhones.Where(ExcludeWeb).ToList();
			var phoneMatches = MatchPhones(beforeList, afterList);
			foreach (var phoneMatch in phoneMatches)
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
		/// Settles the student information record first and removes its before entry from the list,
		/// so it is not compared again as an ordinary education. Removed educations are not
		/// reported, and after entries with an Id but no before match produce nothing.
		/// </summary>
		private static void FindDifferences_Educations(List<DifferenceInfo> differenceList, IRecord before, IRecord after)
		{
			var beforeStudentInformationRecord = ProcessStudentInformationRecord(differenceList, before.EducationRelations, after.EducationRelations, after.FirstName);
			var beforeEducations = before.EducationRelations.Where(e => !e.Equals(beforeStudentInformationRecord)).ToList();
			// Student information records are skipped here because ProcessStudentInformationRecord
			// already compared them.
			foreach (var afterEducation in after.EducationRelations.Where(e => !e.IsStudentInformationRecord).ToList())
			{
				if (string.IsNullOrEmpty(afterEducation.Id))
				{
					AddDifference("Received more education", "", BuildEducation(afterEducation), differenceList);
				}
				else
				{
					var beforeEducation = beforeEducations.FirstOrDefault(a => a.Id == afterEducation.Id);
					if (beforeEducation != null)
					{
						var fewMoreInfo = string.Format("Found some more info about {0}'s education", after.FirstName);
						CheckDifference(fewMoreInfo, beforeEducation.School, afterEducation.School, differenceList);
						CheckDifference(fewMoreInfo, beforeEducation.Degree, afterEducation.Degree, differenceList);
						CheckDifference(fewMoreInfo, beforeEducation.ClassOf, afterEducation.ClassOf, differenceList);
						var info = "Found some more info about {0}'s {1}";
						CheckDifference(string.Format(info, after.FirstName, "major"), beforeEducation.Major, afterEducation.Major, differenceList);
						CheckDifference(string.Format(info, after.FirstName, "minor"), beforeEducation.Minor, afterEducation.Minor, differenceList);
					}
				}
			}
		}


		/// <summary>
		/// Returns the matched before record, or null when the after list has none, it has no Id,
		/// or no before entry shares its Id. A null result removes nothing in the caller.
		/// SingleOrDefault throws if the after list holds more than one student information record.
		/// </summary>
		private static IEducationRelation ProcessStudentInformationRecord(List<DifferenceInfo> differenceList,
			List<IEducationRelation> beforeEducations, List<IEducationRelation> afterEducations, string firstName)
		{
			IEducationRelation beforeStudentInformationRecord = null;
			var afterStudentInformationRecord = afterEducations.SingleOrDefault(e => e.IsStudentInformationRecord);
			if (afterStudentInformationRecord != null && !string.IsNullOrEmpty(afterStudentInformationRecord.Id))
			{
				beforeStudentInformationRecord = beforeEducations.FirstOrDefault(e => Equal(e.Id, afterStudentInformationRecord.Id));
				if (beforeStudentInformationRecord != null)
				{
					var fewMoreInfo = string.Format("Found some more info about {0}'s education", firstName);
					CheckDifference(fewMoreInfo, beforeStudentInformationRecord.ClassOf, afterStudentInformationRecord.ClassOf,
						differenceList);
					CheckDifference(fewMoreInfo, beforeStudentInformationRecord.Status, afterStudentInformationRecord.Status,
						differenceList);
					CheckDifference(string.Format("Found some more info about when {0} enrolled here", firstName),
						beforeStudentInformationRecord.DateEntered, afterStudentInformationRecord.DateEntered, differenceList);
					CheckDifference(string.Format("Found some more info about when {0} graduated", firstName),
						beforeStudentInformationRecord.DateGraduated, afterStudentInformationRecord.DateGraduated, differenceList);
					CheckDifference(string.Format("Found some more info about when {0} left", firstName),
						beforeStudentInformationRecord.DateLeft, afterStudentInformationRecord.DateLeft, differenceList);
				}
			}
			return beforeStudentInformationRecord;
		}


		/// <summary>
		/// Name and position changes are worded as a new job, while the other fields count as more
		/// info. Relations that are missing from the after record are not reported.
		/// </summary>
		private static void FindDifferences_Businesses(List<DifferenceInfo> differenceList, IRecord before, IRecord after)
		{
			var beforeBusinesses = before.OrganizationRelations;
			var afterBusinesses = after.OrganizationRelations;
			var newJob = "Found a new job";
			var fewMoreInfo = string.Format("Found some more info about {0}'s job", after.FirstName);
			var noLongerWorkingAt = "Is no longer working at {0}";
			var primaryJobFoundMore = string.Format("Found {0}'s current job", after.FirstName);
			foreach (var afterRelation in afterBusinesses)
			{
				var afterRelationId = afterRelation.Id;
				// An empty Id marks a relation not yet saved, reported once with its full
				// BuildBusiness text.
				if (string.IsNullOrEmpty(afterRelationId))
				{
					AddDifference(newJob, "", BuildBusiness(afterRelation), differenceList);
				}
				else
				{
					var beforeRelation = beforeBusinesses.FirstOrDefault(a => a.Id == afterRelationId);
					if (beforeRelation != null)
					{
						CheckDifference(newJob, beforeRelation.OrganizationName, afterRelation.OrganizationName, differenceList);
						CheckDifference(newJob, beforeRelation.Position, afterRelation.Position, differenceList);
						CheckDifference(fewMoreInfo, beforeRelation.Industry, afterRelation.Industry, differenceList);
						CheckDifference(fewMoreInfo, beforeRelation.WebAddress, afterRelation.WebAddress, differenceList);
						CheckDifference(fewMoreInfo, beforeRelation.Profession, afterRelation.Profession, differenceList);
						CheckDifference(fewMoreInfo, beforeRelation.DateFrom, afterRelation.DateFrom, differenceList);
						CheckDifference(fewMoreInfo, beforeRelation.DateTo, afterRelation.DateTo, differenceList);
						// Changes of the primary flag are reported separately, with "Primary
						// business" as the display text.
						if (beforeRelation.IsPrimary && !afterRelation.IsPrimary)
						{
							AddDifference(string.Format(noLongerWorkingAt, beforeRelation.OrganizationName), "Primary business", "", differenceList);
						}
						if (!beforeRelation.IsPrimary && afterRelation.IsPrimary)
						{
							AddDifference(primaryJobFoundMore, "", "Primary business", differenceList);
						}
					}
				}
			}
		}

		/// <summary>
		/// Only new relations (empty Id) and the loss of a spouse are reported; existing relations
		/// are not compared field by field. Relations pending deletion are ignored, so deleting the
		/// spouse yields "No longer married".
		/// </summary>
		private static void FindDifferences_Relationships(List<DifferenceInfo> differenceList, IRecord before, IRecord after)
		{
			var beforeSpouse = before.IndividualRelations.FirstOrDefault(r => r.IsSpouse);
			IIndividualRelation afterSpouse = null;
			foreach (var relationship in after.IndividualRelations.Where(i => !i.PendingDeletion))
			{
				if (relationship.IsSpouse)
				{
					// If several active spouse relations exist, the last one in the list is kept;
					// only whether one exists is used later.
					afterSpouse = relationship;
				}
				if (string.IsNullOrEmpty(relationship.Id))
				{
					if (relationship.IsSpouse)
					{
						if (beforeSpouse == null)
						{
							AddDifference("Got married", differenceList);
						}
						else
						{
							AddDifference("Got remarried", differenceList);
						}
					}
					else
					{
						// Built from the after record's first name, the related person's first
						// name and the reciprocal relation code as stored.
						AddDifference(string.Format("{0} is now {1}'s {2}", after.FirstName, relationship.RelationFirstName, relationship.ReciprocalRelationCode), differenceList);
					}
				}
			}
			if (beforeSpouse != null && afterSpouse == null)
			{
				AddDifference("No longer married", differenceList);
			}
		}

		/// <summary>
		/// Compares only the Number values. A null on one side reports addition or removal, and
		/// both null reports nothing; for example, fieldType "email address" yields "Found a new
		/// email address".
		/// </summary>
		private static void CheckDifference(string fieldType, IPhone before, IPhone after, List<DifferenceInfo> differenceList)
		{
			if (before == null && after != null)
			{
				AddDifference("Found a new " + fieldType, "", after.Number, differenceList);
			}
			else if (before != null && after == null)
			{
				AddDifference("Is no longer using the " + fieldType, before.Number, "", differenceList);
			}
			else if (before != null && after != null)
			{
				CheckDifference("Has a different " + fieldType, before.Number, after.Number, differenceList);
			}
		}

		/// <summary>
		/// Picks one message tier. A case-only fix such as city "springfield" to "Springfield" is a
		/// cleanup, because the case-insensitive scrubbed check finds no difference. Filling a
		/// blank before city counts as more info, because every populated before field still
		/// matches. A changed populated field counts as a move.
		/// </summary>
		private static void CheckAddressDifference(IViewAddress before, IViewAddress after, DataScrubbingSettings settings, List<DifferenceInfo> differenceList, bool allowMultipleAddresses)
		{
			string difference = null;
			if (CheckAddressDifferenceAnyDifference(before, after))
			{
				if (CheckAddressDifferenceDataScrubbed(before, after, settings))
				{
					if (CheckAddressDifferenceDataScrubbedChangeOrDelete(before, after, settings))
					{
						if (allowMultipleAddresses)
						{
							difference = string.Format("Moved to a new {0} address, old {1} address copied to a former address", after.Type, before.Type);
						}
						else
						{
							difference = string.Format("Moved to a new {0} address", after.Type, before.Type);
						}
					}
					else
					{
						difference = string.Format("Found out more about existing {0} address", after.Type);
					}
				}
				else
				{
					difference = string.Format("Cleaned up existing {0} address", after.Type);
				}
			}
			if (difference != null)
			{
				AddDifference(difference, AddressFormatter.BuildAddress(before), AddressFormatter.BuildAddress(after), differenceList);
			}
		}

		/// <summary>
		/// Uses strict trimmed, case-sensitive comparison. The zipcode counts as unchanged when
		/// ShouldKeepExistingZipcode holds, so "12345-6789" becoming "12345" is no difference here.
		/// </summary>
		private static bool CheckAddressDifferenceAnyDifference(IViewAddress before, IViewAddress after)
		{
			return !Equal(before.Block, after.Block)
			       || !Equal(before.City, after.City)
			       || !Equal(before.State, after.State)
			       || !ShouldKeepExistingZipcode(before.Zipcode, after.Zipcode)
			       || !Equal(before.Region, after.Region)
			       || !Equal(before.Country, after.Country);
		}

		/// <summary>
		/// Returns true only when a difference survives abbreviation scrubbing of the before block
		/// and case-insensitive checks on block, city and zipcode. State, region and country stay
		/// case-sensitive.
		/// </summary>
		private static bool CheckAddressDifferenceDataScrubbed(IViewAddress before, IViewAddress after, DataScrubbingSettings settings)
		{
			if (Equal(settings != null && settings.CleanupAddressAbbreviations ? DataScrubber.ScrubAbbreviations(before.Block, settings.AddressDataScrubMethod, settings.AddressAbbreviations) : before.Block, after.Block, true)
				&& Equal(before.City, after.City, true)
				&& Equal(before.State, after.State)
				&& (ShouldKeepExistingZipcode(before.Zipcode, after.Zipcode) || Equal(before.Zipcode, after.Zipcode, true))
				&& Equal(before.Region, after.Region)
				&& Equal(before.Country, after.Country))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns false when every populated before field still matches the after field, meaning
		/// the after address only added data to fields that were blank. Any populated before field
		/// that differs makes the change count as a move.
		/// </summary>
		private static bool CheckAddressDifferenceDataScrubbedChangeOrDelete(IViewAddress before, IViewAddress after, DataScrubbingSettings settings)
		{
			var scrubbedBlock = settings != null && settings.CleanupAddressAbbreviations ? DataScrubber.ScrubAbbreviations(before.Block, settings.AddressDataScrubMethod, settings.AddressAbbreviations) : before.Block;
			if (string.IsNullOrEmpty(before.Block) || Equal(scrubbedBlock, after.Block, true))
			{
				if (string.IsNullOrEmpty(before.City) || Equal(before.City, after.City, true))
				{
					if (string.IsNullOrEmpty(before.State) || Equal(before.State, after.State))
					{
						if (string.IsNullOrEmpty(before.Zipcode) || ZipcodeEffectivelySame(before.Zipcode, after.Zipcode))
						{
							if (string.IsNullOrEmpty(before.Region) || Equal(before.Region, after.Region))
							{
								if (string.IsNullOrEmpty(before.Country) || Equal(before.Country, after.Country))
								{
									return false;
								}
							}
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// True when the first five trimmed characters match ignoring case, and either side has at
		/// most five characters or the first ten match. Example: "12345" vs "12345-6789" gives
		/// true, and "12345-6789" vs "12345-0000" gives false.
		/// </summary>
		internal static bool ZipcodeEffectivelySame(string before, string after)
		{
			return (Equal(Left(before, 5), Left(after, 5), true)
			       && (TrimString(before).Length <= 5 || TrimString(after).Length <= 5 || Equal(Left(before, 10), Left(after, 10), true)));
		}

		/// <summary>
		/// Case-sensitive, and only a short after value is excused. Example: before "12345-6789"
		/// with after "12345" gives true, while before "12345" with after "12345-6789" gives false,
		/// because the ten-character prefixes differ.
		/// </summary>
		internal static bool ShouldKeepExistingZipcode(string before, string after)
		{
			return (Equal(Left(before, 5), Left(after, 5))
			       && (TrimString(after).Length <= 5 || Equal(Left(before, 10), Left(after, 10))));
		}

		/// <summary>
		/// Trims first and maps null or whitespace to empty, so Substring never goes out of range.
		/// </summary>
		private static string Left(string str, int length)
		{
			str = TrimString(str);
			return str.Substring(0, Math.Min(length, str.Length));
		}

		private static string TrimString(string str)
		{
			if (!string.IsNullOrWhiteSpace(str))
			{
				return str.Trim();
			}
			return string.Empty;
		}

		/// <summary>
		/// Exact, case-sensitive type test for the three web-style types handled by
		/// FindDifferences_Web.
		/// </summary>
		private static bool ExcludeWeb(IPhone phone)
		{
			return phone.Type != "Email" && phone.Type != "Web address" && phone.Type != "CC Email";
		}

		/// <summary>
		/// Joins the non-empty parts with single spaces. For example, title "Dr", first "Ann", an
		/// empty last name and suffix "Jr" give "Dr Ann Jr".
		/// </summary>
		private static string BuildName(IRecord record)
		{
			var builder = new StringBuilder(100);
			if (!string.IsNullOrEmpty(record.Title1))
			{
				builder.Append(record.Title1);
			}
			if (!string.IsNullOrEmpty(record.FirstName))
			{
				if (builder.Length > 0)
				{
					builder.Append(" ");
				}
				builder.Append(record.FirstName);
			}
			if (!string.IsNullOrEmpty(record.LastName))
			{
				if (builder.Length > 0)
				{
					builder.Append(" ");
				}
				builder.Append(record.LastName);
			}
			if (!string.IsNullOrEmpty(record.Suffix1))
			{
				if (builder.Length > 0)
				{
					builder.Append(" ");
				}
				builder.Append(record.Suffix1);
			}
			return builder.ToString();
		}

		/// <summary>
		/// Example: school "State U", degree "Biology", major "Math" and minor "Art" give "State U
		/// - with a degree in Biology, major in Math, minor in Art". With only a school, no dash is
		/// added.
		/// </summary>
		public static string BuildEducation(IEducationRelation education)
		{
			var major = education.Major;
			var minor = education.Minor;
			var builder = new StringBuilder(100);
			builder.Append(education.School);
			if (!string.IsNullOrEmpty(education.ClassOf) || !string.IsNullOrEmpty(education.Degree) || !string.IsNullOrEmpty(major) || !string.IsNullOrEmpty(minor))
			{
				builder.Append(" -");
				if (!string.IsNullOrEmpty(education.ClassOf))
				{
					builder.AppendFormat(" Class of {0}", education.ClassOf);
				}
				if (!string.IsNullOrEmpty(education.Degree))
				{
					builder.AppendFormat(" with a degree in {0}", education.Degree);
				}
				if (!string.IsNullOrEmpty(major) || !string.IsNullOrEmpty(minor))
				{
					if (!string.IsNullOrEmpty(education.ClassOf) || !string.IsNullOrEmpty(education.Degree))
					{
						builder.Append(",");
					}
					if (!string.IsNullOrEmpty(major))
					{
						builder.AppendFormat(" major in {0}", major);
						if (!string.IsNullOrEmpty(minor))
						{
							builder.Append(",");
						}
					}
					if (!string.IsNullOrEmpty(minor))
					{
						builder.AppendFormat(" minor in {0}", minor);
					}
				}
			}
			return builder.ToString();
		}

		/// <summary>
		/// Example: name "Org", position "Analyst", industry "Finance" and profession "Accounting"
		/// give "Org - Analyst in the Finance industry and in the Accounting profession". A web
		/// address is appended last, in parentheses.
		/// </summary>
		public static string BuildBusiness(IOrganizationRelation organization)
		{
			var builder = new StringBuilder(100);
			builder.Append(organization.OrganizationName);
			if (!string.IsNullOrEmpty(organization.Position) || !string.IsNullOrEmpty(organization.DateFrom) || !string.IsNullOrEmpty(organization.DateTo) ||
				!string.IsNullOrEmpty(organization.Industry) || !string.IsNullOrEmpty(organization.Profession) || !string.IsNullOrEmpty(organization.WebAddress))
			{
				builder.Append(" -");
				if (!string.IsNullOrEmpty(organization.Position))
				{
					builder.AppendFormat(" {0}", organization.Position);
				}
				if (!string.IsNullOrEmpty(organization.DateFrom))
				{
					builder.AppendFormat(" from {0}", organization.DateFrom);
				}
				if (!string.IsNullOrEmpty(organization.DateTo))
				{
					builder.AppendFormat(" to {0}", organization.DateTo);
				}
				if (!string.IsNullOrEmpty(organization.Industry))
				{
					builder.AppendFormat(" in the {0} industry", organization.Industry);
					if (!string.IsNullOrEmpty(organization.Profession))
					{
						builder.Append(" and");
					}
				}
				if (!string.IsNullOrEmpty(organization.Profession))
				{
					builder.AppendFormat(" in the {0} profession", organization.Profession);
				}
				if (!string.IsNullOrEmpty(organization.WebAddress))
				{
					builder.AppendFormat(" ({0})", organization.WebAddress);
				}
			}
			return builder.ToString();
		}

		public static bool Equal(string a, string b)
		{
			return Equal(a, b, false);
		}

		/// <summary>
		/// Values are trimmed first, so null, empty and whitespace all compare equal. The
		/// current-culture comparison means results follow the thread culture.
		/// </summary>
		public static bool Equal(string a, string b, bool ignoreCase)
		{
			return string.Equals(Trim(a), Trim(b), ignoreCase ? StringComparison.CurrentCultureIgnoreCase : StringComparison.CurrentCulture);
		}

		/// <summary>
		/// Case-sensitive, so a change of letter case alone is reported.
		/// </summary>
		private static void CheckDifference(string difference, string before, string after, List<DifferenceInfo> differenceList)
		{
			if (!Equal(before, after))
			{
				AddDifference(difference, before, after, differenceList);
			}
		}

		internal static string Trim(string value)
		{
			if (!string.IsNullOrWhiteSpace(value))
			{
				return value.Trim();
			}
			return string.Empty;
		}

		/// <summary>
		/// Used for event-only messages; both display values are empty strings.
		/// </summary>
		private static void AddDifference(string difference, List<DifferenceInfo> differenceList)
		{
			AddDifference(difference, "", "", differenceList);
		}

		private static void AddDifference(string difference, string before, string after, List<DifferenceInfo> differenceList)
		{
			differenceList.Add(new DifferenceInfo { Difference = difference, Before = before, After = after });
		}

		/// <summary>
		/// Null and DateTime.MinValue both render as empty text; other values use the current
		/// culture's short date format.
		/// </summary>
		private static string GetDateTimeString(DateTime? value)
		{
			if (value != null && value != DateTime.MinValue)
			{
				return value.Value.ToShortDateString();
			}
			return string.Empty;
		}

		/// <summary>
		/// Only the date part is compared, so a change in time of day is not reported. A null on
		/// exactly one side is always reported, even when the other side is DateTime.MinValue and
		/// both sides render as empty text.
		/// </summary>
		private static void CheckDifference(string difference, DateTime? before, DateTime? after, List<DifferenceInfo> differenceList)
		{
			if ((before != null && after == null)
				|| (before == null && after != null)
				|| (before != null && after != null && before.Value.Date != after.Value.Date))
			{
				AddDifference(difference, GetDateTimeString(before), GetDateTimeString(after), differenceList);
			}
		}

		/// <summary>
		/// Only NonBinary gets a custom label; every other value shows its enum name.
		/// </summary>
		private static string GetGenderString(Gender value)
		{
			if (value == Gender.NonBinary)
			{
				return "Non-binary";
			}
			return value.ToString();
		}
	}
}
