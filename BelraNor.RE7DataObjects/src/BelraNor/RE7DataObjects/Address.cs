/*
 * Wraps one address data object and exposes its fields as strings and flags. Each string property
 * reads its field from DataObject the first time it is asked for, using an index from
 * FieldConstant, and caches the result. Setters skip the write when the cached value already
 * matches. Otherwise they store through the data object, or through SetCodeTableFieldValue for
 * code-table fields. City and State choose among several fields by which one the metadata marks
 * valid for the object state, and changing Country drops both caches so the choice is made again.
 * Phones and address links are built on first access and kept.
 */
namespace BelraNor.RE7DataObjects
{
    using System;
    using Eltelix.PIA.RE7.ConstitData;
    using Eltelix.PIA.RE7.BBInterfaces;
    using BelraNor.RE7DataObjects.Contracts;

    /// <summary>
    /// Serves IAddress, IImportable and IViewAddress from the same cached fields; ImportID reuses
    /// AddressId.
    /// </summary>
    public class Address : DataObjectBase, IAddress, IImportable, IViewAddress
    {
        #region Private Members
        /// <summary>
        /// Same object as DataObject, kept with its concrete type so Phones and Links can be
        /// reached.
        /// </summary>
        private CConstitAddress _address;

        /// <summary>
        /// Supplies the phones returned when the session setting does not tie phones to addresses.
        /// </summary>
        private IPhonesParent _phonesParent;
        private IPhones _phones;
        
        private AddressLinks _addressLinks;

        /// <summary>
        /// Cached field values, where null means not read yet; Id and AddressId also treat empty as
        /// not read.
        /// </summary>
        private string _id;
        private string _addressId;
        private string _type;
        private string _block;
        private string _city;
        private string _state;
        private string _zipcode;
        private string _country;
        private string _region;
        #endregion

        #region Constructors
        internal Address(IBBDataObject address, IPhonesParent phonesParent, IBBSessionContext sessionContext)
        {
            DataObject = address;
            // The cast throws InvalidCastException if the object is not a CConstitAddress, so only
            // that type can be wrapped.
            this._address = (CConstitAddress)address;
            this._phonesParent = phonesParent;
            
            this.SessionContext = sessionContext;
        }
        #endregion

        #region Public Properties

        public IPhones Phones
        {
            get
            {
                if (this._phones == null)
                {
                    // The setting is checked only on first access and the chosen collection is
                    // cached, so this instance does not see a later change of the setting.
                    if (GeneralInfo.GetPhonesTiedToAddresses(this.SessionContext))
                        this._phones = new AddressPhones((IBBPhonesAPI)this._address.Phones, this.SessionContext);
                    else
                        this._phones = this._phonesParent.Phones;
                }

                return this._phones;
            }
        }

        public IAddressLinks AddressLinks
        {
            get
            {
                if (this._addressLinks == null)
                {
                    int addressId;
                    // When Id is empty or not numeric, TryParse fails and addressId stays 0; for
                    // example, Id "" builds links with 0.
                    int.TryParse(this.Id, out addressId);

                    this._addressLinks = new AddressLinks(this._address.Links, addressId);
                }

                return this._addressLinks;
            }
        }

        public string Id
        {
            get
            {
                if (string.IsNullOrEmpty(this._id))
                {
                    this._id = (string)this.DataObject[(int)FieldConstant.Id];

                    int parsedId = 0;
                    // A negative id such as "-1" is reported as "". Because the cache is then
                    // empty, the field is read again on every access. Non-numeric text is kept as
                    // it is.
                    if (int.TryParse(this._id, out parsedId) && parsedId < 0)
                        this._id = "";
                }

                return _id;
            }
        }

        public string AddressId
        {
            get
            {
                if (string.IsNullOrEmpty(this._addressId))
                {
                    this._addressId = (string)this.DataObject[(int)FieldConstant.AddressId];

                    int parsedAddressId = 0;
                    // Same rule as Id: a negative number becomes "" and is re-read on each access.
                    if (int.TryParse(this._addressId, out parsedAddressId) && parsedAddressId < 0)
                        this._addressId = "";
                }
                
                return this._addressId;
            }

            set
            {
                // The value is stored as given, without the negative check the getter applies.
                this._addressId = value;
                this.DataObject[(int)FieldConstant.AddressId] = this._addressId;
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
                // Writes when the cache is null even if value is null, so a setter called before
                // any read always reaches the data object. The cache takes the return of
                // SetCodeTableFieldValue rather than value.
                if (this._type == null || !string.Equals(this._type, value, StringComparison.Ordinal))
                {
                    this._type = this.SetCodeTableFieldValue((int)FieldConstant.Type, value, this.SessionContext, ECodeTableNumbers.tbnumAddressTypes, true);
                }
            }
        }

