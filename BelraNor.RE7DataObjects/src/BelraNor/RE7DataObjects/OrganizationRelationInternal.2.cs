/*
 * Wraps a constituent-organization data object and maps its numbered fields to typed properties:
 * getters read `DataObject` by field number, and most setters write back as strings. Industry and
 * profession go through code-table lookups. The web address is read from and written to the phone
 * list of the organization's address. `CopyFrom` fills this relation from another one and resolves
 * the organization by name when no ID is set. `Save` persists the record and clears the cached ID,
 * and `Dispose` or the finalizer closes down and releases the underlying COM object.
 */
using System;
using System.Linq;
using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.ConstitData;
using Eltelix.PIA.RE7.SuperData7_2;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.RE7DataObjects
{
    public class OrganizationRelationInternal : DataObjectBase, IOrganizationRelation, IImportable, IDisposable, IPhonesParent
    {
        #region Private Enums
        /// <summary>
        /// Field numbers used as indexes into `DataObject`; each value must match the underlying
        /// object's numbering, and the order of the members here has no effect.
        /// </summary>
        private enum FieldConstant
        {
            Id = 6,
            ConstitID = 2,
            Industry = 16,
            Position = 18,
            Profession = 19,
            ImportID = 7,
            IsEmployee = 23,
            IsPrimary = 24,
            OrganizationName = 58,
            OrganizationID = 13,
            DateFrom = 29,
            DateTo = 30,
            Sequence = 14
        }
        #endregion

        #region Private Properties

        /// <summary>
        /// Cache for `Id`; `Save` clears it so the next read fetches the value from the object
        /// again.
        /// </summary>
        private string _id;
        /// <summary>
        /// Cache for `ImportID`; it is kept once non-empty and `Save` does not clear it.
        /// </summary>
        private string _importID;
        /// <summary>
        /// Stops `Dispose` from running `CloseDown` a second time.
        /// </summary>
        private bool disposed;

        #endregion

        #region Constructors
        public OrganizationRelationInternal(IBBSessionContext sessionContext)
        {
            // Passes 0 as the record ID to `CreateTopObject`.
            Initialize(0, sessionContext);
        }

        public OrganizationRelationInternal(int ID, IBBSessionContext sessionContext)
        {
            Initialize(ID, sessionContext);
        }

        /// <summary>
        /// Wraps an existing object without creating one; disposing this wrapper still closes down
        /// and releases it if it is an `IBBTopObject`.
        /// </summary>
        public OrganizationRelationInternal(IBBDataObject organization, IBBSessionContext sessionContext)
        {
            DataObject = organization;
            SessionContext = sessionContext;
            // Records the primary flag as it was at construction, so callers can compare it with
            // later changes to `IsPrimary`.
            WasPrimary = IsPrimary;
        }

        private void Initialize(int ID, IBBSessionContext sessionContext)
        {
            SessionContext = sessionContext;

            DataObject = (IBBDataObject)CreateTopObject(
                            sessionContext,
                            "ConstitData7.COrganization2",
                            ID,
                            false);
            WasPrimary = IsPrimary;
        }
        #endregion

        #region Public Properties

        public string Id
        {
            get
            {
                // A negative numeric ID such as "-1" is returned as "". Because an empty value is
                // not treated as cached, the field is read again on every access until it holds a
                // non-negative or non-numeric value.
                if (string.IsNullOrEmpty(_id))
                {
                    _id = DataObject[(int)FieldConstant.Id];
                    int val;
                    if (int.TryParse(_id, out val) && val < 0)
                    {
                        _id = "";
                    }
                }
                return _id;
            }
        }

        public int ConstitID
        {
            get
            {
                // `int.Parse` throws if the field is empty or non-numeric.
                return int.Parse(DataObject[(int)FieldConstant.ConstitID]);
            }
            set
            {
                DataObject[(int)FieldConstant.ConstitID] = value.ToString();
            }
        }

        public string Industry
        {
            get
            {
                return DataObject[(int)FieldConstant.Industry];
            }
            set
            {
                // The value is written through the industries code table rather than directly into
                // the field.
                SetCodeTableFieldValue(
                    (int)FieldConstant.Industry,
                    value,
                    SessionContext,
                    ECodeTableNumbers.tbnumIndustries,
                    true);
            }
        }

        public string Position
        {
            get
            {
                return DataObject[(int)FieldConstant.Position];
            }
            set
            {
                DataObject[(int)FieldConstant.Position] = value;
            }
        }

        public string Profession
        {
            get
            {
                return DataObject[(int)FieldConstant.Profession];
            }
            set
            {
                SetCodeTableFieldValue(
                    (int)FieldConstant.Profession,
                    value,
                    SessionContext,
                    ECodeTableNumbers.tbnumProfessions,
                    true);
            }
        }

        public string ImportID
        {
            get
            {
                if (string.IsNullOrEmpty(_importID))
                {
                    _importID = DataObject[(int)FieldConstant.ImportID];
                }
                return _importID;
            }
        }

        public bool IsEmployee
        {
            get
            {
                // Booleans are read and written through the base-class helpers, not as raw
                // strings.
                return GetBoolFieldValue((int)FieldConstant.IsEmployee);
            }
            set
            {
                SetBoolFieldValue((int)FieldConstant.IsEmployee, value);
            }
        }

        public bool IsPrimary
        {
            get
            {
                return GetBoolFieldValue((int)FieldConstant.IsPrimary);
            }
            set
            {
                SetBoolFieldValue((int)FieldConstant.IsPrimary, value);
                // Setting true also sets `IsEmployee` to true; setting false leaves `IsEmployee`
                // unchanged.
                if (value)
                {
                    IsEmployee = true;
                }
            }
        }

        public string DateFrom
        {
            get
            {
                return DataObject[(int)FieldConstant.DateFrom];
            }
            set
            {
                DataObject[(int)FieldConstant.DateFrom] = value;
            }
        }

        public string DateTo
        {
            get
            {
                return DataObject[(int)FieldConstant.DateTo];
            }
            set
            {
                DataObject[(int)FieldConstant.DateTo] = value;
            }
        }

        public string OrganizationName
        {
            get
            {
                return DataObject[(int)FieldConstant.OrganizationName];
            }
            set
            {
                DataObject[(int)FieldConstant.OrganizationName] = value;
            }
        }

        public int OrganizationID
        {
            get
            {
                return int.Parse(DataObject[(int)FieldConstant.OrganizationID]);
            }
            set
            {
                DataObject[(int)FieldConstant.OrganizationID] = value.ToString();
            }
        }

        public string WebAddress
        {
            get
            {
                string address = null;
                // Prefers the first active, unlocked "Web address" entry and falls back to an
                // active, locked one. Inactive entries are never returned, and the result is null
                // when none match.
                IPhone webAddress = AddressInternal.Phones.FirstOrDefault(r => !(r.Inactive) && r.Type == "Web address" && r.Locked == false);
                if (webAddress != null)
                {
                    address = webAddress.Number;
                }
                else
                {
                    webAddress = AddressInternal.Phones.FirstOrDefault(r => !(r.Inactive) && r.Type == "Web address" && r.Locked);
                    if (webAddress != null)
                    {
                        address = webAddress.Number;
                    }
                }
                return address;
            }
            set
            {
                // Passes both the live phone collection and a list snapshot of it, with the type
                // name, to the shared update helper.
                BelraNor.RE7DataObjects.Phones.UpdatePhoneByType(
                    AddressInternal.Phones,
                    AddressInternal.Phones.ToList(),
                    "Web address",
                    value);
            }
        }

        public int Sequence
        {
            get
            {
                // An empty sequence reads as 0; a non-numeric value throws.
                string value = DataObject[(int)FieldConstant.Sequence];
                if (!string.IsNullOrEmpty(value))
                {
                    return int.Parse(value);
                }
                return 0;
            }
            set
            {
                DataObject[(int)FieldConstant.Sequence] = value.ToString();
            }
        }
        #endregion

        #region Public Methods
        public void CopyFrom(IOrganizationRelation relation)
        {
            // The organization is resolved only when no ID is set (<= 0). A positive lookup result
            // links to that organization; otherwise only the name is stored. An existing ID is
            // kept, and the name is not copied.
            if (OrganizationID <= 0)
            {
                int orgId = SQLHelper.GetOrganizationFromName(SessionContext, relation.OrganizationName);
                if (orgId > 0)
                {
                    OrganizationID = orgId;
                }
                else
                {
                    OrganizationName = relation.OrganizationName;
                }
            }
            Industry = relation.Industry;
            Position = relation.Position;
            Profession = relation.Profession;
            IsEmployee = relation.IsEmployee;
            // Comes after `IsEmployee`, so a primary source always leaves `IsEmployee` true, even
            // when `relation.IsEmployee` is false.
            IsPrimary = relation.IsPrimary;
            DateFrom = relation.DateFrom;
            DateTo = relation.DateTo;
            WebAddress = relation.WebAddress;
            Sequence = relation.Sequence;
            // Copied last, so it overrides the snapshot taken at construction.
            WasPrimary = relation.WasPrimary;
        }

        public void RemoveDuplicateWebAddresses()
        {
            // Duplicate removal runs only when phones are not tied to addresses.
            if (!GeneralInfo.GetPhonesTiedToAddresses(SessionContext))
            {
                BelraNor.RE7DataObjects.Phones.RemoveDuplicatePhones(AddressInternal.Phones, SessionContext);
            }
        }

        public IViewAddress Address
        {
            get
            {
                return AddressInternal;
            }
        }

        public IPhones Phones
        {
            get
            {
                // Returns null when phones are tied to addresses, so callers must handle null.
                if (!GeneralInfo.GetPhonesTiedToAddresses(SessionContext))
                {
                    return new Phones((IBBPhonesAPI)((IBBPhonesParent)DataObject).Phones, SessionContext);
                }
                return null;
            }
        }

        public void Save()
        {
            ((IBBTopObject)DataObject).Save();
            //Force retrieval from the server.
            _id = null;
        }
        #endregion

        #region Private Properties

        private IAddress AddressInternal
        {
            get
            {
                // Builds a new `Address` wrapper on each access. The cast requires `DataObject` to
                // be a `COrganization2`, including objects passed to the wrapping constructor.
                return new Address((IBBDataObject)((COrganization2)DataObject).Address, this, SessionContext);
            }
        }

        /// <summary>
        /// Set only by the constructors and `CopyFrom`; neither the `IsPrimary` setter nor `Save`
        /// changes it.
        /// </summary>
        public bool WasPrimary
        {
            get;
            set;
        }

        #endregion
        #region IDisposable Support
        private void CloseDown()
        {
            // Objects that are not `IBBTopObject` are neither closed down nor released, and
            // `DataObject` keeps its reference.
            if (DataObject != null && DataObject is IBBTopObject)
            {
                ((IBBTopObject)DataObject).CloseDown();
                System.Runtime.InteropServices.Marshal.ReleaseComObject(DataObject);
                DataObject = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // After an explicit dispose the finalizer is not needed, because the COM object has
            // already been released.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// `Dispose()` and the finalizer both take this path, so the COM release happens whether or
        /// not the caller disposes explicitly.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            CloseDown();
            disposed = true;
        }

        ~OrganizationRelationInternal()
        {
            Dispose(false);
        }
        #endregion
    }
}
