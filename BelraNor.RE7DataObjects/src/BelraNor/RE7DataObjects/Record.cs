namespace BelraNor.RE7DataObjects
{
    using System;
    using System.Collections.Generic;

    using Eltelix.PIA.RE7;
    using Eltelix.PIA.RE7.BBInterfaces;
    using Eltelix.PIA.RE7.ConstitData;

    using BelraNor.RE7DataObjects.Contracts;

    /// <summary>
    /// RE7 Record Data Object
    /// </summary>
    public class Record : DataObjectBase, IDisposable, IRecord, IImportable, IRecordSummary, IPhonesParent
    {
        #region Private Instance Fields
        /// <summary>
        /// RE7 CRecord object.
        /// </summary>
        private CRecord _record;

        /// <summary>
        /// Addresses data object.
        /// </summary>
        private Addresses _addresses;

        /// <summary>
        /// Phones data object.
        /// </summary>
        private IPhones _phones;

        /// <summary>
        /// Education Relations
        /// </summary>
        private List<IEducationRelation> _educationRelations;

        /// <summary>
        /// Individual Relations
        /// </summary>
        private List<IIndividualRelation> _individualRelations;

        /// <summary>
        /// Organization Relations
        /// </summary>
        private List<IOrganizationRelation> _organizationRelations;

        /// <summary>
        /// Lazily created by the ConstituentCodes property and cleared by CloseDown.
        /// </summary>
        private ConstituentCodes _constituentCodes;

        /// <summary>
        /// Cached record ID. Null means it must be re-read from the data object.
        /// </summary>
        private int? _id;

        /// <summary>
        /// Cached import ID. It is only kept once the field is non-empty.
        /// </summary>
        private string _importID;

        /// <summary>
        /// Last name waiting to be written to an existing record on Save. Null means none has been
        /// set.
        /// </summary>
        private string _lastName;

        /// <summary>
        /// Cached IsConstituent value. Null means it has not been read yet.
        /// </summary>
        private bool? _isConstituent;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="Record" /> class used to create a new record.
        /// </summary>
        /// <param name="sessionContext">The RE session context.</param>
        public Record(IBBSessionContext sessionContext)
        {
            this.SessionContext = sessionContext;
            this.DataObject = CreateTopObject(sessionContext, "ConstitData7.CRecord", 0, false);
            this._record = (CRecord)this.DataObject;

            // Writing the value also fills the IsConstituent cache. A new record then reports
            // false without reading the field.
            this.IsConstituent = false; // is false by default in RE
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Record" /> class used to edit an existing record. Does not set the parent as this only used to load for edit.
        /// </summary>
        /// <param name="sessionContext">The RE session context.</param>
        /// <param name="recordID">The existing record ID.</param>
        /// <param name="readOnly">True if the record should be read only; otherwise, false.</param>
        public Record(IBBSessionContext sessionContext, int recordID, bool readOnly = false)
        {
            this.SessionContext = sessionContext;
            this.Load(recordID, readOnly);
        }

        private void Load(int recordID, bool readOnly = false)
        {
            this.DataObject = CreateTopObject(this.SessionContext, "ConstitData7.CRecord", recordID, readOnly);
            this._record = (CRecord)this.DataObject;

            // An ID below 1 gets the same non-constituent default as a new record.
            if (recordID < 1)
            {
                this.IsConstituent = false; // is false by default in RE
            }
        }
        #endregion

        #region Getters and Setters

        #region Properties

        /// <summary>
        /// Gets the record addresses.
        /// </summary>
        public IAddresses Addresses
        {
            get
            {
                // Created on first use with this record as its parent, and kept until CloseDown.
                if (this._addresses == null)
                {
                    this._addresses = new Addresses((IBBConstitAddresses)this._record.Addresses, this, this.SessionContext);
                }

                return this._addresses;
            }
        }

        /// <summary>
        /// Gets the record phones. This is only used if phones are not tied to addresses.
        /// </summary>
        /// <see cref="GeneralInfo.GetPhonesTiedToAddresses"/>
        public IPhones Phones
        {
            get
            {
                // Returns null when phones are tied to addresses. The setting is checked again on
                // every read until a Phones object has been created.
                if (this._phones == null && !GeneralInfo.GetPhonesTiedToAddresses(this.SessionContext))
                {
                    this._phones = new Phones((IBBPhonesAPI)((IBBPhonesParent)this._record).Phones, this.SessionContext);
                }

                return this._phones;
            }
        }

        /// <summary>
        /// Gets the record education relations.
        /// </summary>
        /// <value>
        /// The record education relations.
        /// </value>
        public List<IEducationRelation> EducationRelations
        {
            get
            {
                if (this._educationRelations == null)
                {
                    this._educationRelations = new List<IEducationRelation>();
                    // A record without a saved ID gets an empty list, and that empty list stays
                    // cached. After the first save, RefreshRelationships must be called before
                    // stored relations will load.
                    if (this.ID > 0)
                    {
                        CEducations2 educations2 = null;
                        try
                        {
                            educations2 = (CEducations2)((IBBCOMRoomate)this.SessionContext).CreateObjectInSameApartment("ConstitData7.CEducations2");
                            IBBSessionContext sessionContext = this.SessionContext;
                            educations2.Init(ref sessionContext, this.ID, TopViewFilter_Education2.tvf_Edu2_All, null, false);
                            foreach (CEducation2 edu in educations2)
                            {
                                // Each internal wrapper is disposed as soon as its data has been
                                // copied into the EducationRelation that goes in the list.
                                using (EducationRelationInternal curEdu = new EducationRelationInternal((IBBDataObject)edu, this.SessionContext))
                                {
                                    this._educationRelations.Add(new EducationRelation(curEdu, this.SessionContext));
                                }
                            }
                        }
                        finally
                        {
                            // The finally block runs even if Init or enumeration throws, so the
                            // host collection is always closed down and its COM reference
                            // released.
                            if (educations2 != null)
                            {
                                educations2.CloseDown();
                                ComObject.Release(educations2);
                                educations2 = null;
                            }
                        }
                    }
                }

                return this._educationRelations;
            }
        }

        /// <summary>
        /// Gets the record individual relations.
        /// </summary>
        /// <value>
        /// The record individual relations.
        /// </value>
        public List<IIndividualRelation> IndividualRelations
        {
            get
            {
                if (this._individualRelations == null)
                {
                    this._individualRelations = new List<IIndividualRelation>();
                    // Same lazy-load rule as EducationRelations: an unsaved record gets a cached
                    // empty list.
                    if (this.ID > 0)
                    {
                        CIndividuals2 ind2 = null;
                        try
                        {
                            ind2 = (CIndividuals2)((IBBCOMRoomate)this.SessionContext).CreateObjectInSameApartment("ConstitData7.CIndividuals2");
                            IBBSessionContext sessionContext = this.SessionContext;
                            ind2.Init(ref sessionContext, this.ID, TopViewFilter_Individual2.tvf_Ind2_All, null, false);
                            foreach (CIndividual2 individual in ind2)
                            {
                                using (IndividualRelationInternal curInd = new IndividualRelationInternal((IBBDataObject)individual, this.SessionContext))
                                {
                                    this._individualRelations.Add(new IndividualRelation(curInd, this.SessionContext));
                                }
                            }
                        }
                        finally
                        {
                            // Closes down and releases the host collection even when loading fails
                            // partway through.
                            if (ind2 != null)
                            {
                                ind2.CloseDown();
                                ComObject.Release(ind2);
                                ind2 = null;
                            }
                        }
                    }
                }

                return this._individualRelations;
            }
        }

        /// <summary>
        /// Gets the record organization relations.
        /// </summary>
        /// <value>
        /// The record organization relations.
        /// </value>
        public List<IOrganizationRelation> OrganizationRelations
        {
            get
            {
                if (this._organizationRelations == null)
                {
                    this._organizationRelations = new List<IOrganizationRelation>();
                    // Same lazy-load rule as EducationRelations: an unsaved record gets a cached
                    // empty list.
                    if (this.ID > 0)
                    {
                        COrganizations2 org2 = null;
                        try
                        {
                            org2 = (COrganizations2)((IBBCOMRoomate)this.SessionContext).CreateObjectInSameApartment("ConstitData7.COrganizations2");
                            IBBSessionContext sessionContext = this.SessionContext;
                            org2.Init(ref sessionContext, this.ID, TopViewFilter_Organization2.tvf_Org2_All, null, false);
                            foreach (COrganization2 org in org2)
                            {
                                using (OrganizationRelationInternal curOrg = new OrganizationRelationInternal((IBBDataObject)org, this.SessionContext))
                                {
                                    this._organizationRelations.Add(new OrganizationRelation(curOrg, this.SessionContext));
                                }
                            }
                        }
                        finally
                        {
                            // Closes down and releases the host collection even when loading fails
                            // partway through.
                            if (org2 != null)
                            {
                                org2.CloseDown();
                                ComObject.Release(org2);
                                org2 = null;
                            }
                        }
                    }
                }

                return this._organizationRelations;
            }
        }

        public IConstituentCodes ConstituentCodes
        {
            get
            {
                // Created on first use and kept until CloseDown.
                if (this._constituentCodes == null)
                {
                    this._constituentCodes = new ConstituentCodes(this._record.ConstituentCodes, this.SessionContext);
                }

                return this._constituentCodes;
            }
        }

        /// <summary>
        /// Gets or sets the LookupID field.
        /// </summary>
        public string LookupID
        {
            get
            {
                return (string)this.DataObject[(int)FieldConstant.LookupID];
            }

            set
            {
                this.DataObject[(int)FieldConstant.LookupID] = value;
            }
        }

        /// <summary>
        /// Gets the RE object ID.
        /// </summary>
        public int ID
        {
            get
            {
                // The ID is parsed once and cached. int.Parse throws if the field is empty or not
                // numeric. Save clears the cache so a newly saved record reads its assigned ID the
                // next time.
                if (!this._id.HasValue)
                {
                    this._id = int.Parse(this.DataObject[(int)FieldConstant.ID]);
                }

                return this._id.GetValueOrDefault();
            }

            set
            {
                this.DataObject[(int)FieldConstant.ID] = value.ToString();
                this._id = value;
            }
        }

        /// <summary>
        /// Gets the import ID (the lookup ID during an import)
        /// </summary>
        public string ImportID
        {
            get
            {
                // Only a non-empty value is cached. While the field is empty, every read goes back
                // to the data object.
                if (string.IsNullOrEmpty(this._importID))
                {
                    this._importID = this.DataObject[(int)FieldConstant.ImportID];
                }

                return this._importID;
            }
        }

        /// <summary>
        /// Gets or sets the first name of the constituent. Only used for individuals.
        /// </summary>
        public string FirstName
        {
            get
            {
                return (string)this.DataObject[(int)FieldConstant.FirstName];
            }

            set
            {
                this.DataObject[(int)FieldConstant.FirstName] = DataObjectBase.Trim(value);
            }
        }

        /// <summary>
        /// Gets or sets the last name of the constituent. Only used for individuals.
        /// </summary>
        public string LastName
        {
            get
            {
                // A pending last name set on an existing record wins over the data object's value.
                // Otherwise a read before Save would return the old name.
                if (this._lastName != null)
                {
                    return this._lastName;
                }
                return (string)this.DataObject[(int)FieldConstant.LastName];
            }

            // For an existing record (ID above zero) the new last name is only held in _lastName
            // and not written to the data object. Save then writes it through
            // SQLHelper.UpdateLastName. For a new record it goes straight into the field so the
            // first Save stores it.
            set
            {
                this._lastName = Trim(value);

                // If record is new, set to db. Otherwise, just change object for update.
                if (this.ID <= 0)
                {
                    this.DataObject[(int)FieldConstant.LastName] = this._lastName;
                }
            }
        }

        private void UpdateLastNameForExistingRecords()
        {
            // Runs only when a last name was set on an existing record and it differs by ordinal,
            // case-sensitive comparison from the stored field. Setting the same name again causes
            // no extra update.
            if (this.ID > 0 && this._lastName != null && string.Equals(this._lastName, (string)this.DataObject[(int)FieldConstant.LastName], StringComparison.Ordinal) == false)
            {
                SQLHelper.UpdateLastName(this.SessionContext, this.ID, this._lastName);
            }
        }

        /// <summary>
        /// Gets or sets the constituent organization name. Only used when RecordType indicates it is an organization.
        /// </summary>
        public string OrganizationName
        {
            get
            {
                return (string)this.DataObject[(int)FieldConstant.OrganizationName];
            }

            set
            {
                this.DataObject[(int)FieldConstant.OrganizationName] = DataObjectBase.Trim(value);
            }
        }

        /// <summary>
        /// Gets or sets the title of the constituent. Only used for individuals.
        /// </summary>
        public string Title1
        {
            get
            {
                return (string)this.DataObject[(int)FieldConstant.Title1];
            }

            set
            {
                this.SetCodeTableFieldValue((int)FieldConstant.Title1, value, this.SessionContext, ECodeTableNumbers.tbnumTitles, true);
            }
        }

        /// <summary>
        /// Gets or sets the middle name of the constituent. Only used for individuals.
        /// </summary>
        public string MiddleName
        {
            get
            {
                return (string)this.DataObject[(int)FieldConstant.MiddleName];
            }

            set
            {
                this.DataObject[(int)FieldConstant.MiddleName] = value;
            }
        }

        /// <summary>
        /// Gets or sets the suffix of the constituent. Only used for individuals.
        /// </summary>
        public string Suffix1
        {
            get
            {
                return (string)this.DataObject[(int)FieldConstant.Suffix1];
            }

            set
            {
                this.SetCodeTableFieldValue((int)FieldConstant.Suffix1, value, this.SessionContext, ECodeTableNumbers.tbnumSuffixes, true);
            }
        }

        /// <summary>
        /// Gets or sets the maiden name of the constituent. Only used for individuals.
        /// </summary>
        public string MaidenName
        {
            get
            {
                return (string)this.DataObject[(int)FieldConstant.MaidenName];
            }

            set
            {
                this.DataObject[(int)FieldConstant.MaidenName] = DataObjectBase.Trim(value);
            }
        }

        /// <summary>
        /// Gets or sets the nickname of the constituent. Only used for individuals.
        /// </summary>
        public string NickName
        {
            get
            {
                return (string)this.DataObject[(int)FieldConstant.NickName];
            }

            set
            {
                this.DataObject[(int)FieldConstant.NickName] = DataObjectBase.Trim(value);
            }
        }

        /// <summary>
        /// Gets or sets the date of birth of the constituent. Only used for individuals.
        /// </summary>
        public DateTime? DateOfBirth
        {
            get
            {
                return this.GetDateTimeFieldValue((int)FieldConstant.DateOfBirth);
            }

            set
            {
                this.SetDateTimeFieldValue((int)FieldConstant.DateOfBirth, value);
            }
        }

        /// <summary>
        /// Gets or sets the gender of the constituent. Only used for individuals.
        ///
        /// 112 "Gender" is used when gender is a code table field.
        /// 48 "Gender" is a hard drop-down field that is used otherwise.
        ///     "Male" is used for Male.
        ///     "Female" is used for Female.
        ///     "Unknown" is used for non-binary unless code table option is set.
        /// </summary>
        public Gender Gender
        {
            get
            {
                Gender plugInGender;
                // The host setting decides which field holds gender: 112 when gender is a code
                // table field, 48 otherwise. Reads and writes must use the same choice or they
                // will disagree.
                int genderField = GeneralInfo.GenderIsCodeTableField(this.SessionContext) ? (int)FieldConstant.Gender2 : (int)FieldConstant.Gender;

                string re7Gender = (string)this.DataObject[genderField];
                if (string.IsNullOrEmpty(re7Gender))
                {
                    return Gender.Unknown;
                }
                // Matching ignores case, so "male" and "MALE" both map to Male. An empty value or
                // any unlisted text gives Unknown.
                switch (re7Gender.ToUpperInvariant())
                {
                    case "MALE":
                        plugInGender = Gender.Male;
                        break;
                    case "FEMALE":
                        plugInGender = Gender.Female;
                        break;
                    case "NON-BINARY":
                        plugInGender = Gender.NonBinary;
                        break;
                    default:
                        plugInGender = Gender.Unknown;
                        break;
                }

                return plugInGender;
            }

            set
            {
                bool genderCodeTableFieldEnabled = GeneralInfo.GenderIsCodeTableField(this.SessionContext);
                string re7Gender;
                switch (value)
                {
                    case Gender.Male: 
                        re7Gender = "Male";
                        break;
                    case Gender.Female: 
                        re7Gender = "Female";
                        break;
                    case Gender.NonBinary: 
                        // The drop-down field has no non-binary entry. In that mode NonBinary is
                        // stored as "Unknown" and reads back as Gender.Unknown, so it does not
                        // round-trip.
                        re7Gender = genderCodeTableFieldEnabled ? "Non-binary" : "Unknown";
                        break;
                    default:
                        re7Gender = "Unknown";
                        break;
                }

                if (genderCodeTableFieldEnabled)
                {
                    this.SetCodeTableFieldValue(
                        (int)FieldConstant.Gender2, 
                        re7Gender, 
                        this.SessionContext, 
                        ECodeTableNumbers.tbnumFutureUse9,
                        true);
                }
                else
                {
                    this.DataObject[(int)FieldConstant.Gender] = re7Gender;
                }
            }
        }

        /// <summary>
        /// Gets or sets the religion of the constituent.
        /// </summary>
        public string Religion
        {
            get
            {
                return (string)this.DataObject[(int)FieldConstant.Religion];
            }

            set
            {
                this.SetCodeTableFieldValue((int)FieldConstant.Religion, value, this.SessionContext, ECodeTableNumbers.tbnumReligions, true);
            }
        }

        /// <summary>
        /// Gets or sets the ethnicity of the constituent. Only used for individuals.
        /// </summary>
        public string Ethnicity
        {
            get
            {
                return (string)this.DataObject[(int)FieldConstant.Ethnicity];
            }

            set
            {
                this.SetCodeTableFieldValue((int)FieldConstant.Ethnicity, value, this.SessionContext, ECodeTableNumbers.tbnumEthnicities, true);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the constituent is deceased.
        /// </summary>
        public bool IsDeceased
        {
            get
            {
                return this.GetBoolFieldValue((int)FieldConstant.IsDeceased);
            }

            set
            {
                this.SetBoolFieldValue((int)FieldConstant.IsDeceased, value);
            }
        }

        /// <summary>
        /// Gets or sets the date of death of the constituent. Only used for individuals. Only used if IsDeceased is set to true.
        /// </summary>
        public DateTime? DeceasedDate
        {
            get
            {
                return this.GetDateTimeFieldValue((int)FieldConstant.DeceasedDate);
            }

            set
            {
                this.SetDateTimeFieldValue((int)FieldConstant.DeceasedDate, value);
            }
        }

        /// <summary>
        /// Gets or sets the marital status of the constituent. Only used for individuals.
        /// </summary>
        public string MaritalStatus
        {
            get
            {
                return (string)this.DataObject[(int)FieldConstant.MaritalStatus];
            }

            set
            {
                this.SetCodeTableFieldValue((int)FieldConstant.MaritalStatus, value, this.SessionContext, ECodeTableNumbers.tbnumMaritalStatus, true);
            }
        }

        /// <summary>
        /// Gets the integration ID (the sync ID during an import)
        /// </summary>
        public int IntegrationID
        {
            get
            {
                string integrationID = this.DataObject[(int)FieldConstant.IntegrationID];
                // An empty field yields 0. A non-numeric value makes int.Parse throw.
                if (!string.IsNullOrEmpty(integrationID))
                {
                    return int.Parse(integrationID);
                }

                return 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the IsConstituent field is true; otherwise, false.
        /// </summary>
        public bool IsConstituent
        {
            get
            {
                // The field is read once and cached. The setter keeps the field and the cache in
                // step.
                if (!this._isConstituent.HasValue)
                {
                    this._isConstituent = this.GetBoolFieldValue((int)FieldConstant.IsConstituent);
                }

                return this._isConstituent.Value;
            }

            set
            {
                this.SetBoolFieldValue((int)FieldConstant.IsConstituent, value);
                this._isConstituent = value;
            }
        }

        public IViewAddress BusinessAddressToSave { get; set; }

        public bool IsOrganization
        {
            get
            {
                return (int)this.DataObject[(int)FieldConstant.RecordType] == (int)recordType.Organization;
            }
        }

        public bool IsIndividual
        {
            get
            {
                return (int)this.DataObject[(int)FieldConstant.RecordType] == (int)recordType.Individual;
            }
        }

        public bool HasSpouse
        {
            get
            {
                int sID = 0;
                // An empty or non-numeric spouse field, or zero, counts as no spouse.
                return int.TryParse((string)this.DataObject[(int)FieldConstant.SpouseID], out sID) && sID > 0;
            }
        }
        #endregion
        #endregion
        
        #region Public Methods

        /// <summary>
        /// Sets the record as an individual.
        /// </summary>
        public void SetAsIndividual()
        {
            this.DataObject[(int)FieldConstant.RecordType] = (int)recordType.Individual;
        }

        /// <summary>
        /// Sets the record as organization.
        /// </summary>
        public void SetAsOrganization()
        {
            this.DataObject[(int)FieldConstant.RecordType] = (int)recordType.Organization;
        }

        /// <summary>
        /// Method to show the RE Constituent Search form and return the chosen constituent ID.
        /// </summary>
        /// <param name="sessionContext">The session context.</param>
        /// <returns>The ID of the chosen constituent. If none chosen, returns 0.</returns>
        public static int ShowConstituentSearch(IBBSessionContext sessionContext)
        {
            int id = 0;
            
            IBBSearchScreen search = (IBBSearchScreen)((IBBCOMRoomate)sessionContext).CreateObjectInSameApartment("REQuex7.CSearchScreen");
            IBBSessionContext context = sessionContext;
            search.Init(ref context);
            // Search-all is switched off and the existing types are cleared first. This leaves
            // INCLUDE_NON_CONSTITUENTS as the only search type added here.
            search[bbSearchTypes.SEARCH_ALL] = false;
            search.AllowOpenAsList = false;
            search.ClearSearchTypes();
            object[] searchTypeParameters = new object[0];
            search.AddSearchType(bbSearchTypes.INCLUDE_NON_CONSTITUENTS, ref searchTypeParameters);
            search.CustomProperty["INCLUDE_NON_CONSTITUENTS"] = true;
            // If the user makes no selection, id stays 0.
            if (search.ShowSearchForm() == true)
            {
                id = search.SelectedID;
            }

            return id;
        }

        private static object showFormLock = new object();

        public void ShowForm()
        {
            // The static lock lets only one constituent form be shown at a time across all Record
            // instances.
            lock (Record.showFormLock)
            {
                IBBUIForm constituentForm = null;
                try
                {
                    constituentForm = (IBBUIForm)((IBBCOMRoomate)this.SessionContext).CreateObjectInSameApartment("ConstitUI7.CConstituentForm");
                    IBBSessionContext context = this.SessionContext;
                    constituentForm.Init(ref context);
                    IBBDataObject dataObject = this.DataObject;
                    constituentForm.set_DataObject(ref dataObject);

                    object parentForm = null;
                    IBBMoveServer moveServer = null;
                    constituentForm.ShowForm(true, ref parentForm, true, ref moveServer);
                }
                finally
                {
                    // The form is closed down and released whether or not ShowForm throws.
                    if (constituentForm != null)
                    {
                        constituentForm.CloseDown();
                        ComObject.Release(constituentForm);
                    }
                }
            }
        }
        #endregion

        public void CloseDownDataObject()
        {
            // Only a top object is closed down and released. Afterwards DataObject and _record are
            // null, so field properties can no longer be used.
            if (this.DataObject != null && this.DataObject is IBBTopObject)
            {
                ((IBBTopObject)this.DataObject).CloseDown();
                ComObject.Release(this.DataObject);
                this.DataObject = null;
                this._record = null;
            }
        }

        /// <summary>
        /// Drops the cached child objects along with the data object. Anything that reads them
        /// again would rebuild them from the null _record.
        /// </summary>
        private void CloseDown()
        {
            this.CloseDownDataObject();
            this._addresses = null;
            this._constituentCodes = null;

            this._individualRelations = null;
            this._organizationRelations = null;
            this._educationRelations = null;
        }

        #region Public Methods
        public void RefreshRelationships()
        {
            // Clearing the caches makes the next read of each relation list query the host again.
            // This is needed after a new record is first saved.
            this._individualRelations = null;
            this._organizationRelations = null;
            this._educationRelations = null;
        }

        /// <summary>
        /// Delete the record
        /// </summary>
        public void Delete()
        {
            ((IBBTopObject)this.DataObject).Delete();
            // The instance is disposed once the delete succeeds, so it must not be used
            // afterwards. If Delete throws, the instance is not disposed.
            this.Dispose();
        }

        /// <summary>
        /// Save the record
        /// </summary>
        public void Save()
        {
            // The last name update must run before the top object's Save, while _id still holds
            // the ID from before the save.
            this.UpdateLastNameForExistingRecords();
            ((IBBTopObject)this.DataObject).Save();

            // Ensure ID field is refreshed after save so save does not act like an edit the next time saved
            this._id = null;
        }

        public void SaveRelationships()
        {
            // Passes fresh empty sets, so no constituents count as already finalized or converted.
            this.SaveRelationships(new HashSet<int>(), new HashSet<int>());
        }

        /// <summary>
        /// The two sets are passed on to IndividualRelation.Save, so the caller can share them
        /// across several records within one save run.
        /// </summary>
        public void SaveRelationships(HashSet<int> finalizedConstituents, HashSet<int> convertedToConstituents)
        {
            // Individual relations are saved only for constituents. Organization and education
            // relations are saved either way. Lists not yet read are first loaded through the
            // getters, which need a valid ID.
            if (this.IsConstituent)
            {
                IndividualRelation.Save(this.IndividualRelations, this.SessionContext, this.ID, finalizedConstituents, convertedToConstituents);    
            }

            OrganizationRelation.Save(this.OrganizationRelations, this.SessionContext, this.ID);
            EducationRelation.Save(this.EducationRelations, this.SessionContext, this.ID);
        }
        #endregion

        #region Dispose
        // Track whether Dispose has been called.
        private bool disposed = false;

        // This code added to correctly implement the disposable pattern.
        /// <summary>
        /// This code added to correctly implement the disposable pattern.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This code added to correctly implement the disposable pattern.
        /// </summary>
        /// <param name="disposing">A value indicating whether to dispose or not</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing, so the explicit Dispose and the finalizer never close
            // down twice.
            if (this.disposed)
            {
                return;
            }

            // The same close-down runs whether disposing is true or false. The disposing flag is
            // not checked.
            this.CloseDown();

            //// Note disposing has been done.
            this.disposed = true;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~Record()
        {
            //// Do not change this code.  Put clean-up code in Dispose(bool disposing) above.
            this.Dispose(false);
        }
        #endregion

        /// <summary>
        /// These are field indexes for the data object's indexer. Each value must match the host's
        /// field numbering for a constituent record.
        /// </summary>
        internal enum FieldConstant : int
        {
            LookupID = 5,
            ID = 14,
            ImportID = 15,
            FirstName = 11,
            LastName = 22,
            OrganizationName = 36,
            Title1 = 56,
            MiddleName = 30,
            Suffix1 = 53,
            MaidenName = 23,
            NickName = 34,
            DateOfBirth = 4,
            Gender = 48,
            Gender2 = 112,
            Religion = 46,
            Ethnicity = 10,
            IsDeceased = 64,
            DeceasedDate = 8,
            IsConstituent = 58,
            RecordType = 19,
            MaritalStatus = 24,
            IntegrationID = 87,
            SpouseID = 51,
        }

        /// <summary>
        /// These are compared against the RecordType field after casting it to int.
        /// </summary>
        private enum recordType : int
        {
            Organization = 1,
            Individual = 2,
        }
    }
}