        public string Block
        {
            get
            {
                if (this._block == null)
                {
                    this._block = (string)this.DataObject[(int)FieldConstant.Block];
                }

                return this._block;
            }
            set
            {
                if (this._block == null || !string.Equals(this._block, value, StringComparison.Ordinal))
                {
                    // Trim is given 150 here, while City passes no second argument and Zipcode
                    // passes the field's metadata.
                    this._block = Trim(value, 150);
                    this.DataObject[(int)FieldConstant.Block] = this._block;
                }
            }
        }

        public string City
        {
            get
            {
                if (this._city == null)
                {
                    // Reads City when the metadata marks it valid for the current object state,
                    // otherwise NZCity; the setter tests the same way so reads and writes hit the
                    // same field.
                    if (this.DataObject.MetaField.get_ValidForObjectState((int)FieldConstant.City))
                    {
                        this._city = (string)this.DataObject[(int)FieldConstant.City];
                    }
                    else
                    {
                        this._city = (string)this.DataObject[(int)FieldConstant.NZCity];
                    }
                }

                return this._city;
            }
            set
            {
                if (this._city == null || !string.Equals(this._city, value, StringComparison.Ordinal))
                {
                    this._city = Trim(value);
                    if (this.DataObject.MetaField.get_ValidForObjectState((int)FieldConstant.City))
                    {
                        this.DataObject[(int)FieldConstant.City] = this._city;
                    }
                    else
                    {
                        // In this branch the untrimmed value is passed, and the trimmed cache is
                        // replaced by the code-table result.
                        this._city = this.SetCodeTableFieldValue((int)FieldConstant.NZCity, value, this.SessionContext, ECodeTableNumbers.tbnumNZCity, true);
                    }
                }
            }
        }

        public string State
        {
            get
            {
                if (this._state == null)
                {
                    // Preference is State, then County, then Suburb, taking the first one valid
                    // for the object state; the setter follows the same order with the matching
                    // code table.
                    if (this.DataObject.MetaField.get_ValidForObjectState((int)FieldConstant.State))
                    {
                        this._state = (string)this.DataObject[(int)FieldConstant.State];
                    }
                    else if (this.DataObject.MetaField.get_ValidForObjectState((int)FieldConstant.County))
                    {
                        this._state = (string)this.DataObject[(int)FieldConstant.County];
                    }
                    else
                    {
                        this._state = (string)this.DataObject[(int)FieldConstant.Suburb];
                    }
                }

                return _state;
            }
            set
            {
                if (_state == null || !string.Equals(_state, value, StringComparison.Ordinal))
                {
                    if (this.DataObject.MetaField.get_ValidForObjectState((int)FieldConstant.State))
                    {
                        this._state = this.SetCodeTableFieldValue((int)FieldConstant.State, value, this.SessionContext, ECodeTableNumbers.tbnumStates, true);
                    }
                    else if (this.DataObject.MetaField.get_ValidForObjectState((int)FieldConstant.County))
                    {
                        this._state = this.SetCodeTableFieldValue((int)FieldConstant.County, value, this.SessionContext, ECodeTableNumbers.tbnumCounties, true);
                    }
                    else
                    {
                        this._state = this.SetCodeTableFieldValue((int)FieldConstant.Suburb, value, this.SessionContext, ECodeTableNumbers.tbnumSuburb, true);
                    }
                }
            }
        }

        public string Zipcode
        {
            get
            {
                if (this._zipcode == null)
                {
                    this._zipcode = (string)this.DataObject[(int)FieldConstant.Zipcode];
                }

                return this._zipcode;
            }
            set
            {
                // Unlike the other setters, the comparison uses the value after Trim, so a value
                // that trims to the cached one writes nothing.
                string newValue = Trim(value, this.DataObject.MetaField[(int)FieldConstant.Zipcode]);
                if (this._zipcode == null || !string.Equals(this._zipcode, newValue, StringComparison.Ordinal))
                {
                    this._zipcode = newValue;
                    this.DataObject[(int)FieldConstant.Zipcode] = this._zipcode;
                }
            }
        }

        public string Country
        {
            get
            {
                if (this._country == null)
                {
                    this._country = (string)this.DataObject[(int)FieldConstant.Country];
                }

                return this._country;
            }
            set
            {
                if (this._country == null || !string.Equals(this._country, value, StringComparison.Ordinal))
                {
                    this._country = this.SetCodeTableFieldValue((int)FieldConstant.Country, value, this.SessionContext, ECodeTableNumbers.tbnumCountry, true);
                    // Clearing these caches makes the next City or State read test field validity
                    // again, instead of returning the value cached before the country change.
                    this._city = null;//reload later
                    this._state = null;//reload later
                }
            }
        }

