/*
 * Pairs an address after an update with its earlier, historical form.
 */
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.RE7DataObjects
{
	public class ChangedAddressInfo
	{
		public IAddress UpdatedAddress { get; set; }
		public IAddress HistoricalAddress { get; set; }
	}
}
