namespace BelraNor.RE7DataObjects
{
    using System;
    using System.Linq;

    using Eltelix.PIA.RE7.BBInterfaces;
    using Eltelix.PIA.RE7.ConstitData;

    using BelraNor.RE7DataObjects.Contracts;

    /// <summary>
    /// This class. Base class for creating new Education/Relations.
    /// </summary>
    public class EducationRelationInternal : DataObjectBase, IEducationRelation, IImportable, IDisposable
    {
        #region Private Enums
        /// <summary>
        /// Constants used when retrieving fields from the Education/Relations data object.
        /// </summary>
        private enum FieldConstant
        {
            /// <summary>
            /// The ID field.
            /// </summary>
            Id = 13,

            /// <summary>
            /// The ConstitID field.
            /// </summary>
            ConstitID = 17,

            /// <summary>
            /// The PrimaryAlumniInfo field.
            /// </summary>
            PrimaryAlumniInfo = 2,

            /// <summary>
            /// The School field.
            /// </summary>
            School = 18,

            /// <summary>
            /// The Status field.
            /// </summary>
            Status = 21,

            /// <summary>
            /// The Degree field.
            /// </summary>
            Degree = 10,

            /// <summary>
            /// The ClassOf field.
            /// </summary>
            ClassOf = 4,

            /// <summary>
            /// The DateEntered field.
            /// </summary>
            DateEntered = 6,

            /// <summary>
            /// The DateGraduated field.
            /// </summary>
            DateGraduated = 7,

            /// <summary>
            /// The DateLeft field.
            /// </summary>
            DateLeft = 9,

            /// <summary>
            /// The ImportID field.
            /// </summary>
            ImportID = 14,

            /// <summary>
            /// The IntegrationID field.
            /// </summary>
            IntegrationID = 38,

            /// <summary>
            /// The Sequence field.
            /// </summary>
            Sequence = 20
        }
        #endregion

        #region Private Member Variables
        /// <summary>
        /// A string containing the id.
        /// </summary>
        private string _id;

        /// <summary>
        /// A string containing the importId.
        /// </summary>
        private string _importID;

        /// <summary>
        /// An IEducationMajorsMinors containing the majors data.
        /// </summary>
        private IEducationMajorsMinors _majors;

