/*
 * Plain holder for IViewOrganizationRelation: four text fields and a primary flag, with no logic.
 */
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.RE7DataObjects
{
    public class ViewOrganizationRelation : IViewOrganizationRelation
    {
        public string Position { get; set; }
        public bool IsPrimary { get; set; }
        public string OrganizationName { get; set; }
        public string Industry { get; set; }
        public string Profession { get; set; }
    }
}
