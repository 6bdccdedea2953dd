/*
 * Supplies RecordInformation with match data taken from a synced UserExtendedSync. Each loader
 * reads one group of the user's lists and fields, and GetItems in the base class decides when each
 * loader runs. Unlike the view-record loader, it also adds the spouse's last name and reads email
 * and website from dedicated fields.
 */
using System;
using System.Globalization;
using System.Linq;
using clBLL.nSync;
using clBLL.nUserManagement;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor
{
	internal class WHRecordInformation : RecordInformation
	{
		private UserExtendedSync user;

		public WHRecordInformation(UserExtendedSync user)
		{
			this.user = user;
		}

		protected override void LoadBio()
		{
			this.AddFirstNameInfo(user.firstname);
			this.AddNameInfo(MatchInformationType.Nickname, user.nickname);
			this.AddMiddleNameInfo(user.middlename, user.maidenname);
			this.AddNameInfo(MatchInformationType.LastName, user.lastname);
			this.AddNameInfo(MatchInformationType.MaidenName, user.maidenname);
			this.AddSuffixInfo(user.suffix);
			// A dob of DateTime.MinValue means no birth date. Other dates are written as the
			// current culture's short date, so whether they match depends on both sides using that
			// same format.
			string birthDate = user.dob != DateTime.MinValue ? user.dob.ToString("d", CultureInfo.CurrentCulture) : null;
			this.AddBirthDateInfo(birthDate);
			this.AddGenderInfo(user);

			RelationshipSync spouse = user.RelationshipList.Where(q => q.IsSpouse()).FirstOrDefault();
			if (spouse != null)
			{
				// The spouse's last name is added as another LastName value, so the user can match
				// under either surname.
				this.AddNameInfo(MatchInformationType.LastName, spouse.Lastname);
			}
		}

		protected override void LoadAddresses()
		{
			foreach (AddressExtended address in user.AddressList)
			{
				this.AddAddressBlockInfo(AddressFormatter.BuildAddressBlock(address));
				this.AddZipInfo(address.zip);
				this.AddMatchInfo(MatchInformationType.City, address.city);
			}
		}

		protected override void LoadPhones()
		{
			// All phone entries are used, with no inactive filter.
			foreach (Phone phone in user.PhoneList)
			{
				this.AddPhoneInfo(phone.phone_number);
			}
			// Both email fields go through AddEmailInfo, so each also adds its part before "@".
			this.AddEmailInfo(user.email);
			this.AddEmailInfo(user.cc_email);
			this.AddWebsiteInfo(user.personal_web);
		}

		protected override void LoadEducation()
		{
			foreach (Education education in user.EducationList)
			{
				this.AddMatchInfo(MatchInformationType.School, education.school);
				this.AddMatchInfo(MatchInformationType.GraduatingClass, education.grad_year);
			}
		}

		protected override void LoadOrganizations()
		{
			foreach (Occupation occupation in user.OccupationList)
			{
				this.AddMatchInfo(MatchInformationType.JobTitle, occupation.job_title);
				this.AddMatchInfo(MatchInformationType.Organization, occupation.business_name);
			}
		}
	}
}
