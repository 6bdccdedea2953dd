/*
 * Holds a session context and two caches that map names to lists of integer ids.
 */
using System;
using System.Collections.Generic;
using clBLL;
using clBLL.nAppeals;
using clBLL.nCor;
using clBLL.nDonations;
using clBLL.nEvents;
using clBLL.nGiving;
using clBLL.nGIK;
using clBLL.nMembership;
using clBLL.nRevenue;
using clBLL.nSync;
using clBLL.nUtility;
using clBLL.nUserDefinedFields;
using clBLL.nUserManagement;
using clBLL.nProspectManagement;
using clBLL.nSchoolManagement;
using Eltelix.PIA.RE7.BBInterfaces;
using BelraNor.Settings;

namespace BelraNor
{
	class PotentialMatchCache
	{
		/// <summary>
		/// Keys compare case-insensitively under the current culture, so "Smith" and "SMITH" share
		/// one entry.
		/// </summary>
		Dictionary<String, List<int>> lastNameSearchCache = new Dictionary<String, List<int>>(StringComparer.CurrentCultureIgnoreCase);
		Dictionary<String, List<int>> firstNameSearchCache = new Dictionary<String, List<int>>(StringComparer.CurrentCultureIgnoreCase);
		IBBSessionContext sessionContext;

		public PotentialMatchCache(IBBSessionContext sessionContext)
		{
			this.sessionContext = sessionContext;
		}
	}
}
