/*
 * Wraps one phone record held in an IBBDataObject so callers can read and write its fields as
 * typed properties. Each property reads or writes a numbered field through the data object's
 * indexer. Id, Type and ImportID keep their first loaded value in private fields, while Number,
 * ShareStatus, Inactive, Sequence and Locked read the record on every call. Share status is
 * converted between the record's text labels and the PhoneShareStatus enum, and writes to it are
 * dropped when the record's read-only CannotBeShared flag is set.
 */
using System;
using BelraNor.RE7DataObjects.Contracts;
using Eltelix.PIA.RE7.BBInterfaces;

namespace BelraNor.RE7DataObjects
{
    public class Phone : DataObjectBase, IPhone, IImportable
    {
        #region Fields

        /// <summary>
        /// The values are the indexes passed to the data object's indexer. They are not contiguous,
        /// so each member stands for one specific field number and must not be renumbered.
        /// </summary>
        private enum FieldConstant
        {
            Id = 1,
            Type = 2,
            Number = 3,
            ShareStatus = 4,
            CannotBeShared = 5, // Read-only
            Inactive = 13, // Read-Write
            Sequence = 12,
            ImportID = 14,
            Indicator = 16 // Read-only
        }

        /// <summary>
        /// Caches for Id, Type and ImportID, filled lazily by their getters.
        /// </summary>
        private string _id, _type, _importID;

        #endregion

        #region Constructors

        /// <summary>
        /// No field is read here, so nothing is loaded from the record until a property is first
        /// read.
        /// </summary>
        internal Phone(IBBDataObject phone, IBBSessionContext sessionContext)
        {
            this.DataObject = phone;
            SessionContext = sessionContext;
        }

        #endregion

        #region Properties

        public string Id
        {
            get
            {
                // An empty string counts as not loaded, so an id cleared below is fetched again on
                // the next read. For example, a field value of "-5" parses to -5 and becomes "",
                // and the next call reads "-5" and clears it again.
                if (string.IsNullOrEmpty(_id))
                {
                    _id = DataObject[(int)FieldConstant.Id];

                    int parsedValue = 0;
                    //A negative id is not a valid record id, so clear it
                    if (int.TryParse(_id, out parsedValue) && parsedValue < 0)
                    {
                        _id = "";
                    }
                }
                return _id;
            }
        }

        public string Type
        {
            get
            {
                // Type uses null, not empty, as not loaded, so an empty string read from the
                // record stays cached.
                if (_type == null)
                {
                    _type = DataObject[(int)FieldConstant.Type];
                }

                return _type;
            }

            set
            {
                // The write happens when nothing is cached yet or the value differs by ordinal
                // comparison, so "home" versus "Home" counts as a change. The cache then holds
                // what SetCodeTableFieldValue returns, not the assigned value itself.
                if (_type == null || !string.Equals(_type, value, StringComparison.Ordinal))
                {
                    _type = SetCodeTableFieldValue((int)FieldConstant.Type, value, SessionContext, ECodeTableNumbers.tbnumPhoneTypes, true);
                }
            }
        }

        public string Number
        {
            get
            {
                return DataObject[(int)FieldConstant.Number];
            }

            set
            {
                // The value goes through Trim with a limit of 2047 before it is stored.
                DataObject[(int)FieldConstant.Number] = Trim(value, 2047);
            }
        }

        public PhoneShareStatus ShareStatus
        {
            get
            {
                PhoneShareStatus shareStatus = PhoneShareStatus.NotShared;
                string shareStatusFieldValue = DataObject[(int)FieldConstant.ShareStatus];
                // Matching is exact and case-sensitive. Any other text, including null, empty or
                // "Do Not Share", maps to DoNotShare.
                switch (shareStatusFieldValue)
                {
                    case "Not Shared":
                        shareStatus = PhoneShareStatus.NotShared;
                        break;
                    case "Shared":
                        shareStatus = PhoneShareStatus.Shared;
                        break;
                    case "Cannot be Shared":
                        shareStatus = PhoneShareStatus.CannotBeShared;
                        break;
                    default:
                        shareStatus = PhoneShareStatus.DoNotShare;
                        break;
                }

                return shareStatus;
            }

            set
            {
                // When the record is flagged as unshareable, the assignment is silently ignored
                // and no exception is raised.
                if (!this.CannotBeShared)
                {
                    string shareStatus;
                    switch (value)
                    {
                        case PhoneShareStatus.NotShared:
                            shareStatus = "Not Shared";
                            break;
                        case PhoneShareStatus.Shared:
                            shareStatus = "Shared";
                            break;
                        case PhoneShareStatus.CannotBeShared:
                            shareStatus = "Cannot be Shared";
                            break;
                        default:
                            shareStatus = "Do Not Share";
                            break;
                    }
                    // These labels mirror the ones the getter matches, so writing an enum value
                    // and reading it back gives the same value.
                    DataObject[(int)FieldConstant.ShareStatus] = shareStatus;
                }
            }
        }

        public bool CannotBeShared
        {
            get
            {
                return GetBoolFieldValue((int)FieldConstant.CannotBeShared);
            }
        }

        public bool Inactive
        {
            get
            {
                return GetBoolFieldValue((int)FieldConstant.Inactive);
            }
            set
            {
                SetBoolFieldValue((int)FieldConstant.Inactive, value);
            }
        }
        public int Sequence
        {
            get
            {
                string sequenceString = DataObject[(int)FieldConstant.Sequence];
                // A missing or empty sequence reads as 0. Any other non-numeric text makes
                // Int32.Parse throw a FormatException.
                if (!string.IsNullOrEmpty(sequenceString))
                {
                    return Int32.Parse(sequenceString);
                }

                return 0;
            }
            set
            {
                DataObject[(int)FieldConstant.Sequence] = value.ToString();
            }
        }
        public bool Locked
        {
            get
            {
                // Only the exact text "Other" counts as locked. Phones uses this flag to keep
                // locked records out of updates and duplicate removal.
                return DataObject[(int)FieldConstant.Indicator] == "Other";
            }
        }

        public string ImportID
        {
            get
            {
                // As with Id, an empty value is not cached and is read from the record again on
                // every call.
                if (string.IsNullOrEmpty(_importID))
                {
                    _importID = DataObject[(int)FieldConstant.ImportID];
                }

                return _importID;
            }
        }

        #endregion
    }
}
