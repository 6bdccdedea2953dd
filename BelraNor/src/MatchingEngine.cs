/*
 * Holds match results as view records and as summary items. A SummaryMatchResult is built by
 * converting each view record of a MatchResult, in order, and copying its quick-match flag.
 */
using System.Collections.Generic;
using Eltelix.PIA.RE7.BBInterfaces;
using BelraNor.RE7DataObjects;
using BelraNor.RE7DataObjects.Contracts;
using BelraNor.Settings;

namespace BelraNor
{
	internal class MatchResult
	{
		IList<IViewRecord> _matches;

		public bool IsQuickMatch { get; set; }
		public IList<IViewRecord> Matches
		{
			get
			{
				// The getter never returns null: an unset list, or one set to null, is replaced by
				// a new empty list on the first read.
				if (_matches == null)
				{
					_matches = new List<IViewRecord>();
				}
				return _matches;
			}
			set { _matches = value; }
		}
	}

	internal class SummaryMatchResult
	{
		public bool IsQuickMatch { get; set; }
		public IList<SummaryItem> Matches { get; set; }

		public SummaryMatchResult()
		{
		}

		public SummaryMatchResult(MatchResult result)
		{
			this.Matches = new List<SummaryItem>();
			foreach (var match in result.Matches)
			{
				Matches.Add(new SummaryItem(match));
			}
			this.IsQuickMatch = result.IsQuickMatch;
		}
	}
}
