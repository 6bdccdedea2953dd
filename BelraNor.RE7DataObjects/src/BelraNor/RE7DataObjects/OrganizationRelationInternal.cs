/*
 * Presents a constituent's link to an organization as typed properties over an underlying
 * organization record object, reading and writing its numbered fields. The record is either
 * created as a top object by ID or wrapped as passed in, and each constructor records the primary
 * flag it starts with in WasPrimary. Integer fields are held as strings and parsed on read, and
 * industry and profession go through code-table setters. The web address lives as a "Web address"
 * phone entry on the relation's address. Callers usually fill it through CopyFrom, then Save, then
 * Dispose, which closes down and releases a top object once.
 */
using Eltelix.PIA.RE7.ConstitData;
using Eltelix.PIA.RE7.BBInterfaces;
using System;
using System.Linq;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.RE7DataObjects
{
    public class OrganizationRelationInternal : DataObjectBase, IOrganizationRelation, IImportable, IDisposable, IPhonesParent
    {
        /// <summary>
        /// These values are field indices for DataObject's indexer, so every property depends on
        /// them matching the underlying object's numbering; changing one silently redirects reads
        /// and writes to another field.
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

        /// <summary>
        /// Lazily filled caches for Id and ImportID; Save clears only _id.
        /// </summary>
        private string _id;
        private string _importID;
        private bool disposed = false;

        public OrganizationRelationInternal(IBBSessionContext sessionContext)
        {
            Initialize(0, sessionContext);
        }

        public OrganizationRelationInternal(int ID, IBBSessionContext sessionContext)
        {
            Initialize(ID, sessionContext);
        }

        /// <summary>
        /// Wraps an existing object instead of creating one, so CloseDown later releases it only if
        /// it is a top object.
        /// </summary>
        public OrganizationRelationInternal(IBBDataObject organization, IBBSessionContext sessionContext)
        {
            DataObject = organization;
            SessionContext = sessionContext;
            WasPrimary = IsPrimary;
        }

        private void Initialize(int ID, IBBSessionContext sessionContext)
        {
            SessionContext = sessionContext;
            DataObject = CreateTopObject(sessionContext, "ConstitData7.COrganization2", ID, false);
            WasPrimary = IsPrimary;
        }

        public string Id
        {
            get
            {
                // An empty cache re-reads the field, and a negative numeric id is turned into an
                // empty string, e.g. "-3" becomes "". Because the cache then stays empty, every
                // later read re-reads the field.
                if (string.IsNullOrEmpty(_id))
                {
                    _id = (string)DataObject[(int)FieldConstant.Id];
                    var temp = 0;
                    if (int.TryParse(_id, out temp) && temp < 0)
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
                // int.Parse throws on an empty or non-numeric field, unlike OrganizationID and
                // Sequence, which return 0 when the field is empty.
                return int.Parse((string)DataObject[(int)FieldConstant.ConstitID]);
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
                return (string)DataObject[(int)FieldConstant.Industry];
            }
            set
            {
                SetCodeTableFieldValue((int)FieldConstant.Industry, value, SessionContext, ECodeTableNumbers.tbnumIndustries, true);
            }
        }

        public string Position
        {
            get
            {
                return (string)DataObject[(int)FieldConstant.Position];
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
                return (string)DataObject[(int)FieldConstant.Profession];
            }
            set
            {
                SetCodeTableFieldValue((int)FieldConstant.Profession, value, SessionContext, ECodeTableNumbers.tbnumProfessions, true);
            }
        }

        public string ImportID
        {
            get
            {
                // Cached once non-empty and never cleared, not even by Save.
                if (string.IsNullOrEmpty(_importID))
                {
                    _importID = (string)DataObject[(int)FieldConstant.ImportID];
                }
                return _importID;
            }
        }

        public bool IsEmployee
        {
            get
            {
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
                // Making a relation primary also marks it as an employee; clearing the primary
                // flag leaves IsEmployee as it was.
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

                return (string)DataObject[(int)FieldConstant.DateFrom];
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
                return (string)DataObject[(int)FieldConstant.DateTo];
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
                return (string)DataObject[(int)FieldConstant.OrganizationName];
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
                var temp = (string)DataObject[(int)FieldConstant.OrganizationID];
                // An empty field reads as 0, which CopyFrom treats as "no organization linked
                // yet".
                return string.IsNullOrEmpty(temp) ? 0 : int.Parse(temp);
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
                string webAddress = null;
                // Prefers an active, unlocked "Web address" entry, falls back to an active locked
                // one, ignores inactive entries, and returns null when neither exists.
                IPhone myWebAddress = AddressInternal.Phones.FirstOrDefault(r => !r.Inactive && r.Type == "Web address" && !r.Locked);
                if (myWebAddress != null)
                {
                    webAddress = myWebAddress.Number;
                }
                else
                {
                    myWebAddress = AddressInternal.Phones.FirstOrDefault(r => !r.Inactive && r.Type == "Web address" && r.Locked);
                    if (myWebAddress != null)
                    {
                        webAddress = myWebAddress.Number;
                    }
                }

                return webAddress;
            }
            set
            {
                // Passes both the live phones collection and a list snapshot of it; each
                // AddressInternal access builds a fresh Address wrapper.
                RE7DataObjects.Phones.UpdatePhoneByType(AddressInternal.Phones, AddressInternal.Phones.ToList(), "Web address", value);
            }
        }

        public int Sequence
        {
            get
            {
                var temp = (string)DataObject[(int)FieldConstant.Sequence];
                if (!string.IsNullOrEmpty(temp))
                {
                    return int.Parse(temp);
                }
                else
                {
                    return 0;
                }
            }
            set
            {
                DataObject[(int)FieldConstant.Sequence] = value.ToString();
            }
        }

        public bool WasPrimary { get; set; }

        private IAddress AddressInternal
        {
            get
            {
                // A new Address wrapper is built on every access, and nothing is cached here.
                return new Address(((COrganization2)DataObject).Address, this, SessionContext);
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
                // Returns null when phones are tied to addresses, so callers must check for null
                // before using the result.
                if (!GeneralInfo.GetPhonesTiedToAddresses(SessionContext))
                {
                    return new Phones(((IBBPhonesParent)DataObject).Phones, SessionContext);
                }
                else
                {
                    return null;
                }
            }
        }

        public void CopyFrom(IOrganizationRelation relation)
        {
            // The organization is resolved only when none is linked. Example: OrganizationID is 0
            // and the name lookup returns 42, so OrganizationID becomes 42 and the name is not
            // copied; if the lookup returns 0, only the name is stored.
            if (OrganizationID <= 0)
            {
                var org = SQLHelper.GetOrganizationFromName(SessionContext, relation.OrganizationName);
                if (org > 0)
                {
                    OrganizationID = org;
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
            // Runs after IsEmployee, so a primary source forces IsEmployee to true whatever the
            // source's employee flag was.
            IsPrimary = relation.IsPrimary;
            DateFrom = relation.DateFrom;
            DateTo = relation.DateTo;
            WebAddress = relation.WebAddress;
            Sequence = relation.Sequence;
            // Replaces the WasPrimary value captured at construction with the source's value.
            WasPrimary = relation.WasPrimary;
        }

        public void RemoveDuplicateWebAddresses()
        {
            // Duplicates are removed only when phones are not tied to addresses, which matches the
            // condition under which Phones is exposed.
            if (!(GeneralInfo.GetPhonesTiedToAddresses(SessionContext)))
            {
                RE7DataObjects.Phones.RemoveDuplicatePhones(AddressInternal.Phones, SessionContext);
            }
        }

        public void Save()
        {
            ((IBBTopObject)DataObject).Save();
            // Clearing the cache makes the next Id read go back to the field after the save.
            _id = null;
        }

        private void CloseDown()
        {
            if (DataObject != null)
            {
                // Only top objects are closed and released; any other wrapped object is left
                // untouched, and DataObject keeps referring to it.
                if (DataObject is IBBTopObject)
                {
                    ((IBBTopObject)DataObject).CloseDown();
                    ComObject.Release(DataObject);
                    DataObject = null;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Once disposed, the finalizer has nothing left to do, so it is suppressed.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls, or the finalizer running after Dispose, do
            // nothing. The disposing argument is not consulted, so the finalizer path also calls
            // CloseDown.
            if (disposed)
                return;

            CloseDown();
            disposed = true;
        }

        ~OrganizationRelationInternal()
        {
            Dispose(false);
        }

    }
}
