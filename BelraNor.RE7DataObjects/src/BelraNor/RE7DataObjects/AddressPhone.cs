/*
 * Exposes one phone record held in an IBBDataObject through the IPhone and IImportable contracts,
 * reading and writing its fields by the numeric positions in FieldConstant. Id, Type and ImportID
 * are cached in fields after they are first read. Number, ShareStatus and Sequence go to the data
 * object on every access. Share status is translated in both directions between stored display
 * strings and the PhoneShareStatus enum, and writes to it are dropped when the record reports that
 * it cannot be shared. Inactive and Locked always report false.
 */
using System;

using Eltelix.PIA.RE7.BBInterfaces;

namespace BelraNor.RE7DataObjects
{
    public class AddressPhone : DataObjectBase, Contracts.IPhone, Contracts.IImportable
    {
        #region Private Members

        private string _id;

        private string _type;

        private string _importID;

        #endregion

        #region Constructor

        /// <summary>
        /// Both values are stored on DataObjectBase. The session context is needed later by the
        /// Type setter for its code-table lookup.
        /// </summary>
        internal AddressPhone(IBBDataObject phone, IBBSessionContext sessionContext)
        {
            this.DataObject = phone;

            this.SessionContext = sessionContext;
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Positions used as indexes into the phone data object, so each value must match that
        /// object's field layout. The values run from 3 to 9.
        /// </summary>
        private enum FieldConstant
        {
            Sequence = 3,
            Id = 4,
            ImportID = 5,
            Type = 6,
            Number = 7,
            ShareStatus = 8,
            CannotBeShared = 9
        }

        #endregion

        #region Public Properties

        public string Id
        {
            get 
            {
                // The cache is refilled whenever it is null or empty, so an id that was normalized
                // to "" is read again on every get. Example: a stored "-1" parses to -1 and
                // becomes "", and the next call reads the field again. Text that does not parse as
                // an integer is returned as it is.
                if (String.IsNullOrEmpty(this._id))
                {
                    this._id = (string)this.DataObject[(int)FieldConstant.Id];

                    int id = 0;

                    if (int.TryParse(this._id, out id))
                    {
                        if (id < 0)
                        {
                            this._id = "";
                        }
                    }
                }
                return this._id;
            }
        }

        public string Type
        {
            get
            {
                if (this._type == null)
                {
                    this._type = (string)this.DataObject[(int)FieldConstant.Type];
                }
                return this._type;
            }
            set
            {
                // Assigning the value already cached skips the code-table write. The comparison is
                // ordinal, so "home" against "Home" still triggers a write. The cache then holds
                // whatever SetCodeTableFieldValue returns, not necessarily the value that was
                // assigned.
                if ((this._type == null) || (!String.Equals(this._type, value, StringComparison.Ordinal)))
                {
                    this._type = base.SetCodeTableFieldValue((int)FieldConstant.Type, value, this.SessionContext,
                        ECodeTableNumbers.tbnumPhoneTypes, true);
                }
            }
        }

        public string Number
        {
            get
            {
                return (string)this.DataObject[(int)FieldConstant.Number];
            }
            set
            {
                // Before it is stored, the value goes through Trim with 2047 as its limit.
                this.DataObject[(int)FieldConstant.Number] = Trim(value, 2047);
            }
        }

        public Contracts.PhoneShareStatus ShareStatus
        {
            get
            {
                // Stored text other than the three strings matched below falls through to
                // DoNotShare. That includes "Do Not Share", any other wording and null.
                Contracts.PhoneShareStatus shareStatus = Contracts.PhoneShareStatus.DoNotShare;

                switch ((string)this.DataObject[(int)FieldConstant.ShareStatus])
                {
                    case "Not Shared":
                        shareStatus = Contracts.PhoneShareStatus.NotShared;
                        break;
                    case "Shared":
                        shareStatus = Contracts.PhoneShareStatus.Shared;
                        break;
                    case "Cannot be Shared":
                        shareStatus = Contracts.PhoneShareStatus.CannotBeShared;
                        break;
                }

                return shareStatus;
            }
            set
            {
                // When the record reports CannotBeShared, the assignment is ignored without error
                // and the stored status stays as it was.
                if (!this.CannotBeShared)
                {
                    // DoNotShare, and any enum value not listed below, is written as "Do Not
                    // Share".
                    string shareStatus = "Do Not Share";

                    switch (value)
                    {
                        case Contracts.PhoneShareStatus.NotShared:
                            shareStatus = "Not Shared";
                            break;
                        case Contracts.PhoneShareStatus.Shared:
                            shareStatus = "Shared";
                            break;
                        case Contracts.PhoneShareStatus.CannotBeShared:
                            shareStatus = "Cannot be Shared";
                            break;
                    }

                    this.DataObject[(int)FieldConstant.ShareStatus] = shareStatus;
                }
            }
        }

        public bool CannotBeShared
        {
            get
            {
                return this.GetBoolFieldValue((int)FieldConstant.CannotBeShared);
            }
        }

        /// <summary>
        /// Inactive is fixed at false, and its setter discards the value it is given.
        /// </summary>
        public bool Inactive
        {
            get
            {
                return false;
            }
            set
            {
            }
        }

        public int Sequence
        {
            get
            {
                string sequence = (string)this.DataObject[(int)FieldConstant.Sequence];

                int value = 0;

                // A null or empty field gives 0. Non-numeric text makes int.Parse throw a
                // FormatException.
                if (!String.IsNullOrEmpty(sequence))
                {
                    value = int.Parse(sequence);
                }

                return value;
            }
            set
            {
                this.DataObject[(int)FieldConstant.Sequence] = value.ToString();
            }
        }

        public string ImportID
        {
            get 
            {
                // Cached the same way as Id, but no check is made for negative numbers.
                if (string.IsNullOrEmpty(this._importID))
                {
                    this._importID = (string)this.DataObject[(int)FieldConstant.ImportID];
                }
                return this._importID;
            }
        }

        public bool Locked
        {
            get
            {
                return false;
            }
        }
        #endregion
    }
}
