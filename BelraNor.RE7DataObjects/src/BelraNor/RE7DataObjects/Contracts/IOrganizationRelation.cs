/*
 * Link from a constituent to an organization, with industry, position and profession, a date range
 * held as strings, and flags for primary and former primary.
 */
namespace BelraNor.RE7DataObjects.Contracts
{
    public interface IOrganizationRelation : IImportable
    {
        string Id { get; }
        int ConstitID { get; set; }
        string Industry { get; set; }
        string Position { get; set; }
        string Profession { get; set; }
        bool IsEmployee { get; set; }
        bool IsPrimary { get; set; }
        string DateFrom { get; set; }
        string DateTo { get; set; }
        string OrganizationName { get; set; }
        int OrganizationID { get; set; }
        /// <summary>
        /// Exposed only through the view-address contract, and has no setter.
        /// </summary>
        IViewAddress Address { get; }
        string WebAddress { get; set; }
        int Sequence { get; set; }
        bool WasPrimary { get; set; }
        void CopyFrom(IOrganizationRelation relation);
    }
}
