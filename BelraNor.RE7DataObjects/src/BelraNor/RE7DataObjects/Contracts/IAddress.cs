/*
 * Contract for an importable address that carries its own phones and links and is ordered by
 * Sequence, with calls that mark it as primary, alternate or business.
 */
namespace BelraNor.RE7DataObjects.Contracts
{
    public interface IAddress : IImportable, IViewAddress
    {
        IPhones Phones { get; }
        IAddressLinks AddressLinks { get; }
        string Id { get; }
        string AddressId { get; set; }
        int Sequence { get; set; }
        bool SendMail { get; set; }
        void SetAsPrimary();
        void SetAsAlternate(bool updateType); // this is the number 2 address.
        void SetAsBusiness();
        bool IsAlternate { get; }
        void BreakLink();
    }
}