        public string Region
        {
            get
            {
                if (this._region == null)
                {
                    this._region = (string)this.DataObject[(int)FieldConstant.Region];
                }

                return this._region;
            }
            set
            {
                if (_region == null || !string.Equals(_region, value, StringComparison.Ordinal))
                {
                    this._region = this.SetCodeTableFieldValue((int)FieldConstant.Region, value, this.SessionContext, ECodeTableNumbers.tbnumRegions, true);
                }
            }
        }

        public int Sequence
        {
            get
            {
                // Not cached. Empty or null gives 0, and "3" gives 3.
                string sequenceString = (string)DataObject[(int)FieldConstant.Sequence];
                if (!string.IsNullOrEmpty(sequenceString))
                    return int.Parse(sequenceString);

                return 0;
            }

            set
            {
                this.DataObject[(int)FieldConstant.Sequence] = value.ToString();
            }
        }
        #endregion

        #region IImportable

        public string ImportID
        {
            get
            {
                return this.AddressId;
            }
        }
        #endregion

        #region IViewAddress

        public bool SendMail
        {
            get
            {
                // Any nonzero number means true, for example "-1"; the setter writes "-1" or "0".
                if (int.Parse(this.DataObject[(int)FieldConstant.SendMail]) != 0)
                    return true;

                return false;
            }

            set
            {
                this.DataObject[(int)FieldConstant.SendMail] = (value) ? "-1" : "0";
            }
        }

        public void SetAsPrimary()
        {
            // After this IsPrimary reads true, since "-1" is nonzero, and IsBusiness and
            // IsAlternate read false because the indicator no longer matches them.
            this.DataObject[(int)FieldConstant.AddressIndicator] = "Preferred";
            this.DataObject[(int)FieldConstant.Preferred] = "-1";
        }

        public void SetAsAlternate(bool updateType)
        {
            if (updateType)
            {
                // Goes through the Type setter so the code-table path applies; a null default
                // leaves Type unchanged.
                string addressType = BusinessRules.GetDefaultAlternateAddressType(this.SessionContext);
                if (addressType != null)
                    this.Type = addressType;
            }

            this.DataObject[(int)FieldConstant.AddressIndicator] = "Alternate";
        }

        public void SetAsBusiness()
        {
            this.DataObject[(int)FieldConstant.AddressIndicator] = "Business";
        }

        public bool IsPrimary
        {
            get
            {
                if (int.Parse(this.DataObject[(int)FieldConstant.Preferred]) != 0)
                    return true;

                return false;
            }

            // Setting throws InvalidOperationException; SetAsPrimary is the way to mark the
            // address primary.
            set { throw new InvalidOperationException(); }
        }

        public bool IsBusiness
        {
            get
            {
                return string.Equals((string)DataObject[(int)FieldConstant.AddressIndicator], "Business", StringComparison.Ordinal);
            }
        }

        public bool IsAlternate
        {
            get
            {
                return string.Equals((string)DataObject[(int)FieldConstant.AddressIndicator], "Alternate", StringComparison.Ordinal);
            }
        }

        public bool IsBlank
        {
            get
            {
                // Country and Type are not checked, so an address with only those set counts as
                // blank. Each check goes through its getter and may load the field from the data
                // object.
                return (string.IsNullOrEmpty(this.Block) &&
                        string.IsNullOrEmpty(this.City) &&
                        string.IsNullOrEmpty(this.State) &&
                        string.IsNullOrEmpty(this.Zipcode) &&
                        string.IsNullOrEmpty(this.Region));
            }
        }

        public void Clear()
        {
            // Each null goes through its setter, so caches and the data object are updated
            // together; Country and Type are left as they are.
            this.Block = null;
            this.City = null;
            this.State = null;
            this.Zipcode = null;
            this.Region = null;
        }

        public void BreakLink()
        {
            // Dropping the cache makes the next AddressId read go back to the data object.
            // AddressLinks is created here, if not yet built, before its BreakLink runs.
            this._addressId = null;
            this.AddressLinks.BreakLink();
        }
        #endregion

        #region Address Fields
        /// <summary>
        /// Index of each field in the data object, used as DataObject[(int)...]; the values are not
        /// in declaration order.
        /// </summary>
        private enum FieldConstant
        {
            Id = 6,
            SendMail = 10,
            Type = 14,
            AddressId = 16,
            ConstitId = 17,
            Block = 22,
            City = 24,
            State = 29,
            Zipcode = 27,
            Country = 25,
            Region = 28,
            County = 26,
            NZCity = 33,
            Suburb = 34,
            Sequence = 13,
            AddressIndicator = 18,
            Preferred = 15,
        }
        #endregion
    }
}
