/*
 * Holds a flat, settable copy of one education relation for display. It has no link to a live data
 * object, so changes here are not saved anywhere.
 */
#region

using BelraNor.RE7DataObjects.Contracts;

#endregion

namespace BelraNor.RE7DataObjects
{
    public class ViewEducationRelation : IViewEducationRelation
    {        public int ID { get; set; }
        public string School { get; set; }
        public string ClassOf { get; set; }
        /// <summary>
        /// The dates are held as text, so no parsing or checking happens in this class.
        /// </summary>
        public string DateEntered { get; set; }
        public string DateGraduated { get; set; }
        public string DateLeft { get; set; }
        public string Status { get; set; }
        public string Degree { get; set; }
        public string Major { get; set; }
        public string Minor { get; set; }
    }
}
