/*
 * Exposes a single call, BreakLink, that detaches an address's links.
 */
namespace BelraNor.RE7DataObjects.Contracts
{
    public interface IAddressLinks
    {
        void BreakLink();
    }
}
