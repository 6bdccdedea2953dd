/*
 * Pairs a SummaryItem record with a MatchingDependencyType value; both are freely settable, with
 * no validation or defaults beyond the type defaults.
 */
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

namespace BelraNor
{
	public class MatchingDependency
	{
		public SummaryItem Record
		{
			get;
			set;
		}
		public MatchingDependencyType DependencyType
		{
			get;
			set;
		}
	}
}
