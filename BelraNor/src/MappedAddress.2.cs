/*
 * Pairs an address ID with an optional historical address ID.
 */
namespace BelraNor
{
    internal class MappedAddress
    {
        public int AddressId { get; set; }
        public int? HistoricalAddressId { get; set; }
    }
}
