/*
 * Builds normalized match values for one person and stores them in MatchInfo as one set of
 * distinct values per MatchInformationType. The abstract RecordInformation holds the normalizing
 * helpers: trimming, splitting on space and hyphen, diacritic replacement, and abbreviation
 * lookups built from the data-scrubbing settings. Its GetItems loads only the information classes
 * a MatchCriteria needs, then returns their values. RERecordInformation reads an IViewRecord,
 * either given directly or fetched from a RecordCache when first needed. WHRecordInformation reads
 * a UserExtendedSync. Per-instance flags stop a class from being loaded twice unless SetLoaded
 * clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelraNor.RE7DataObjects;
using BelraNor.RE7DataObjects.Contracts;
using BelraNor.Settings;

namespace BelraNor
{
    abstract class RecordInformation
    {
        /// <summary>
        /// Stripped from both ends of every value, so "'St.'" becomes "St".
        /// </summary>
        private static char[] TRIMCHARS = new char[] { ' ', '.', ',', '*', '\'', '"', '#', '\t' };
        /// <summary>
        /// Names and addresses split on space and hyphen, so "Smith-Jones" yields "Smith" and
        /// "Jones".
        /// </summary>
        private static char[] SPLITCHARS = new char[] { ' ', '-' };

        /// <summary>
        /// One set per type, so repeated values collapse. Items can be strings, Gender values, or
        /// List&lt;string&gt; address blocks.
        /// </summary>
        public IDictionary<MatchInformationType, ISet<object>> MatchInfo { get; set; }

        private static IDictionary<string, string> _addressAbbreviations;
        private static IDictionary<string, string> _suffixAbbreviations;
        private static IDictionary<string, string> _titleAbbreviations;

        private static IDictionary<string, string> AddressAbbreviations
        {
            get
            {
                // Built once on first use and kept in a static field, so later changes to the
                // scrubbing settings are not seen. Keys are the full words and values are the
                // trimmed abbreviations, both matched case-insensitively; a repeated Equivalent
                // keeps the last entry.
                if (_addressAbbreviations == null)
                {
                    _addressAbbreviations = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
                    foreach (var aa in PluginMain.DataScrubbingSettings.AddressAbbreviations)
                    {
                        _addressAbbreviations[aa.Equivalent] = aa.Abbreviation.Trim(TRIMCHARS);
                    }
                    //These ones aren't user-configurable
                    _addressAbbreviations["North"] = "N";
                    // The compass words are written after the configured entries, so they override
                    // a configured entry with the same key.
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
                // Same lazy, build-once pattern as the address map, without fixed extra entries.
                if (_suffixAbbreviations == null)
                {
                    _suffixAbbreviations = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
                    foreach (var aa in PluginMain.DataScrubbingSettings.SuffixAbbreviations)
                    {
                        _suffixAbbreviations[aa.Equivalent] = aa.Abbreviation.Trim(TRIMCHARS);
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
                    // Lookups made by ScrubTitle pass through this map before the gender title
                    // sets are checked.
                    _titleAbbreviations = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
                    foreach (var aa in PluginMain.DataScrubbingSettings.TitleAbbreviations)
                    {
                        _titleAbbreviations[aa.Equivalent] = aa.Abbreviation.Trim(TRIMCHARS);
                    }
                }
                return _titleAbbreviations;
            }
        }

        public RecordInformation()
        {
            // Starts empty; sets are created per type as values arrive.
            MatchInfo = new Dictionary<MatchInformationType, ISet<object>>();
        }

        /// <summary>
        /// Adds a single trimmed value. It is not split and diacritics are not replaced, and null
        /// or whitespace input adds nothing.
        /// </summary>
        protected void AddMatchInfo(MatchInformationType type, string info)
        {
            if (!String.IsNullOrWhiteSpace(info))
            {
                AddMatchInfoToCollection(type, info.Trim(TRIMCHARS));
            }
        }

        /// <summary>
        /// Each part is trimmed and has diacritics replaced, and parts that come out empty are
        /// dropped. Example: " Mary-Ann " gives "Mary" and "Ann" under nameType.
        /// </summary>
        protected void AddNameInfo(MatchInformationType nameType, string nameInfo)
        {
            if (!String.IsNullOrWhiteSpace(nameInfo))
            {
                foreach (var namePart in nameInfo.Split(SPLITCHARS))
                {
                    var trimmedPart = namePart.Trim(TRIMCHARS);
                    if (trimmedPart.Length >= 1)
                    {
                        AddMatchInfoToCollection(nameType, CodeTableServer.ReplaceDiacritics(trimmedPart));
                    }
                }
            }
        }

        /// <summary>
        /// Parts of one character are stored as initials. A lone first part goes to
        /// FirstNameInitial and later ones to FirstNameInitialSecondPart. Example: "J. Robert"
        /// gives initial "J" and first name "Robert"; "Robert J" gives first name "Robert" and
        /// second-part initial "J".
        /// </summary>
        protected void AddFirstNameInfo(string firstNameInfo)
        {
            if (!String.IsNullOrWhiteSpace(firstNameInfo))
            {
                var numFirsts = 0;
                foreach (var firstNamePart in firstNameInfo.Split(SPLITCHARS))
                {
                    var trimmedPart = firstNamePart.Trim(TRIMCHARS);
                    if (trimmedPart.Length >= 1)
                    {
                        if (trimmedPart.Length == 1)
                        {
                            AddMatchInfoToCollection(numFirsts == 0 ? MatchInformationType.FirstNameInitial : MatchInformationType.FirstNameInitialSecondPart, CodeTableServer.ReplaceDiacritics(trimmedPart));
                        }
                        else
                        {
                            AddMatchInfoToCollection(MatchInformationType.FirstName, CodeTableServer.ReplaceDiacritics(trimmedPart));
                        }
                        // Counts every kept part, full names included, so only a leading initial
                        // is treated as the first initial.
                        numFirsts++;
                    }
                }
            }
        }

        protected void AddMiddleNameInfo(string middleNameInfo, string maidenNameInfo)
        {
		    // The middle name is skipped when it equals the maiden name, ignoring case, so such a
		    // value is recorded only as MaidenName.
		    if (!String.IsNullOrWhiteSpace(middleNameInfo) && (String.IsNullOrWhiteSpace(maidenNameInfo) || !middleNameInfo.Equals(maidenNameInfo, StringComparison.CurrentCultureIgnoreCase)))
		    {
		        foreach (var middleNamePart in middleNameInfo.Split(SPLITCHARS))
		        {
		            var trimmedPart = middleNamePart.Trim(TRIMCHARS);
		            if (trimmedPart.Length >= 1)
		            {
		                AddMatchInfoToCollection(MatchInformationType.MiddleName, CodeTableServer.ReplaceDiacritics(trimmedPart));
		            }
		        }
            }
        }

        protected void AddSuffixInfo(string suffixInfo)
        {
            if (!String.IsNullOrWhiteSpace(suffixInfo))
            {
                // The trimmed suffix is replaced by its configured abbreviation when one exists,
                // and otherwise kept as is.
                AddMatchInfoToCollection(MatchInformationType.Suffix, ScrubSuffix(suffixInfo.Trim(TRIMCHARS)));
            }
        }

        protected void AddAddressBlockInfo(string address)
        {
            if (!String.IsNullOrWhiteSpace(address))
            {
                // The whole block is trimmed and split, and each word is trimmed and abbreviated,
                // so "North Main St." becomes "N", "Main" plus the mapped or trimmed street word.
                // Empty words from doubled separators stay in the list as empty strings.
                var addressParts = address.Trim(TRIMCHARS).Split(SPLITCHARS).Select(q => ScrubAddressWord(q.Trim(TRIMCHARS))).ToList();
                if (addressParts.Count > 0)
                {
                    // The list is stored as one item; in the set it is compared by reference, not
                    // by content.
                    AddMatchInfoToCollection(MatchInformationType.AddressBlock, addressParts);
                }
            }
        }

        protected void AddPhoneInfo(string phoneNumber)
        {
            AddPhoneOrZipInfo(MatchInformationType.PhoneNumber, phoneNumber);
        }

        protected void AddZipInfo(string zipCode)
        {
            AddPhoneOrZipInfo(MatchInformationType.ZipCode, zipCode);
        }

        private void AddPhoneOrZipInfo(MatchInformationType type, string phoneOrZipInfo)
        {
            if (!String.IsNullOrWhiteSpace(phoneOrZipInfo))
            {
                // Keeps only letters and digits, so "(555) 123-4567" becomes "5551234567". A
                // result of two characters or fewer is dropped.
                var infoToAdd = new string(phoneOrZipInfo.Where(c => Char.IsDigit(c) || Char.IsLetter(c)).ToArray());
                if (infoToAdd.Length > 2)
                {
                    AddMatchInfoToCollection(type, infoToAdd);
                }
            }
        }

        protected void AddEmailInfo(string emailInfo)
        {
            if (!String.IsNullOrWhiteSpace(emailInfo))
            {
                // The full value is stored untrimmed with its case kept, and the text before the
                // first '@' is added as EmailFirstPart.
                AddMatchInfoToCollection(MatchInformationType.EmailAddress, emailInfo);
                var indexOfAt = emailInfo.IndexOf("@", StringComparison.Ordinal);
                if (indexOfAt >= 0)
                {
                    AddMatchInfoToCollection(MatchInformationType.EmailFirstPart, emailInfo.Substring(0, indexOfAt));
                }
            }
        }

        protected void AddWebsiteInfo(string websiteInfo)
        {
            if (!String.IsNullOrWhiteSpace(websiteInfo))
            {
                AddMatchInfoToCollection(MatchInformationType.WebSite, websiteInfo);
            }
        }

        protected void AddGenderInfo(clBLL.nSync.UserExtendedSync user)
        {
            // An explicit gender is used when known; otherwise the prefix title is tried.
            var g = user.GetGender();
            if (g != Gender.Unknown)
            {
                AddMatchInfoToCollection(MatchInformationType.Gender, g);
            }
            else
            {
                AddGenderFromTitle(user.prefix);
            }
        }

        protected void AddGenderInfo(IViewRecord record)
        {
            var g = record.Gender;
            if (g != Gender.Unknown)
            {
                AddMatchInfoToCollection(MatchInformationType.Gender, g);
            }
            else
            {
                AddGenderFromTitle(record.Title1);
            }
        }

        /// <summary>
        /// The title is trimmed, mapped through the title abbreviations, then checked against fixed
        /// case-insensitive sets. Example: "Mrs." becomes "Mrs" and adds Female unless a configured
        /// abbreviation remaps it. Unrecognised titles add nothing.
        /// </summary>
        private void AddGenderFromTitle(string title)
        {
            if (!String.IsNullOrWhiteSpace(title))
            {
                title = ScrubTitle(title.Trim(TRIMCHARS));
                if (femaleTitles.Contains(title))
                {
                    AddMatchInfoToCollection(MatchInformationType.Gender, Gender.Female);
                }
                else if (maleTitles.Contains(title))
                {
                    AddMatchInfoToCollection(MatchInformationType.Gender, Gender.Male);
                }
            }
        }

        protected void AddBirthDateInfo(string birthDate)
        {
            // Unlike the other helpers, this checks only for null or empty and stores the value as
            // given, without trimming.
            if (!String.IsNullOrEmpty(birthDate))
            {
                AddMatchInfoToCollection(MatchInformationType.BirthDate, birthDate);
            }
        }

        private void AddMatchInfoToCollection(MatchInformationType type, object info)
        {
            if (!MatchInfo.ContainsKey(type))
            {
                // Creates the set for a type on first use.
                MatchInfo[type] = new HashSet<Object>();
            }
            MatchInfo[type].Add(info);
        }

        /// <summary>
        /// Each requested type is mapped to its information class, and the class is loaded once:
        /// InitRecord runs first so a subclass can fetch its data, then the loader runs and the
        /// flag is set. The result is the distinct values of all requested types merged into one
        /// list.
        /// </summary>
        public IList<object> GetItems(MatchCriteria criteria)
        {
            foreach (var type in criteria.MatchTypes)
            {
                var infoClass = MatchDefinitions.InformationClasses[type];
                switch (infoClass)
                {
                    case MatchInformationClass.Bio:
                        if (!bioLoaded)
                        {
                            InitRecord();
                            LoadBio();
                            bioLoaded = true;
                        }
                        break;
                    case MatchInformationClass.Address:
                        if (!addressesLoaded)
                        {
                            InitRecord();
                            LoadAddresses();
                            addressesLoaded = true;
                        }
                        break;
                    case MatchInformationClass.PhoneOrEmail:
                        if (!phonesLoaded)
                        {
                            InitRecord();
                            LoadPhones();
                            phonesLoaded = true;
                        }
                        break;
                    case MatchInformationClass.Education:
                        if (!educationLoaded)
                        {
                            InitRecord();
                            LoadEducation();
                            educationLoaded = true;
                        }
                        break;
                    case MatchInformationClass.Organization:
                        if (!organizationsLoaded)
                        {
                            InitRecord();
                            LoadOrganizations();
                            organizationsLoaded = true;
                        }
                        break;
                }
            }
            // Values of different types are merged, and Distinct uses default equality, so equal
            // strings under two types appear once.
            return MatchInfo.Where(q => criteria.MatchTypes.Contains(q.Key)).SelectMany(q => q.Value).Distinct().ToList();
        }

        /// <summary>
        /// No-op by default; RERecordInformation overrides it to fetch its record on demand.
        /// </summary>
        protected virtual void InitRecord() { }

        protected abstract void LoadBio();
        protected abstract void LoadAddresses();
        protected abstract void LoadPhones();
        protected abstract void LoadEducation();
        protected abstract void LoadOrganizations();

        /// <summary>
        /// Lets a loader mark other classes as loaded, as the combined address and phone loader
        /// does. Passing false makes GetItems load again, adding into the existing sets.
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

        private bool bioLoaded;
        private bool addressesLoaded;
        private bool phonesLoaded;
        private bool educationLoaded;
        private bool organizationsLoaded;

        /// <summary>
        /// Compared after scrubbing and ignoring case; any title outside both sets yields no
        /// gender.
        /// </summary>
        private static ISet<string> femaleTitles = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase) { "Ms", "Miss", "Mrs" };
        private static ISet<string> maleTitles = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase) { "Mr" };

        /// <summary>
        /// Returns the configured abbreviation, or the word unchanged, so "North" becomes "N" and
        /// "Main" stays "Main".
        /// </summary>
        private static string ScrubAddressWord(string s)
        {
		    string n;
            return AddressAbbreviations.TryGetValue(s, out n) ? n : s;
        }

        private static string ScrubTitle(string s)
        {
		    string n;
            return TitleAbbreviations.TryGetValue(s, out n) ? n : s;
        }

        private static string ScrubSuffix(string s)
        {
		    string n;
            return SuffixAbbreviations.TryGetValue(s, out n) ? n : s;
        }
    }

    /// <summary>
    /// Reads match data from an IViewRecord, which is either supplied up front or fetched from a
    /// RecordCache by id the first time a class is loaded.
    /// </summary>
    class RERecordInformation : RecordInformation
    {
        private int id;
        private IViewRecord record;
        private bool recordLoaded;
        private RecordCache recordCache;

        public RERecordInformation(IViewRecord record)
            : base()
        {
            this.id = record.ID;
            this.record = record;
            // A supplied record counts as loaded, so InitRecord never consults the cache for it.
            this.recordLoaded = true;
        }

        public RERecordInformation(RecordCache recordCache, int recordID)
            : base()
        {
            this.id = recordID;
            this.recordCache = recordCache;
        }

        protected override void InitRecord()
        {
            // Fetches from the cache only once, until RefreshRecord clears the flag.
            if (!recordLoaded)
            {
                record = recordCache.GetRecordById(id);
                recordLoaded = true;
            }
        }
        
        /// <summary>
        /// The next InitRecord fetches the record again. MatchInfo and the class flags are left as
        /// they are, so only classes not yet loaded read the new record.
        /// </summary>
        public void RefreshRecord()
        {
            recordLoaded = false;
        }

        protected override void LoadBio()
        {
            // Read once and used both to filter the middle name and as the maiden name itself.
            String maidenName = record.MaidenName;
            AddFirstNameInfo(record.FirstName);
            AddNameInfo(MatchInformationType.Nickname, record.NickName);
            AddMiddleNameInfo(record.MiddleName, maidenName);
            AddNameInfo(MatchInformationType.LastName, record.LastName);
            AddNameInfo(MatchInformationType.MaidenName, maidenName);
            AddSuffixInfo(record.Suffix1);
            AddBirthDateInfo(record.DateOfBirth);
            AddGenderInfo(record);
        }

        /// <summary>
        /// Addresses and phones share one loader, which marks both classes as loaded.
        /// </summary>
        protected override void LoadAddresses()
        {
            LoadAddressesAndPhones();
        }

        protected override void LoadPhones()
        {
            LoadAddressesAndPhones();
        }

        private void LoadAddressesAndPhones()
        {
            foreach (var a in record.Addresses)
            {
                AddAddressBlockInfo(a.Block);
                AddZipInfo(a.Zipcode);
                AddMatchInfo(MatchInformationType.City, a.City);
            }
            // The phone list also carries emails and websites: a value containing '@' is an email;
            // otherwise a value containing '.' is also added as a website. In both non-email cases
            // the value is added as a phone. Inactive entries are skipped.
            foreach (var p in record.Phones)
            {
                if (!p.Inactive)
                {
                    var number = p.Number;
                    if (!String.IsNullOrWhiteSpace(number))
                    {
                        if (number.IndexOf("@", StringComparison.Ordinal) >= 0)
                        {
                            AddEmailInfo(p.Number);
                        }
                        else
                        {
                            if (number.IndexOf(".", StringComparison.Ordinal) >= 0)
                            {
                                AddWebsiteInfo(p.Number);
                            }
                            AddPhoneInfo(p.Number);
                        }
                    }
                }
            }
            // Marks both classes so that GetItems does not run this combined loader a second time.
            SetLoaded(MatchInformationClass.Address);
            SetLoaded(MatchInformationClass.PhoneOrEmail);
        }

        protected override void LoadEducation()
        {
            // A null relation list adds nothing instead of failing.
            if (record.EducationRelations != null)
            {
                foreach (var er in record.EducationRelations)
                {
                    AddMatchInfo(MatchInformationType.School, er.School);
                    AddMatchInfo(MatchInformationType.GraduatingClass, er.ClassOf);
                }
            }
        }

        protected override void LoadOrganizations()
        {
            if (record.OrganizationRelations != null)
            {
                foreach (var or in record.OrganizationRelations)
                {
                    AddMatchInfo(MatchInformationType.JobTitle, or.Position);
                    AddMatchInfo(MatchInformationType.Organization, or.OrganizationName);
                }
            }
        }
    }

    /// <summary>
    /// Reads match data straight from a UserExtendedSync held by the instance. It keeps the default
    /// no-op InitRecord, so nothing is fetched lazily.
    /// </summary>
    class WHRecordInformation : RecordInformation
    {
        private clBLL.nSync.UserExtendedSync user;

        public WHRecordInformation(clBLL.nSync.UserExtendedSync user)
            : base()
        {
            this.user = user;
        }

        protected override void LoadBio()
        {
            AddFirstNameInfo(user.firstname);
            AddNameInfo(MatchInformationType.Nickname, user.nickname);
            AddMiddleNameInfo(user.middlename, user.maidenname);
            AddNameInfo(MatchInformationType.LastName, user.lastname);
            AddNameInfo(MatchInformationType.MaidenName, user.maidenname);
            AddSuffixInfo(user.suffix);
            // DateTime.MinValue counts as no birth date; other dates use the current culture's
            // short date format, so the stored text depends on that culture.
            var birthDate = user.dob != DateTime.MinValue ? user.dob.ToString("d") :  null;
            AddBirthDateInfo(birthDate);
            AddGenderInfo(user);

            // The first spouse's last name is added as another LastName value.
            var spouse = user.RelationshipList.Where(q => q.IsSpouse()).FirstOrDefault();
            if (spouse != null)
            {
                var spouseLastName = spouse.Lastname;
                AddNameInfo(MatchInformationType.LastName, spouseLastName);
            }
        }

        protected override void LoadAddresses()
        {
            foreach (var a in user.AddressList)
            {
                // The address block is built from the address fields, then split and abbreviated
                // like any other block.
                AddAddressBlockInfo(AddressFormatter.BuildAddressBlock(a));
                AddZipInfo(a.zip);
                AddMatchInfo(MatchInformationType.City, a.city);
            }
        }

        protected override void LoadPhones()
        {
            foreach (var p in user.PhoneList)
            {
                AddPhoneInfo(p.phone_number);
            }

            // Both email fields go through the same path, so each adds its full value and the text
            // before the '@'.
            AddEmailInfo(user.email);
            AddEmailInfo(user.cc_email);
            AddWebsiteInfo(user.personal_web);
        }

        protected override void LoadEducation()
        {
            foreach(var e in user.EducationList)
            {
                AddMatchInfo(MatchInformationType.School, e.school);
                AddMatchInfo(MatchInformationType.GraduatingClass, e.grad_year);
            }
        }

        protected override void LoadOrganizations()
        {
            foreach(var o in user.OccupationList)
            {
                AddMatchInfo(MatchInformationType.JobTitle, o.job_title);
                AddMatchInfo(MatchInformationType.Organization, o.business_name);
            }
        }
    }
}
