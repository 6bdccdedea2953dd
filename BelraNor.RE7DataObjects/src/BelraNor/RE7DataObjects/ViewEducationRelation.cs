/*
 * Flat display holder behind IViewEducationRelation. Every value except ID is a plain string,
 * dates included, so nothing is parsed or validated here.
 */
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.RE7DataObjects
{
    public class ViewEducationRelation : IViewEducationRelation
    {
        public int ID { get; set; }
        public string School { get; set; }
        public string ClassOf { get; set; }
        public string DateEntered { get; set; }
        public string DateGraduated { get; set; }
        public string DateLeft { get; set; }
        public string Status { get; set; }
        public string Degree { get; set; }
        public string Major { get; set; }
        public string Minor { get; set; }
    }
}
