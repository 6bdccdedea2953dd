/*
 * Supplies RecordInformation with match data read from an IViewRecord. The record is either given
 * directly or fetched once by id from a RecordCache when a load first needs it. Addresses and
 * phones are read in one pass and both are marked loaded together.
 */
using System;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor
{
	internal class RERecordInformation : RecordInformation
	{
		private int id;
		private IViewRecord record;
		private bool recordLoaded;
		private RecordCache recordCache;

		/// <summary>
		/// Eager form: the record is already available, so InitRecord never touches the cache,
		/// which stays null.
		/// </summary>
		public RERecordInformation(IViewRecord record)
		{
			id = record.ID;
			this.record = record;
			recordLoaded = true;
		}

		/// <summary>
		/// Lazy form: the record is fetched from recordCache on the first InitRecord call.
		/// </summary>
		public RERecordInformation(RecordCache recordCache, int recordID)
		{
			id = recordID;
			this.recordCache = recordCache;
		}

		protected override void InitRecord()
		{
			if (!recordLoaded)
			{
				record = recordCache.GetRecordById(id);
				recordLoaded = true;
			}
		}

		/// <summary>
		/// For cache-backed instances, makes the next InitRecord fetch again. It does not clear
		/// MatchInfo or the base loaded flags, so only classes not yet loaded read the new record.
		/// </summary>
		public void RefreshRecord()
		{
			if (recordCache != null)
			{
				recordLoaded = false;
			}
		}

		protected override void LoadBio()
		{
			string maidenName = record.MaidenName;
			this.AddFirstNameInfo(record.FirstName);
			this.AddNameInfo(MatchInformationType.Nickname, record.NickName);
			// The maiden name is passed in so that a middle name equal to it is not also stored as
			// a middle name.
			this.AddMiddleNameInfo(record.MiddleName, maidenName);
			this.AddNameInfo(MatchInformationType.LastName, record.LastName);
			this.AddNameInfo(MatchInformationType.MaidenName, maidenName);
			this.AddSuffixInfo(record.Suffix1);
			this.AddBirthDateInfo(record.DateOfBirth);
			this.AddGenderInfo(record);
		}

		protected override void LoadAddresses()
		{
			LoadAddressesAndPhones();
		}

		protected override void LoadPhones()
		{
			LoadAddressesAndPhones();
		}

		/// <summary>
		/// Serves both LoadAddresses and LoadPhones. It marks both classes loaded so that GetItems,
		/// when criteria need both, reads the record only once.
		/// </summary>
		private void LoadAddressesAndPhones()
		{
			foreach (IViewAddress address in record.Addresses)
			{
				this.AddAddressBlockInfo(address.Block);
				this.AddZipInfo(address.Zipcode);
				this.AddMatchInfo(MatchInformationType.City, address.City);
			}
			foreach (IViewPhone phone in record.Phones)
			{
				if (!phone.Inactive)
				{
					string number = phone.Number;
					if (!string.IsNullOrWhiteSpace(number))
					{
						// Phone entries may hold email or web text: a value with "@" is stored
						// only as an email.
						if (number.IndexOf("@", StringComparison.Ordinal) >= 0)
						{
							this.AddEmailInfo(phone.Number);
						}
						else
						{
							// A dotted value without "@" is stored both as a website and as a
							// phone, and the phone path keeps only its letters and digits.
							if (number.IndexOf(".", StringComparison.Ordinal) >= 0)
							{
								this.AddWebsiteInfo(phone.Number);
							}
							this.AddPhoneInfo(phone.Number);
						}
					}
				}
			}
			this.SetLoaded(MatchInformationClass.Address);
			this.SetLoaded(MatchInformationClass.PhoneOrEmail);
		}

		protected override void LoadEducation()
		{
			// Education and organization lists may be null on the record, unlike addresses and
			// phones, which are read without a check.
			if (record.EducationRelations != null)
			{
				foreach (IViewEducationRelation relation in record.EducationRelations)
				{
					this.AddMatchInfo(MatchInformationType.School, relation.School);
					this.AddMatchInfo(MatchInformationType.GraduatingClass, relation.ClassOf);
				}
			}
		}

		protected override void LoadOrganizations()
		{
			if (record.OrganizationRelations != null)
			{
				foreach (IViewOrganizationRelation relation in record.OrganizationRelations)
				{
					this.AddMatchInfo(MatchInformationType.JobTitle, relation.Position);
					this.AddMatchInfo(MatchInformationType.Organization, relation.OrganizationName);
				}
			}
		}
	}
}
