/*
 * Wraps one constituent code record held in an IBBDataObject and exposes its id, code and date
 * range through IConstituentCode, using the field positions in FieldConstant. Only Id is cached.
 * Code and both dates read and write the data object on each access. Code writes go through the
 * constituencies code table using the session context, and the dates go through the base class's
 * nullable DateTime helpers.
 */
using System;

using Eltelix.PIA.RE7.BBInterfaces;

namespace BelraNor.RE7DataObjects
{
    public class ConstituentCode : DataObjectBase, Contracts.IConstituentCode
    {
        #region Private Members
        private string _id;

        #endregion

        #region Constructor

        internal ConstituentCode(IBBDataObject constituentCode, IBBSessionContext sessionContext)
        {
            this.DataObject = constituentCode;

            this.SessionContext = sessionContext;
        }

        #endregion

        #region Public Properties

        public string Id
        {
            get
            {
                // This follows the same rule as AddressPhone.Id. A parsed negative id becomes "",
                // and because the cache test is emptiness, that field is read again on every get.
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

        public string Code
        {
            get
            {
                return (string)this.DataObject[(int)FieldConstant.Code];
            }
            set
            {
                // Unlike AddressPhone.Type, the result of SetCodeTableFieldValue is discarded and
                // nothing is cached. The getter reads the field directly each time.
                base.SetCodeTableFieldValue((int)FieldConstant.Code, value, this.SessionContext, ECodeTableNumbers.tbnumConstituencies, true);
            }
        }

        public DateTime? DateFrom
        {
            get
            {
                
                // A null result comes back for a field the base helper has no date for.
                return base.GetDateTimeFieldValue((int)FieldConstant.DateFrom);
            }
            set
            {
                base.SetDateTimeFieldValue((int)FieldConstant.DateFrom, value);
            }
        }

        public DateTime? DateTo
        {
            get
            {
                
                return base.GetDateTimeFieldValue((int)FieldConstant.DateTo);
            }
            set
            {
                base.SetDateTimeFieldValue((int)FieldConstant.DateTo, value);
            }
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Positions into the constituent code data object, which must match its field layout.
        /// Position 2 has no member.
        /// </summary>
        private enum FieldConstant
        {
            Code = 1,
            DateFrom = 3,
            DateTo = 4,
            Id = 5,
            ImportId = 6,
            Sequence = 7
        }
        #endregion
    }
}
