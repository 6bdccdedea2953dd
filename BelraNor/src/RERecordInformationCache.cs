using System.Collections.Generic;
using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.Datalist;
using BelraNor.RE7DataObjects;
using System.Collections;

namespace BelraNor
{
    /// <summary>
    /// Handles cache management for RE record information and loading of the information if not in the cache.
    /// </summary>
    internal class RERecordInformationCache
    {
        /// <summary>
        /// Cache of existing record information.
        /// </summary>
        private Dictionary<int, RERecordInformation> _informationCache = new Dictionary<int, RERecordInformation>();

        /// <summary>
        /// The record cache containing up-to-the-minute information.
        /// </summary>
        private RecordCache _recordCache;

        /// <summary>
        /// Initializes a new RERecordInformationCache object.
        /// </summary>
        /// <param name="recordCache">The RE7 record cache to use for object loading up.</param>
        public RERecordInformationCache(RecordCache recordCache)
        {
            _recordCache = recordCache;
        }

        /// <summary>
        /// Gets the information about an existing record, using the internal cache for performance.
        /// </summary>
        /// <param name="id">ID of the record information to load up.</param>
        /// <returns>Record information.</returns>
        public RERecordInformation GetRecordInformation(int id)
        {
            // Returns null when the record cache yields no record for the ID. Nothing is stored
            // here in that case, so each later call asks the record cache again.
            RERecordInformation info = null;
            if (!_informationCache.TryGetValue(id, out info))
            {
                if (_recordCache.GetRecordById(id) != null)
                {
                    info = new RERecordInformation(_recordCache, id);
                    _informationCache.Add(id, info);
                }
            }

            return info;
        }

        /// <summary>
        /// Gets the information about existing records, using the internal cache for performance.
        /// </summary>
        /// <param name="ids">List of record IDs to get RE information about.</param>
        /// <returns>List of record information.</returns>
        public Dictionary<int, RERecordInformation> GetRecordInformation(IEnumerable<int> ids)
        {
            Dictionary<int, RERecordInformation> results = new Dictionary<int, RERecordInformation>();

            List<int> recordsToFetch = new List<int>();

            // ids should be distinct, because a repeated ID makes a dictionary Add throw.
            foreach (int id in ids)
            {
                RERecordInformation info = null;
                if (_informationCache.TryGetValue(id, out info))
                {
                    results.Add(id, info);
                }
                else
                {
                    recordsToFetch.Add(id);
                }
            }

            // Only IDs missing from this cache are requested, and the record cache loads just the
            // ones it doesn't hold. An empty request returns an empty list without a load.
            IList<RE7DataObjects.Contracts.IViewRecord> recordDetails = _recordCache.GetRecordsById(recordsToFetch);

            foreach (RE7DataObjects.Contracts.IViewRecord record in recordDetails)
            {
                RERecordInformation info = new RERecordInformation(_recordCache, record.ID);
                _informationCache.Add(record.ID, info);
                results.Add(record.ID, info);
            }

            return results;
        }
    }
}
