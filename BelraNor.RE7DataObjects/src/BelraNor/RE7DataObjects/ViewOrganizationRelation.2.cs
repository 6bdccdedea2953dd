/*
 * Holds a flat, settable copy of one organization relation for display, with no link to a live
 * data object.
 */
#region

using BelraNor.RE7DataObjects.Contracts;

#endregion

namespace BelraNor.RE7DataObjects
{
    public class ViewOrganizationRelation : IViewOrganizationRelation
    {        public string Position { get; set; }
        public bool IsPrimary { get; set; }
        public string OrganizationName { get; set; }
        public string Industry { get; set; }
        public string Profession { get; set; }
    }
}
