/*
 * Builds a normalized set of matching values for one person record, grouped by
 * MatchInformationType. Subclasses supply five loaders, one per information class. GetItems calls
 * each needed loader at most once, on demand, and then returns the distinct values of the
 * requested types. The Add helpers trim punctuation, split names on spaces and hyphens, replace
 * diacritics, map words through abbreviation tables from the data scrubbing settings, and keep
 * only letters and digits in phones and zip codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using clBLL.nSync;
using BelraNor.RE7DataObjects;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor
{
	/// <summary>
	/// Subclasses call the protected Add helpers from their Load methods and may override
	/// InitRecord to fetch their data first.
	/// </summary>
	internal abstract class RecordInformation
	{
		protected abstract void LoadBio();
		protected abstract void LoadAddresses();
		protected abstract void LoadPhones();
		protected abstract void LoadEducation();
		protected abstract void LoadOrganizations();

		/// <summary>
		/// These characters are removed only at the ends of a value, so inner apostrophes and dots
		/// are kept.
		/// </summary>
		private static char[] TRIMCHARS = new[] { ' ', '.', ',', '*', '\'', '"', '#', '\t' };
		private static char[] SPLITCHARS = new[] { ' ', '-' };
		private static ISet<string> femaleTitles = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase) { "Ms", "Miss", "Mrs" };
		private static ISet<string> maleTitles = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase) { "Mr" };

		private static IDictionary<string, string> _addressAbbreviations;
		private static IDictionary<string, string> _suffixAbbreviations;
		private static IDictionary<string, string> _titleAbbreviations;

		/// <summary>
		/// Each set is created on first use; values may be strings, Gender values or, for address
		/// blocks, word lists.
		/// </summary>
		public IDictionary<MatchInformationType, ISet<object>> MatchInfo { get; set; }

		/// <summary>
		/// Built on first access and then kept for the life of the process, so later changes to the
		/// settings are not seen. Compass words are added after the settings entries, so they
		/// override settings entries with the same key.
		/// </summary>
		private static IDictionary<string, string> AddressAbbreviations
		{
			get
			{
				if (_addressAbbreviations == null)
				{
					_addressAbbreviations = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
					foreach (Settings.AbbreviationEntry entry in PluginMain.DataScrubbingSettings.AddressAbbreviations)
					{
						// Maps each spelled-out word to its abbreviation, so both forms of a word
						// reduce to the same value.
						_addressAbbreviations[entry.Equivalent] = entry.Abbreviation.Trim(TRIMCHARS);
					}
					_addressAbbreviations["North"] = "N";
					_addressAbbreviations["Northeast"] = "NE";
					_addressAbbreviations["East"] = "E";
					_addressAbbreviations["Southeast"] = "SE";
					_addressAbbreviations["South"] = "S";
					_addressAbbreviations["Southwest"] = "SW";
					_addressAbbreviations["West"] = "W";
					_addressAbbreviations["Northwest"] = "NW";
				}
				return _addressAbbreviations;
			}
		}

		private static IDictionary<string, string> SuffixAbbreviations
		{
			get
			{
				if (_suffixAbbreviations == null)
				{
					_suffixAbbreviations = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
					foreach (Settings.AbbreviationEntry entry in PluginMain.DataScrubbingSettings.SuffixAbbreviations)
					{
						_suffixAbbreviations[entry.Equivalent] = entry.Abbreviation.Trim(TRIMCHARS);
					}
				}
				return _suffixAbbreviations;
			}
		}

		private static IDictionary<string, string> TitleAbbreviations
		{
			get
			{
				if (_titleAbbreviations == null)
				{
					_titleAbbreviations = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
					foreach (Settings.AbbreviationEntry entry in PluginMain.DataScrubbingSettings.TitleAbbreviations)
					{
						_titleAbbreviations[entry.Equivalent] = entry.Abbreviation.Trim(TRIMCHARS);
					}
				}
				return _titleAbbreviations;
			}
		}

		private bool bioLoaded;
		private bool addressesLoaded;
		private bool phonesLoaded;
		private bool educationLoaded;
		private bool organizationsLoaded;

		public RecordInformation()
		{
			this.MatchInfo = new Dictionary<MatchInformationType, ISet<object>>();
		}

		protected void AddMatchInfo(MatchInformationType type, string info)
		{
			if (!string.IsNullOrWhiteSpace(info))
			{
				AddMatchInfoToCollection(type, info.Trim(TRIMCHARS));
			}
		}

		protected void AddNameInfo(MatchInformationType nameType, string nameInfo)
		{
			if (!String.IsNullOrWhiteSpace(nameInfo))
			{
				foreach (string name in nameInfo.Split(SPLITCHARS))
				{
					string namePart = name.Trim(TRIMCHARS);
					if (namePart.Length >= 1)
					{
						this.AddMatchInfoToCollection(nameType, CodeTableServer.ReplaceDiacritics(namePart));
					}
				}
			}
		}

		/// <summary>
		/// Single letters become initials: the first non-empty part becomes FirstInitial and any
		/// later one becomes MiddleInitial. Example: "J. Robert" gives FirstInitial "J" and
		/// FirstName "Robert"; "Robert J" gives FirstName "Robert" and MiddleInitial "J".
		/// </summary>
		protected void AddFirstNameInfo(string firstNameInfo)
		{
			if (!String.IsNullOrWhiteSpace(firstNameInfo))
			{
				int index = 0;
				foreach (string name in firstNameInfo.Split(SPLITCHARS))
				{
					var firstName = name.Trim(TRIMCHARS);
					if (firstName.Length >= 1)
					{
						if (firstName.Length == 1)
						{
							this.AddMatchInfoToCollection(index == 0 ? MatchInformationType.FirstInitial : MatchInformationType.MiddleInitial, CodeTableServer.ReplaceDiacritics(firstName));
						}
						else
						{
							this.AddMatchInfoToCollection(MatchInformationType.FirstName, CodeTableServer.ReplaceDiacritics(firstName));
						}
						++index;
					}
				}
			}
		}

		/// <summary>
		/// The middle name is skipped when it equals the maiden name, ignoring case, so the same
		/// name is not stored as both.
		/// </summary>
		protected void AddMiddleNameInfo(string middleNameInfo, string maidenNameInfo)
		{
			if (!String.IsNullOrWhiteSpace(middleNameInfo))
			{
				if (String.IsNullOrWhiteSpace(maidenNameInfo) || !middleNameInfo.Equals(maidenNameInfo, StringComparison.CurrentCultureIgnoreCase))
				{
					foreach (string name in middleNameInfo.Split(SPLITCHARS))
					{
						string namePart = name.Trim(TRIMCHARS);
						if (namePart.Length >= 1)
						{
							this.AddMatchInfoToCollection(MatchInformationType.MiddleName, CodeTableServer.ReplaceDiacritics(namePart));
						}
					}
				}
			}
		}

		protected void AddSuffixInfo(string suffixInfo)
		{
			if (!String.IsNullOrWhiteSpace(suffixInfo))
			{
				this.AddMatchInfoToCollection(MatchInformationType.Suffix, ScrubSuffix(suffixInfo.Trim(TRIMCHARS)));
			}
		}

		/// <summary>
		/// The whole block becomes one item: a list of scrubbed words. Example: "100 North Main"
		/// gives ["100", "N", "Main"]. A HashSet compares lists by reference, so equal blocks from
		/// two addresses are both kept.
		/// </summary>
		protected void AddAddressBlockInfo(string address)
		{
			if (!string.IsNullOrWhiteSpace(address))
			{
				var words = (from q in address.Trim(TRIMCHARS).Split(SPLITCHARS) select ScrubAddressWord(q.Trim(TRIMCHARS))).ToList();
				if (words.Count > 0)
				{
					this.AddMatchInfoToCollection(MatchInformationType.AddressBlock, words);
				}
			}
		}

		protected void AddPhoneInfo(string phoneNumber)
		{
			this.AddPhoneOrZipInfo(MatchInformationType.PhoneNumber, phoneNumber);
		}

		protected void AddZipInfo(string zipCode)
		{
			this.AddPhoneOrZipInfo(MatchInformationType.ZipCode, zipCode);
		}

		/// <summary>
		/// Example: "(555) 123-4567" becomes "5551234567". Results of two characters or fewer, such
		/// as "K1", are dropped.
		/// </summary>
		private void AddPhoneOrZipInfo(MatchInformationType type, string phoneOrZipInfo)
		{
			if (!String.IsNullOrWhiteSpace(phoneOrZipInfo))
			{
				string scrubbedInfo = new string((from c in phoneOrZipInfo where Char.IsDigit(c) || Char.IsLetter(c) select c).ToArray());
				if (scrubbedInfo.Length > 2)
				{
					this.AddMatchInfoToCollection(type, scrubbedInfo);
				}
			}
		}

		/// <summary>
		/// Stores the full address as given, with no trimming or case change, and also the part
		/// before "@" as a separate type.
		/// </summary>
		protected void AddEmailInfo(string emailInfo)
		{
			if (!String.IsNullOrWhiteSpace(emailInfo))
			{
				this.AddMatchInfoToCollection(MatchInformationType.EmailAddress, emailInfo);
				int atPosition = emailInfo.IndexOf("@", StringComparison.Ordinal);
				if (atPosition >= 0)
				{
					this.AddMatchInfoToCollection(MatchInformationType.EmailFirstPart, emailInfo.Substring(0, atPosition));
				}
			}
		}

		protected void AddWebsiteInfo(string websiteInfo)
		{
			if (!String.IsNullOrWhiteSpace(websiteInfo))
			{
				this.AddMatchInfoToCollection(MatchInformationType.WebSite, websiteInfo);
			}
		}

		protected void AddGenderInfo(UserExtendedSync user)
		{
			var gender = user.GetGender();
			if (gender != Gender.Unknown)
			{
				this.AddMatchInfoToCollection(MatchInformationType.Gender, gender);
			}
			else
			{
				AddGenderFromTitle(user.prefix);
			}
		}

		protected void AddGenderInfo(IViewRecord record)
		{
			var gender = record.Gender;
			if (gender != Gender.Unknown)
			{
				this.AddMatchInfoToCollection(MatchInformationType.Gender, gender);
			}
			else
			{
				AddGenderFromTitle(record.Title1);
			}
		}

		/// <summary>
		/// The title is first mapped through the title abbreviations, so a settings entry that maps
		/// a word to "Mr" makes that word count as male. Titles in neither set add no gender.
		/// </summary>
		private void AddGenderFromTitle(string title)
		{
			if (!String.IsNullOrWhiteSpace(title))
			{
				title = ScrubTitle(title.Trim(TRIMCHARS));
				if (femaleTitles.Contains(title))
				{
					this.AddMatchInfoToCollection(MatchInformationType.Gender, Gender.Female);
				}
				else if (maleTitles.Contains(title))
				{
					this.AddMatchInfoToCollection(MatchInformationType.Gender, Gender.Male);
				}
			}
		}

		protected void AddBirthDateInfo(string birthDate)
		{
			if (!string.IsNullOrEmpty(birthDate))
			{
				this.AddMatchInfoToCollection(MatchInformationType.BirthDate, birthDate);
			}
		}

		/// <summary>
		/// Works as a set per type, so repeat values of the same type are stored once.
		/// </summary>
		private void AddMatchInfoToCollection(MatchInformationType type, object info)
		{
			if (!this.MatchInfo.ContainsKey(type))
			{
				this.MatchInfo[type] = new HashSet<object>();
			}
			this.MatchInfo[type].Add(info);
		}

		/// <summary>
		/// Each information class is loaded at most once per instance across all calls. The result
		/// merges the requested types, so a value found under both FirstName and Nickname appears
		/// only once and its type is not reported.
		/// </summary>
		public IList<object> GetItems(MatchCriteria criteria)
		{
			foreach (MatchInformationType matchInfoType in criteria.MatchTypes)
			{
				switch (MatchDefinitions.InformationClasses[matchInfoType])
				{
					case MatchInformationClass.Bio:
						if (!bioLoaded)
						{
							this.InitRecord();
							this.LoadBio();
							bioLoaded = true;
						}
						break;
					case MatchInformationClass.Address:
						if (!addressesLoaded)
						{
							this.InitRecord();
							this.LoadAddresses();
							addressesLoaded = true;
						}
						break;
					case MatchInformationClass.PhoneOrEmail:
						if (!phonesLoaded)
						{
							this.InitRecord();
							this.LoadPhones();
							phonesLoaded = true;
						}
						break;
					case MatchInformationClass.Education:
						if (!educationLoaded)
						{
							this.InitRecord();
							this.LoadEducation();
							educationLoaded = true;
						}
						break;
					case MatchInformationClass.Organization:
						if (!organizationsLoaded)
						{
							this.InitRecord();
							this.LoadOrganizations();
							organizationsLoaded = true;
						}
						break;
				}
			}
			return this.MatchInfo.Where(q => criteria.MatchTypes.Contains(q.Key)).SelectMany(q => q.Value).Distinct().ToList();
		}

		protected virtual void InitRecord()
		{
		}

		/// <summary>
		/// Lets a loader that fills several classes at once mark the others, as the
		/// address-and-phone loader in RERecordInformation does.
		/// </summary>
		protected void SetLoaded(MatchInformationClass c, bool loaded = true)
		{
			switch (c)
			{
				case MatchInformationClass.Bio:
					bioLoaded = loaded;
					break;
				case MatchInformationClass.Address:
					addressesLoaded = loaded;
					break;
				case MatchInformationClass.PhoneOrEmail:
					phonesLoaded = loaded;
					break;
				case MatchInformationClass.Organization:
					organizationsLoaded = loaded;
					break;
				case MatchInformationClass.Education:
					educationLoaded = loaded;
					break;
			}
		}

		/// <summary>
		/// Words with no abbreviation entry are returned unchanged; the same applies to titles and
		/// suffixes below.
		/// </summary>
		private static string ScrubAddressWord(string s)
		{
			string scrubbedWord;
			if (!AddressAbbreviations.TryGetValue(s, out scrubbedWord))
			{
				return s;
			}
			return scrubbedWord;
		}

		private static string ScrubTitle(string s)
		{
			string scrubbedWord;
			if (!TitleAbbreviations.TryGetValue(s, out scrubbedWord))
			{
				return s;
			}
			return scrubbedWord;
		}

		private static string ScrubSuffix(string s)
		{
			string scrubbedWord;
			if (!SuffixAbbreviations.TryGetValue(s, out scrubbedWord))
			{
				return s;
			}
			return scrubbedWord;
		}
	}
}
