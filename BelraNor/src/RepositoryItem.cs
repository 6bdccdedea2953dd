/*
 * Describes one synced entity as a data-contract item with a numeric object type, internal and
 * external ids, a constant vendor id and a last sync time. An item may wrap an importable record.
 * That record's ImportID supplies ExternalId until Resolve copies it into the item's own field and
 * drops the record.
 */
using System;
using System.Runtime.Serialization;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor
{
    [DataContract(Namespace = "")]
    [Serializable]
    public class RepositoryItem
    {
        /// <summary>
        /// The values are explicit and not contiguous, and ObjectType stores them as raw ints. For
        /// example, Education is 62, not 10.
        /// </summary>
        public enum ObjectTypes
        {
            User = 6,
            Address = 7,
            Phone = 8,
            Occupation = 9,
            Education = 62
        }

        #region class constructors

        public RepositoryItem()
        {
        }

        public RepositoryItem(IImportable record)
        {
            _record = record;
        }

        #endregion

        #region class RepositoryItem properties

        private BelraNor.RE7DataObjects.Contracts.IImportable _record = null;

        [DataMember]
        public int ObjectType
        {
            get { return this._objectType; }
            set { this._objectType = value; }
        }

        private int _objectType;

        [DataMember]
        public int InternalId
        {
            get { return this._internal_id; }
            set { this._internal_id = value; }
        }

        private int _internal_id;

        [DataMember]
        public string ExternalId
        {
            // While a record is attached, its ImportID wins, so a value set through the setter
            // stays hidden until Resolve detaches the record.
            get {
                if (_record != null)
                    return this._record.ImportID;
                return this._external_id; }
            set { this._external_id = value; }
        }

        private string _external_id;
        
        [DataMember]
        public int vendor_id
        {
            get { return 93; }
        }

        [DataMember]
        public DateTime? LastSyncDate
        {
            get { return this._lastSyncDate; }
            set { this._lastSyncDate = value; }
        }

        private DateTime? _lastSyncDate;

        public void Resolve()
        {
            if (_record != null)
            {
                _external_id = _record.ImportID;
                // The record is kept when ImportID is null or empty, so a later Resolve can try
                // again once the record has an id.
                if (!string.IsNullOrEmpty(_external_id))
                {
                    _record = null;
                }
            }
        }

        #endregion
    }
}
