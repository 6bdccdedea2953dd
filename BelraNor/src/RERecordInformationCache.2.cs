/*
 * Memoises RERecordInformation per record id on top of a RecordCache. The single and batch lookups
 * create an entry only for ids whose record the RecordCache returns, and reuse cached entries
 * after that.
 */
using System.Collections.Generic;
using Eltelix.PIA.RE7.BBInterfaces;
using clBLL.nCor;
using clBLL.nSync;
using clBLL.nUserManagement;
using BelraNor.RE7DataObjects;
using BelraNor.RE7DataObjects.Contracts;
using Eltelix.PIA.RE7.REAPI;

namespace BelraNor
{
	internal class RERecordInformationCache
	{
		RecordCache _recordCache;
		Dictionary<int, RERecordInformation> _informationCache = new Dictionary<int, RERecordInformation>();

		public RERecordInformationCache(RecordCache recordCache)
		{
			_recordCache = recordCache;
		}

		public RERecordInformation GetRecordInformation(int id)
		{
			RERecordInformation information = null;
			// An id with no record returns null and nothing is cached, so a later call tries
			// again.
			if (!_informationCache.TryGetValue(id, out information))
			{
				var record = _recordCache.GetRecordById(id);
				if (record != null)
				{
					information = new RERecordInformation(_recordCache, id);
					_informationCache.Add(id, information);
				}
			}
			return information;
		}

		public Dictionary<int, RERecordInformation> GetRecordInformation(IEnumerable<int> ids)
		{
			var result = new Dictionary<int, RERecordInformation>();
			var newIds = new List<int>();
			RERecordInformation information = null;

			// The ids must be distinct, because a repeated id makes result.Add throw
			// ArgumentException; cached ids are taken directly, and the rest are fetched in one
			// call.
			foreach (var id in ids)
			{
				information = null;
				if (_informationCache.TryGetValue(id, out information))
				{
					result.Add(id, information);
				}
				else
				{
					newIds.Add(id);
				}
			}

			var records = _recordCache.GetRecordsById(newIds);
			foreach (var record in records)
			{
				// Keyed by the ID the returned record carries, so ids with no record are simply
				// missing from the result.
				information = new RERecordInformation(_recordCache, record.ID);
				_informationCache.Add(record.ID, information);
				result.Add(record.ID, information);
			}

			return result;
		}
	}
}
