/*
 * Wraps an address-links object together with one address id, so callers can break that address's
 * link without handling the id themselves.
 */
using Eltelix.PIA.RE7.ConstitData;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.RE7DataObjects
{
	public class AddressLinks : IAddressLinks
	{
		private CAddressLinks _addressLinks;
		private int _constitAddressId;

		internal AddressLinks(CAddressLinks addressLinks, int constitAddressId)
		{
			_addressLinks = addressLinks;
			_constitAddressId = constitAddressId;
		}

		public void BreakLink()
		{
			// Ids of zero or below are skipped, so no call is made for them.
			if (_constitAddressId > 0)
				_addressLinks.BreakLink(_constitAddressId);
		}
	}
}
