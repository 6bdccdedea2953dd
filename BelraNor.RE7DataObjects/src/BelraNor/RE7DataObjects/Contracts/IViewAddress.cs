/*
 * Declares an editable address: type, block, city, state, zip code, country and region as strings,
 * a settable primary flag, two read-only flags, and Clear.
 */
namespace BelraNor.RE7DataObjects.Contracts
{
    public interface IViewAddress
    {
        string Type { get; set; }
        string Block { get; set; }
        string City { get; set; }
        string State { get; set; }
        string Zipcode { get; set; }
        string Country { get; set; }
        string Region { get; set; }
        bool IsPrimary { get; set; }
        bool IsBusiness { get; }
        bool IsBlank { get; }
        void Clear();
    }
}