        /// <summary>
        /// An IEducationMajorsMinors containing the minors data.
        /// </summary>
        private IEducationMajorsMinors _minors;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="EducationRelationInternal"/> class.
        /// </summary>
        /// <param name="sessionContext">An IBBSessionContext object containing the session context.</param>
        public EducationRelationInternal(IBBSessionContext sessionContext)
        {
            // No existing record ID is given, so 0 is passed.
            this.Initialize(0, sessionContext);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EducationRelationInternal" /> class.
        /// This constructor opens an existing CEducation2 object that corresponds
        /// to the passed ID.
        /// </summary>
        /// <param name="ID">The identifier of an existing CEducation2 object to open.</param>
        /// <param name="sessionContext">An IBBSessionContext object containing the session context.</param>
        public EducationRelationInternal(int ID, IBBSessionContext sessionContext)
        {
            this.Initialize(ID, sessionContext);
        }

        /// <summary>
        /// Initializes a new instance of the EducationRelationInternal class around an existing education data object.
        /// </summary> 
        /// <param name="education">An IBBDataObject object containing the education.</param>
        /// <param name="sessionContext">An IBBSessionContext object containing the session context.</param>
        public EducationRelationInternal(IBBDataObject education, IBBSessionContext sessionContext)
        {
            // The passed object is not opened here, but Dispose will close it down and release it
            // if it is a top object, so the caller should not keep using it afterwards.
            this.DataObject = education;
            this.SessionContext = sessionContext;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Initializes this object.
        /// </summary>
        /// <param name="ID">An integer usually is passed an id number.</param>
        /// <param name="sessionContext">An IBBSessionContext object containing the session context.</param>
        private void Initialize(int ID, IBBSessionContext sessionContext)
        {
            this.SessionContext = sessionContext;
            this.DataObject = CreateTopObject(sessionContext, "ConstitData7.CEducation2", ID, false);
        }

        /// <summary>
        /// Updates the EducationMajorsMinors property.
        /// </summary>
        /// <param name="items">An IEducationMajorsMinors containing the items of data corresponding to majors or minors.</param>
        /// <param name="whMajorMinor">A string containing the majorMinor value.</param>
        private static void UpdateEducationMajorsMinors(IEducationMajorsMinors items, string whMajorMinor)
        {
            // A null collection is left alone.
            if (items != null)
            {
                // The trimmed value decides between keeping one entry and clearing them all, and
                // it is also what gets stored.
                whMajorMinor = Trim(whMajorMinor);
                if (!string.IsNullOrEmpty(whMajorMinor))
                {
                    IEducationMajorMinor ems = null;
                    if (items.Count() == 0)
                    {
                        ems = items.Add();
                    }
                    else
                    {
                        // The collection is indexed from 1, as the removal loops below show, so
                        // this is the first existing entry, which gets reused rather than
                        // replaced.
                        ems = items[1];
                    }

                    ems.Description = whMajorMinor;

                    // If there are more, get rid of them.
                    for (int i = items.Count(); i > 1; i--)
                    {
                        // Removal runs from the highest index down so that removing an entry never
                        // shifts the index of one still to be visited. It stops at 2, leaving
                        // exactly one entry, the one just described.
                        items.Remove(items[i]);
                    }
                }
                else
                {
                    // An empty or whitespace-only value clears every entry, so setting Major or
                    // Minor to empty removes it rather than storing a blank description.
                    for (int i = items.Count(); i > 0; i--)
                    {
                        items.Remove(items[i]);
                    }
                }
            }
        }

        /// <summary>
        /// This method closes the object down.
        /// </summary>
        private void CloseDown()
        {
            // Only top objects are closed and released. Any other data object is left as is and
            // stays referenced.
            if (this.DataObject != null && this.DataObject is IBBTopObject)
            {
                ((IBBTopObject)this.DataObject).CloseDown();
                // Releasing the COM wrapper and then clearing the field makes a second call do
                // nothing and stops any later use of this instance from reaching the released
                // object.
                ComObject.Release(this.DataObject);
                this.DataObject = null;
            }
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets the ID associated with the education matching the passed alias type.
        /// </summary>
        public string Id
        {
            get
            {
                // The ID is read once and cached. Save clears the cache so the value assigned on
                // saving is picked up.
                if (string.IsNullOrEmpty(_id))
                {
                    _id = DataObject[(int)FieldConstant.Id];

                    // We no longer use temps, so clear out any old tempId.
                    int tempId = 0;
                    // A negative numeric ID is reported as an empty string, the same as a record
                    // with no ID. Because the cache below is only filled when non-empty, such a
                    // record re-reads the field on every access.
                    if (int.TryParse(_id, out tempId) && tempId < 0)
                    {
                        _id = string.Empty;
                    }
                }

                return _id;
            }
        }

        /// <summary>
        /// Gets or sets the constituent ID of the record. This is used internally by Eltelix.
        /// UPDATEABLE.
        /// </summary>
        public int ConstitID
        {
            get
            {
                // Int32.Parse throws if the field is empty or not numeric. There is no fallback to
                // 0 here as there is for Sequence.
                return Int32.Parse(DataObject[(int)FieldConstant.ConstitID]);
            }

            set
            {
                DataObject[(int)FieldConstant.ConstitID] = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the PrimaryAlumniInfo.
        /// UPDATEABLE.
        /// </summary>
        public bool PrimaryAlumniInfo
        {
            get
            {
                return this.GetBoolFieldValue((int)FieldConstant.PrimaryAlumniInfo);
            }

            set
            {
                this.SetBoolFieldValue((int)FieldConstant.PrimaryAlumniInfo, value);
            }
        }

        /// <summary>
        /// Gets or sets the school.
        /// UPDATEABLE.
        /// </summary>
        public string School
        {
            get
            {
                return DataObject[(int)FieldConstant.School];
            }

            set
            {
                // Written through the schools code table helper rather than straight into the
                // field. The getter returns the raw field.
                this.SetCodeTableFieldValue((int)FieldConstant.School, value, this.SessionContext, ECodeTableNumbers.tbnumSchools, true);
            }
        }

        /// <summary>
        /// Gets or sets the status.
        /// UPDATEABLE.
        /// </summary>
        public string Status
        {
            get
            {
                return DataObject[(int)FieldConstant.Status];
            }

            set
            {
                // Written through the education status code table helper. The getter returns the
                // raw field.
                this.SetCodeTableFieldValue((int)FieldConstant.Status, value, this.SessionContext, ECodeTableNumbers.tbnumEducationStatus, true);
            }
        }

        /// <summary>
        /// Gets or sets the degree.
        /// UPDATEABLE.
        /// </summary>
        public string Degree
        {
            get
            {
                return DataObject[(int)FieldConstant.Degree];
            }

            set
            {
                // Written through the degrees code table helper. The getter returns the raw field.
                this.SetCodeTableFieldValue((int)FieldConstant.Degree, value, this.SessionContext, ECodeTableNumbers.tbnumDegrees, true);
            }
        }

        /// <summary>
        /// Gets or sets the class of value.
        /// UPDATEABLE.
        /// </summary>
        public string ClassOf
        {
            get
            {
                return DataObject[(int)FieldConstant.ClassOf];
            }

            set
            {
                // Trimmed before storing, unlike the date fields, which are stored exactly as
                // given.
                DataObject[(int)FieldConstant.ClassOf] = Trim(value);
            }
        }

        /// <summary>
        /// Gets or sets the date entered value.
        /// UPDATEABLE.
        /// </summary>
        public string DateEntered
        {
            get
            {
                return DataObject[(int)FieldConstant.DateEntered];
            }

            set
            {
                DataObject[(int)FieldConstant.DateEntered] = value;
            }
        }

        /// <summary>
        /// Gets or sets the date graduated.
        /// UPDATEABLE.
        /// </summary>
        public string DateGraduated
        {
            get
            {
                return DataObject[(int)FieldConstant.DateGraduated];
            }

            set
            {
                DataObject[(int)FieldConstant.DateGraduated] = value;
            }
        }

        /// <summary>
        /// Gets or sets the date left.
        /// UPDATEABLE.
        /// </summary>
        public string DateLeft
        {
            get
            {
                return DataObject[(int)FieldConstant.DateLeft];
            }

            set
            {
                DataObject[(int)FieldConstant.DateLeft] = value;
            }
        }

        /// <summary>
        /// Gets or sets the sequence.
        /// UPDATEABLE.
        /// </summary>
        public int Sequence
        {
            get
            {
                string sequence = DataObject[(int)FieldConstant.Sequence];
                if (!string.IsNullOrEmpty(sequence))
                {
                    // An empty field gives 0, but a non-numeric value still throws a
                    // FormatException.
                    return int.Parse(sequence);
                }

                return 0;
            }

            set
            {
                DataObject[(int)FieldConstant.Sequence] = value.ToString();
            }
        }

        /// <summary>
        /// Gets the import id.
        /// </summary>
        public string ImportID
        {
            get
            {
                // Cached once non-empty. Unlike Id, this cache is not cleared by Save.
                if (string.IsNullOrEmpty(_importID))
                {
                    _importID = DataObject[(int)FieldConstant.ImportID];
                }

                return _importID;
            }
        }

        /// <summary>
        /// Gets the integration id.
        /// </summary>
        public int IntegrationID
        {
            get
            {
                string integrationID = DataObject[(int)FieldConstant.IntegrationID];
                if (!string.IsNullOrEmpty(integrationID))
                {
                    // An empty field gives 0, and a non-numeric value throws a FormatException.
                    return int.Parse(integrationID);
                }

                return 0;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is student information edication.
        /// UPDATEABLE.
        /// </summary>
        public bool IsStudentInformationRecord { get; set; }

        /// <summary>
        /// Gets or sets the major.
        /// UPDATEABLE.
        /// </summary>
        public string Major
        {
            get
            {
                // The first entry is the one the setter keeps, so a value that is set reads back
                // here.
                IEducationMajorMinor ems = this.Majors.FirstOrDefault();
                if (ems != null)
                {
                    return ems.Description;
                }

                return string.Empty;
            }

            set
            {
                // After this, at most one major remains. Any others already on the record are
                // removed.
                UpdateEducationMajorsMinors(Majors, value);
            }
        }

        /// <summary>
        /// Gets or sets the minor.
        /// UPDATEABLE.
        /// </summary>
        public string Minor
        {
            get
            {
                IEducationMajorMinor ems = this.Minors.FirstOrDefault();
                if (ems != null)
                {
                    return ems.Description;
                }

                return string.Empty;
            }

            set
            {
                // After this, at most one minor remains. Any others already on the record are
                // removed.
                UpdateEducationMajorsMinors(Minors, value);
            }
        }

        /// <summary>
        /// Gets the majors.
        /// </summary>
        private IEducationMajorsMinors Majors
        {
            get
            {
                if (_majors == null)
                {
                    // The cast throws InvalidCastException if the wrapped object is not a
                    // CEducation2, which can happen with the constructor that accepts any data
                    // object. The wrapper is built once and reused.
                    _majors = new BelraNor.RE7DataObjects.Relations.EducationMajors(((CEducation2)DataObject).Majors, this.SessionContext);
                }

                return _majors;
            }
        }

        /// <summary>
        /// Gets the minors.
        /// </summary>
        public IEducationMajorsMinors Minors
        {
            get
            {
                if (_minors == null)
                {
                    // The cast throws InvalidCastException if the wrapped object is not a
                    // CEducation2. The wrapper is built once and reused.
                    _minors = new BelraNor.RE7DataObjects.Relations.EducationMinors(((CEducation2)DataObject).Minors, this.SessionContext);
                }

                return _minors;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// This method copies data from another Education/Relation interface.
        /// </summary>
        /// <param name="relation">An IEducationRelation containing the data to copy from.</param>
        public void CopyFrom(IEducationRelation relation)
        {
            // Identity fields (Id, ConstitID, ImportID, IntegrationID) are not copied, so the
            // target keeps its own record identity. Major and Minor copy only the first entry of
            // the source, so a source with several majors ends up as a target with one.
            this.School = relation.School;
            this.PrimaryAlumniInfo = relation.PrimaryAlumniInfo;
            this.Status = relation.Status;
            this.Degree = relation.Degree;
            this.ClassOf = relation.ClassOf;
            this.DateEntered = relation.DateEntered;
            this.DateGraduated = relation.DateGraduated;
            this.DateLeft = relation.DateLeft;
            this.Major = relation.Major;
            this.Minor = relation.Minor;
            // Sequence reads as 0 when the source field is empty, so 0 is written in that case.
            this.Sequence = relation.Sequence;
        }

        /// <summary>
        /// Saves this object.
        /// </summary>
        public void Save()
        {
            ((IBBTopObject)this.DataObject).Save();
            // Without this reset, Id would keep returning the cached value from before the save,
            // for example an empty string for a new record.
            _id = null;
        }
        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Track whether Dispose has been called.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Implement IDisposable.
        /// Do not make this method virtual.
        /// A derived class should not be able to override this method.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue 
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        // Dispose(bool disposing) executes in two distinct scenarios.
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code.
        // If disposing equals false, the method has been called by the 
        // runtime from inside the finalizer.
        // In both cases the underlying data object is closed down.
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls, and the finalizer running after a missed
            // Dispose, do nothing after the first close-down.
            if (!this.disposed)
            {
                // This runs whether disposing is true or false, so the finalizer path also closes
                // down and releases the data object.
                this.CloseDown();

                // Note disposing has been done.
                disposed = true;
            }
        }

        /// <summary>
        /// This finalizer will run only if the Dispose method 
        /// does not get called.
        /// </summary>
        ~EducationRelationInternal()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal for readability and 
            // maintainability.
            Dispose(false);
        }
        #endregion
    }
}
