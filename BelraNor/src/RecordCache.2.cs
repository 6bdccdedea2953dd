/*
 * Keeps view records keyed by integer id, together with the session context and field formatter
 * given at construction.
 */
using System.Collections.Generic;
using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.REAPI;
using clBLL.nCor;
using clBLL.nSync;
using clBLL.nUtility;
using Newtonsoft.Json;
using BelraNor.RE7DataObjects;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor
{
	internal class RecordCache
	{
		Dictionary<int, IViewRecord> _recordCache = new Dictionary<int, IViewRecord>();
		IBBSessionContext _sessionContext;
		FieldFormatter _fieldFormatter;

		public int Count { get { return _recordCache.Count; } }

		public RecordCache(IBBSessionContext sessionContext, FieldFormatter fieldFormatter)
		{
			_sessionContext = sessionContext;
			_fieldFormatter = fieldFormatter;
		}

		public void Add(int id, IViewRecord record)
		{
			// The indexer overwrites an existing entry instead of throwing, so adding an id again
			// replaces its record.
			_recordCache[id] = record;
		}

		public bool Contains(int id)
		{
			return _recordCache.ContainsKey(id);
		}

		public void Clear()
		{
			_recordCache.Clear();
		}

		public void Remove(int id)
		{
			// Removing an id that is not cached does nothing.
			_recordCache.Remove(id);
		}
	}
}
