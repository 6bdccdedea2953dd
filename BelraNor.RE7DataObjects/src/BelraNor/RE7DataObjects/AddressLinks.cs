/*
 * Wraps a CAddressLinks object together with one constituent address id, fixed at construction, so
 * that a caller can break that address's link with a single call that takes no arguments.
 */
using Eltelix.PIA.RE7.ConstitData;

namespace BelraNor.RE7DataObjects
{
    public class AddressLinks : Contracts.IAddressLinks
    {
        #region Private Members

        private CAddressLinks _addressLinks;

        private int _constitAddressId;

        #endregion

        #region Constructor

        internal AddressLinks(CAddressLinks addressLinks, int constitAddressId)
        {
            this._addressLinks = addressLinks;
            this._constitAddressId = constitAddressId;
        }

        #endregion

        #region Public Methods

        public void BreakLink()
        {
            // An id of zero or less skips the call entirely, so BreakLink on the wrapped object is
            // only ever called with a positive id.
            if (this._constitAddressId > 0)
            {
                this._addressLinks.BreakLink(this._constitAddressId);
            }
        }

        #endregion
    }
}
