/*
 * Holds an address id paired with an optional historical address id.
 */
namespace BelraNor
{
	internal class MappedAddress
	{
		public int AddressId { get; set; }
		public int? HistoricalAddressId { get; set; }
	}
}
