using System.Collections.Generic;
using System.Linq;
using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.Datalist;
using BelraNor.RE7DataObjects;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor
{
    /// <summary>
    /// Cache of RE7 record data objects by ID.
    /// </summary>
    internal partial class RecordCache
    {
        /// <summary>
        /// The session context to work with.
        /// </summary>
        private IBBSessionContext _sessionContext;

        FieldFormatter _fieldFormatter;

        /// <summary>
        /// The cache of RE7 records by ID.
        /// </summary>
        Dictionary<int, IViewRecord> _recordCache;

        /// <summary>
        /// Gets the number of records in the cache.
        /// </summary>
        public int Count
        {
            get
            {
                return _recordCache.Count;
            }
        }

        /// <summary>
        /// Initializes a new RecordCache.
        /// </summary>
        /// <param name="sessionContext">The current session context.</param>
        public RecordCache(IBBSessionContext sessionContext, FieldFormatter fieldFormatter)
        {
            _recordCache = new Dictionary<int, IViewRecord>();
            _sessionContext = sessionContext;
            _fieldFormatter = fieldFormatter;
        }

        /// <summary>
        /// Adds a record to the cache.
        /// </summary>
        /// <param name="id">ID of the record.</param>
        /// <param name="record">Record information that was loaded.</param>
        public void Add(int id, IViewRecord record)
        {
            // Overwrites any record already cached under the ID, unlike the loading paths, which
            // use Dictionary.Add.
            this._recordCache[id] = record;
        }

        /// <summary>
        /// Checks if the record is in our cache.
        /// </summary>
        /// <param name="id">ID of the record to check for.</param>
        /// <returns>True if it exists in the cache.</returns>
        public bool Contains(int id)
        {
            return _recordCache.ContainsKey(id);
        }

        /// <summary>
        /// Updates the cache with the state of the record, loading it if it is not already in there.
        /// </summary>
        /// <param name="id">ID of the record to get.</param>
        /// <returns>The current state of that record, if it exists. Null if record loading fails.</returns>
        public virtual IViewRecord GetRecordById(int id)
        {
            IViewRecord viewRecord = null;

            // Whatever LoadRecord returns is cached, null included, so a null result comes back
            // again until Remove or Clear.
            if (!_recordCache.TryGetValue(id, out viewRecord))
            {
                viewRecord = ViewRecord.LoadRecord(_sessionContext, id, _fieldFormatter);
                _recordCache.Add(id, viewRecord);
            }

            return viewRecord;
        }

        /// <summary>
        /// Gets the records with the specified IDs, loading any that are not yet cached.
        /// </summary>
        /// <returns></returns>
        public virtual List<IViewRecord> GetRecordsById(List<int> ids)
        {

            // The result lists cached records first, in ids order, then newly loaded ones in the
            // order LoadRecords returns them. Empty ids gives an empty list without a load.
            List<IViewRecord> viewRecords = new List<IViewRecord>();

            // Track which records we need to load up.
            List<int> recordsToLoad = new List<int>();

            // First, pull up what we have cached.
            foreach (int id in ids)
            {
                IViewRecord viewRecord = null;

                // Get any cached records.
                if (_recordCache.TryGetValue(id, out viewRecord))
                {
                    viewRecords.Add(viewRecord);
                }
                else
                {
                    // Keep track of which records we still need to cache.
                    recordsToLoad.Add(id);
                }
            }

            // Now lets see if we have anything to load more records for.
            if (recordsToLoad.Any())
            {
                // One batched load covers all misses, instead of one call per ID.
                List<IViewRecord> cachedRecords = ViewRecord.LoadRecords(_sessionContext, recordsToLoad, _fieldFormatter);
                foreach(IViewRecord viewRecord in cachedRecords)
                {
                    // Dictionary.Add throws on a repeated key, so each loaded record must carry a
                    // distinct ID.
                    _recordCache.Add(viewRecord.ID, viewRecord);
                }

                viewRecords.AddRange(cachedRecords);
            }

            return viewRecords;
        }

        /// <summary>
        /// Empties the cache.
        /// </summary>
        public void Clear()
        {
            _recordCache.Clear();
        }

        /// <summary>
        /// Removes a specified record ID from the cache.
        /// </summary>
        /// <param name="id">Record ID to remove.</param>
        public void Remove(int id)
        {
            // Removing an uncached ID does nothing. The next GetRecordById loads the record
            // afresh.
            _recordCache.Remove(id);
        }
    }
}
