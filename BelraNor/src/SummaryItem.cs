/*
 * Builds a display summary of one person from either an IViewRecord or a UserExtendedSync, so both
 * sources end up with the same set of properties. Each constructor copies scalar fields, trimming
 * them through FormatForDisplay, and takes the first current or primary job. It then calls the
 * overloaded helpers for contacts, spouse and education. Addresses, phones and emails are filtered
 * by accepted type and sorted by fixed priority tables, and the nested info classes carry a
 * difference marker for each row. The diff markers, grouping mode, match count and dependency
 * lists stay publicly settable after construction, while the UserExtendedSync path also computes
 * constituency from static settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using clBLL.nSync;
using BelraNor.RE7DataObjects.Contracts;
using BelraNor.Shell.Matching;

namespace BelraNor
{
	public class SummaryItem
	{
		/// <summary>
		/// Characters stripped from both ends of every trimmed value: space, comma and tab.
		/// </summary>
		private static char[] trimChars = new[] { ' ',',','\t' };

		public UserExtendedSync WHSourceObject { get; private set; }

		#region basic info
		public int ID { get; private set; }
		public string LookupID { get; private set; }
		/// <summary>
		/// Depends only on whether the UserExtendedSync constructor set WHSourceObject, so items
		/// built from an IViewRecord show "Import ID".
		/// </summary>
		public string ImportIDLabel {
			get {
				return WHSourceObject == null ? "Import ID" : "Host ID";
			}
		}
		public string ImportID { get; private set; }
		public string FirstName { get; private set; }
		public string MiddleName { get; private set; }
		public string LastName { get; private set; }
		public string Title { get; private set; }
		public string Suffix { get; private set; }

		/// <summary>
		/// Leaves out MiddleName and Title. For example, "Ann", "Lee" and "Jr" give "Ann Lee, Jr",
		/// and a suffix alone gives "Jr".
		/// </summary>
		public string Name {
			get {
				return BuildName(FirstName, LastName, Suffix);
			}
		}

		private string _nickname;
		public string Nickname {
			get {
				// Hidden when it equals FirstName under an ordinal, case-sensitive comparison of
				// the already trimmed values. Because FormatForDisplay turns blanks into "", a
				// blank nickname with a blank first name also yields null.
				return _nickname == FirstName ? null : _nickname;
			}
			private set {
				_nickname = value;
			}
		}

		public string BirthDate { get; private set; }

		public Gender Gender { get; private set; }
		public string GenderDisplay {
			get {
				// Unknown maps to null so the field can be hidden, NonBinary gets a readable
				// label, and every other value uses its enum name.
				if (Gender == Gender.Unknown) {
					return null;
				}
				if (Gender == Gender.NonBinary) {
					return "Non-binary";
				}
				return Gender.ToString();
			}
		}

		public string Religion { get; private set; }

		public string Ethnicity { get; private set; }

		public string JobTitle { get; private set; }

		public string Organization { get; private set; }

		public string Industry { get; private set; }

		public string Profession { get; private set; }

		public string Spouse { get; private set; }

		public string CurrentEmployment {
			get {
				// The " at " joiner appears only when both parts are non-blank. "Manager" and
				// "Example Co" give "Manager at Example Co", while an organization alone gives
				// just "Example Co".
				string job = string.Format("{0}{1}{2}",
					FormatForDisplay(JobTitle),
					!String.IsNullOrWhiteSpace(JobTitle) && !String.IsNullOrWhiteSpace(Organization)
						? " at "
						: "",
					FormatForDisplay(Organization));
				string occupation = string.Format("{0}{1}{2}",
					FormatForDisplay(Industry),
					!String.IsNullOrWhiteSpace(Industry) && !String.IsNullOrWhiteSpace(Profession)
						? ", "
						: "",
					FormatForDisplay(Profession));
				// The occupation string is "" when Industry and Profession are both blank, so only
				// the job line is returned. If the job is blank but the occupation is not, the
				// result starts with a newline.
				if (!String.IsNullOrEmpty(occupation)) {
					return string.Format("{0}{1}{2}", job, Environment.NewLine, occupation);
				}
				return job;
			}
		}
		#endregion

		#region list info
		public List<AddressInfo> Addresses { get; set; }
		public List<PhoneInfo> Phones { get; set; }
		public List<EmailInfo> Emails { get; set; }

		public List<EducationInfo> EducationHistory { get; set; }

		private List<MatchingDependency> _matchingDependencies;
		public List<MatchingDependency> MatchingDependencies {
			get {
				// Created on first access so callers never see null. There is no setter, so
				// entries are added to this list in place.
				if (_matchingDependencies == null) { _matchingDependencies = new List<MatchingDependency>(); }
				return _matchingDependencies;
			}
		}

		private List<MatchingDependency> _matchingDependents;
		public List<MatchingDependency> MatchingDependents {
			get {
				if (_matchingDependents == null) {_matchingDependents = new List<MatchingDependency>();}
				return _matchingDependents;
			}
		}
		
		public bool HasUnfulfilledDependencies { get; set; }
		public bool OthersDependent { get; set; }
		#endregion

		public bool ShouldUserBeConstituent { get; private set; }

		#region diff markers
		public FieldDifferenceType TitleDifference { get; set; }
		public FieldDifferenceType NickNameDifference { get; set; }
		public FieldDifferenceType BirthDateDifference { get; set; }
		public FieldDifferenceType EthnicityDifference { get; set; }
		public FieldDifferenceType ReligionDifference { get; set; }
		public FieldDifferenceType GenderDifference { get; set; }
		public FieldDifferenceType ImportIDDifference { get; set; }
		public FieldDifferenceType SpouseDifference { get; set; }
		public FieldDifferenceType BusinessDifference { get; set; }
		#endregion

		public GroupingMode? GroupingMode { get; set; } 
		public MatchCountType? MatchCountType { get; set; }

		/// <summary>
		/// Returns "" instead of null for null, empty or whitespace input, which lets callers
		/// concatenate safely. For example, " ,Smith,\t" becomes "Smith".
		/// </summary>
		internal static string FormatForDisplay(string s)
		{
			if (String.IsNullOrWhiteSpace(s)) {
				return "";
			}
			return s.Trim(trimChars);
		}

		/// <summary>
		/// A separator is appended only when something is already in the builder. Each part is
		/// checked with IsNullOrEmpty before trimming, so a part made only of trim characters still
		/// adds its separator.
		/// </summary>
		internal static string BuildName(string firstName, string lastName, string suffix)
		{
			StringBuilder name = new StringBuilder(100);
			if (!string.IsNullOrEmpty(firstName)) {
				name.Append(firstName.Trim(trimChars));
			}
			if (!string.IsNullOrEmpty(lastName)) {
				if (name.Length > 0) {
					name.Append(" ");
				}
				name.Append(lastName.Trim(trimChars));
			}
			if (!string.IsNullOrEmpty(suffix)) {
				if (name.Length > 0) {
					name.Append(", ");
				}
				name.Append(suffix.Trim(trimChars));
			}
			return name.ToString();
		}

		/// <summary>
		/// ImportID is stored as given here, while the UserExtendedSync constructor trims it.
		/// </summary>
		public SummaryItem(IViewRecord record)
		{
			ID = record.ID;
			LookupID = FormatForDisplay(record.LookupID);
			ImportID = record.ImportID;
			FirstName = FormatForDisplay(record.FirstName);
			MiddleName = FormatForDisplay(record.MiddleName);
			LastName = FormatForDisplay(record.LastName);
			Title = FormatForDisplay(record.Title1);
			Suffix = FormatForDisplay(record.Suffix1);
			Nickname = FormatForDisplay(record.NickName);
			BirthDate = record.DateOfBirth;
			Gender = record.Gender;
			Ethnicity = FormatForDisplay(record.Ethnicity);
			Religion = FormatForDisplay(record.Religion);

			AddSpouseInfo(record);

			// Takes the first relation flagged primary. With none, the four employment fields stay
			// null and CurrentEmployment returns "".
			var job = record.OrganizationRelations.Where(q => q.IsPrimary).FirstOrDefault();
			if (job != null) {
				JobTitle = FormatForDisplay(job.Position);
				Organization = FormatForDisplay(job.OrganizationName);
				Industry = FormatForDisplay(job.Industry);
				Profession = FormatForDisplay(job.Profession);
			}

			AddContactInfo(record);
			AddEducationInfo(record);
		}

		public SummaryItem(UserExtendedSync record)
		{
			WHSourceObject = record;
			// Reading Value requires user_id to hold a value, or it throws
			// InvalidOperationException.
			ID = record.user_id.Value;
			LookupID = FormatForDisplay(record.user_id.ToString());
			ImportID = FormatForDisplay(record.host_id);
			FirstName = FormatForDisplay(record.firstname);
			MiddleName = FormatForDisplay(record.middlename);
			LastName = FormatForDisplay(record.lastname);
			Title = FormatForDisplay(record.prefix);
			Suffix = FormatForDisplay(record.suffix);
			Nickname = FormatForDisplay(record.nickname);
			// DateTime.MinValue is treated as no date. Other dates use the current culture's short
			// date pattern, the same one the education entry uses.
			BirthDate = record.dob == DateTime.MinValue ? null : record.dob.ToString("d", CultureInfo.CurrentCulture);
			Gender = record.GetGender();
			Ethnicity = FormatForDisplay(record.Ethnicity);
			Religion = FormatForDisplay(record.Religion);

			// Only occupations whose current flag is true qualify, and the first one in list order
			// wins.
			var job = record.OccupationList.Where(q => q.current == true).FirstOrDefault();
			if (job != null) {
				JobTitle = FormatForDisplay(job.job_title);
				Organization = FormatForDisplay(job.business_name);
				Industry = FormatForDisplay(job.industry);
				Profession = FormatForDisplay(job.occupation);
			}

			AddContactInfo(record);
			AddSpouseInfo(record);
			AddEducationInfo(record);
			GroupingMode = record.GetGroupingMode();

			// Reads static state from PluginMain and IntegrationManager once, at construction. The
			// stored result is not recomputed if those settings change later.
			ShouldUserBeConstituent =  ConstituencyCalculator.ShouldUserBeAConstituent(new ConstituencyCalculator.ConstituencyCalculatorParameters()
			{
				User = record,
				SessionContext = PluginMain.SessionContext,
				TorbeRaData = IntegrationManager.TorbeRaData,
				TorbeRaUserMap = IntegrationManager.TorbeRaUserMap,
				ParentSettings = PluginMain.ParentSettings,
				StudentSettings = PluginMain.StudentSettings,
				ConnectionSettings = PluginMain.ConnectionSettings,
				GraduatingGradeLevels = IntegrationManager.GraduatingGradeLevelIDs,
				RoleSettings = PluginMain.RoleSettings
			});
		}

		private void AddContactInfo(IViewRecord record)
		{
			var addrs = record.Addresses;
			// Keeps non-blank addresses that are either type "Home", compared case-insensitively,
			// or flagged business. OrderBy is stable, so addresses with equal priority keep their
			// source order.
			Addresses =
				addrs.Where(q => (String.Compare(q.Type, "Home", StringComparison.OrdinalIgnoreCase) == 0 || q.IsBusiness) && !q.IsBlank)
					.Select(q => new AddressInfo
					{
						Type = q.Type,
						Address = AddressFormatter.BuildAddress(q),
						AddressBlock = FormatForDisplay(q.Block),
						City = FormatForDisplay(q.City),
						State = FormatForDisplay(q.State),
						Zip = FormatForDisplay(q.Zipcode),
						Region = FormatForDisplay(q.Region),
						Country = FormatForDisplay(q.Country),
						IsBusiness = q.IsBusiness
					})
					.OrderBy(q => GetAddressOrderPriority(q.Type))
					.ToList();
			// The fallback entry sets only Type and Address, so its City, State and other parts
			// stay null.
			if (Addresses.Count == 0) {
				//No preferred address found, look for primary address and add it too, if it exists.
				var prefAddr = addrs.Where(q => q.IsPrimary && !q.IsBlank).FirstOrDefault();
				if (prefAddr != null) {
					Addresses.Add(new AddressInfo
					{
						Type = "Preferred",
						Address = AddressFormatter.BuildAddress(prefAddr)
					});
				}
			}

			// Phones and emails both come from the active entries of record.Phones and are split
			// by type set. For emails, the Number field holds the address.
			var contacts = record.Phones.Where(p => !p.Inactive).ToList();
			Phones =
				contacts.Where(q => AcceptedPhoneTypes.Contains(q.Type))
					.Select(q => new PhoneInfo
					{
						Type = q.Type,
						Phone = FormatForDisplay(q.Number)
					})
					.OrderBy(q => GetPhoneOrderPriority(q.Type))
					.ToList();
			Emails =
				contacts.Where(q => AcceptedEmailTypes.Contains(q.Type))
					.Select(q => new EmailInfo
					{
						Type = q.Type,
						Email = FormatForDisplay(q.Number)
					})
					.OrderBy(q => GetEmailOrderPriority(q.Type))
					.ToList();
		}

		private void AddContactInfo(UserExtendedSync record)
		{
			var addrs = record.AddressList;
			Addresses =
				addrs.Where(q => AcceptedAddressTypes.Contains(q.address_type))
					.Select(q => new AddressInfo
					{
						Type = q.address_type,
						Address = AddressFormatter.BuildAddress(q),
						AddressBlock = AddressFormatter.BuildAddressBlock(q),
						City = FormatForDisplay(q.city),
						State = String.IsNullOrWhiteSpace(q.state_short)
							? FormatForDisplay(q.province)
							: FormatForDisplay(q.state_short),
						Zip = FormatForDisplay(q.zip),
						Region = FormatForDisplay(q.region),
						Country = FormatForDisplay(q.country),
						IsBusiness = q.address_type == "Business/College"
					})
					.OrderBy(q => GetAddressOrderPriority(q.Type))
					.ToList();
			// This fallback picks the first address flagged primary, even when its type was not
			// accepted above.
			if (Addresses.Count == 0) {
				//No preferred address found, look for primary address and add it too, if it exists.
				var prefAddr = addrs.Where(q => q.primary_ind == true).FirstOrDefault();
				if (prefAddr != null) {
					Addresses.Add(new AddressInfo
					{
						Type = "Preferred",
						Address = AddressFormatter.BuildAddress(prefAddr)
					});
				}
			}

			var contacts = record.PhoneList;
			Phones = contacts.Where(q => AcceptedPhoneTypes.Contains(q.phone_type))
					.Select(q => new PhoneInfo
					{
						Type = q.phone_type,
						Phone = FormatForDisplay(q.phone_number)
					})
					.OrderBy(q => GetPhoneOrderPriority(q.Type))
					.ToList();
			// Built from the two scalar email fields, "Email" before "CC Email", which matches
			// their order in GetEmailOrderPriority. Blank fields add no entry.
			Emails = new List<EmailInfo>();
			if (!String.IsNullOrWhiteSpace(record.email)) {
				Emails.Add(new EmailInfo
				{
					Type = "Email",
					Email = FormatForDisplay(record.email)
				});
			}
			if (!String.IsNullOrWhiteSpace(record.cc_email)) {
				Emails.Add(new EmailInfo
				{
					Type = "CC Email",
					Email = FormatForDisplay(record.cc_email)
				});
			}
		}

		private void AddSpouseInfo(IViewRecord record)
		{
			// Set when either name is non-empty, otherwise Spouse stays null. A missing half
			// leaves a stray space, as a last name "Lee" alone gives " Lee".
			if (!String.IsNullOrEmpty(record.SpouseFirstName) || !String.IsNullOrEmpty(record.SpouseLastName)) {
				this.Spouse = String.Format("{0} {1}", FormatForDisplay(record.SpouseFirstName), FormatForDisplay(record.SpouseLastName));
			}
		}

		private void AddSpouseInfo(UserExtendedSync record)
		{
			// The first relationship for which IsSpouse returns true supplies the name.
			RelationshipSync spouse = record.RelationshipList.FirstOrDefault(r => r.IsSpouse());
			if (spouse != null) {
				this.Spouse = String.Format("{0} {1}", FormatForDisplay(spouse.Firstname),
					FormatForDisplay(spouse.Lastname));
			}
		}

		private void AddEducationInfo(IViewRecord record)
		{
			// DateLeft prefers the graduation date and falls back to the leave date. The list
			// sorts ascending by the ClassOf string, so an empty ClassOf sorts first.
			EducationHistory = (from q in record.EducationRelations
								select new EducationInfo
								{
									School = FormatForDisplay(q.School),
									ClassOf = FormatForDisplay(q.ClassOf),
									DateEnrolled = q.DateEntered,
									DateLeft = String.IsNullOrEmpty(q.DateGraduated) ? q.DateLeft : q.DateGraduated,
									Status = FormatForDisplay(q.Status),
									Degree = FormatForDisplay(q.Degree),
									Major = FormatForDisplay(q.Major),
									Minor = FormatForDisplay(q.Minor)
								}).OrderBy(q => q.ClassOf).ToList();
		}

		private void AddEducationInfo(UserExtendedSync record)
		{
			// This source sorts descending by ClassOf, the opposite of the IViewRecord overload.
			// Its "field" value fills Minor.
			EducationHistory = (from q in record.EducationList
								select new EducationInfo
								{
									School = FormatForDisplay(q.school),
									ClassOf = FormatForDisplay(q.grad_year),
									Degree = FormatForDisplay(q.degree),
									Major = FormatForDisplay(q.major),
									Minor = FormatForDisplay(q.field),
									Status = string.Empty
								}).OrderByDescending(q => q.ClassOf).ToList();
			// The school's own entry is appended after sorting, so it always comes last whatever
			// its year. It is added only when StudentInfo exists and the user holds one of the
			// four student or alumni roles.
			if (record.StudentInfo != null) {
				var isIncomingStudent = record.HasRole(BaseRoles.IncomingStudent);
				var isCurrentStudent = record.HasRole(BaseRoles.Student);
				var isPastStudent = record.HasRole(BaseRoles.PastStudent);
				var isAlumni = record.HasRole(BaseRoles.Alumni);
				if (isIncomingStudent || isCurrentStudent || isPastStudent || isAlumni) {
					EducationHistory.Add(new EducationInfo
					{
						School = FormatForDisplay(IntegrationManager.SchoolName),
						ClassOf = FormatForDisplay(record.StudentInfo.GradYear),
						DateEnrolled = record.EnrollDate == DateTime.MinValue ? null : record.EnrollDate.ToString("d", CultureInfo.CurrentCulture),
						DateLeft = record.DepartDate == DateTime.MinValue ? null : record.DepartDate.ToString("d", CultureInfo.CurrentCulture),
						Status = RecordPopulator.GetStudentStatus(isIncomingStudent, isCurrentStudent, isAlumni),
						Degree = string.Empty,
						Major = string.Empty,
						Minor = string.Empty
					});
				}
			}
		}

		/// <summary>
		/// Membership tests ignore case, but the priority switches below compare case-sensitively.
		/// A lowercase "home" is therefore accepted and still sorts last.
		/// </summary>
		private static ISet<string> AcceptedAddressTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Home", "Business/College" };

		/// <summary>
		/// "Business" can reach this switch only from the IViewRecord path, where business-flagged
		/// addresses keep their own type names. Any unlisted type returns int.MaxValue.
		/// </summary>
		private static int GetAddressOrderPriority(string typeName)
		{
			switch (typeName)
			{
				case "Home":
					return 1;
				case "Business":
					return 2;
				case "Business/College":
					return 3;
			}
			return int.MaxValue;
		}

		private static ISet<string> AcceptedPhoneTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Home", "Business/College", "Wireless" };

		private static int GetPhoneOrderPriority(string typeName)
		{
			switch (typeName)
			{
				case "Home":
					return 1;
				case "Business/College":
					return 2;
			}
			return int.MaxValue;
		}

		private static ISet<string> AcceptedEmailTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Email", "CC Email" };

		private static int GetEmailOrderPriority(string typeName)
		{
			switch (typeName)
			{
				case "Email":
					return 1;
				case "CC Email":
					return 2;
				case "Web address":
					return 3;
			}
			return int.MaxValue;
		}

		internal DateTime? RevisitLater { get; set; }

		public class ItemInfo
		{
			/// <summary>
			/// Difference marker for one row, set by callers after construction in the same way as
			/// the item-level diff markers.
			/// </summary>
			public FieldDifferenceType Difference { get; set; }
		}

		public class TypeInfo : ItemInfo
		{
			public string Type { get; set; }
		}

		public class AddressInfo : TypeInfo
		{
			public string Address { get; set; }
			public string AddressBlock { get; set; }
			public string City { get; set; }
			public string State { get; set; }
			public string Zip { get; set; }
			public string Region { get; set; }
			public string Country { get; set; }
			public bool IsBusiness { get; set; }
		}

		public class PhoneInfo : TypeInfo
		{
			public string Phone { get; set; }
		}

		public class EmailInfo : TypeInfo
		{
			public string Email { get; set; }
		}

		public class EducationInfo : ItemInfo
		{
			public string School { get; set; }
			public string ClassOf { get; set; }
			public string DateEnrolled { get; set; }
			public string DateLeft { get; set; }
			public string Status { get; set; }
			public string Degree { get; set; }
			public string Major { get; set; }
			public string Minor { get; set; }
			/// <summary>
			/// Joins School, class year, date range, status and a degree line. For example, "North
			/// High", "1999", enrolled "9/1/1995", no leave date, "Alumni" and Major "Math" gives
			/// "North High - Class of 1999 (9/1/1995 to Unknown) - Alumni", then a newline and
			/// "Major: Math".
			/// </summary>
			public string Summary {
				get {
					string classOf = !string.IsNullOrWhiteSpace(this.ClassOf)
						? string.Format(" - Class of {0}", FormatForDisplay(ClassOf))
						: "";
					string status = !string.IsNullOrWhiteSpace(this.Status)
						? string.Format(" - {0}", FormatForDisplay(Status))
						: "";
					string dateRange = "";
					// The range is shown when either date is present, and a missing end becomes
					// "Unknown".
					if (!string.IsNullOrWhiteSpace(DateEnrolled) || !string.IsNullOrWhiteSpace(DateLeft)) {
						dateRange = string.Format(" ({0} to {1})",
							String.IsNullOrWhiteSpace(DateEnrolled) ? "Unknown" : FormatForDisplay(DateEnrolled),
							String.IsNullOrWhiteSpace(DateLeft) ? "Unknown" : FormatForDisplay(DateLeft));
					}
					string degree = FormatForDisplay(Degree);
					if (!String.IsNullOrWhiteSpace(Major)) {
						if (!String.IsNullOrEmpty(degree)) {
							degree += ", ";
						}
						degree += string.Format("Major: {0}", FormatForDisplay(Major));
					}
					if (!String.IsNullOrWhiteSpace(Minor)) {
						if (!String.IsNullOrEmpty(degree)) {
							degree += ", ";
						}
						degree += string.Format("Minor/Field: {0}", FormatForDisplay(Minor));
					}
					// The degree details go on their own line only when at least one of Degree,
					// Major or Minor is non-blank.
					if (!String.IsNullOrEmpty(degree)) {
						degree = Environment.NewLine + degree;
					}
					return string.Format("{0}{1}{2}{3}{4}", FormatForDisplay(School), classOf, dateRange, status, degree);
				}
			}
		}
	}
}
