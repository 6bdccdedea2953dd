using System.Xml.Serialization;

namespace BelraNor.Settings
{
    /// <summary>
    /// Configures how Relationship roles are to be handled during a synchronization.
    /// </summary>
    public sealed class ParentSettings : RE7Streamable
    {
        /// <summary>
        /// These relationship names are fixed string constants held in this class. Changing them
        /// changes the text they represent.
        /// </summary>
        private const string MOTHER = "Mother";
        private const string FATHER = "Father";
        private const string GRANDMOTHER = "Grandmother";
        private const string GRANDFATHER = "Grandfather";
        private const string DAUGHTER = "Daughter";
        private const string SON = "Son";
        /// <summary>
        /// The grandchild names mirror the grandparent names above, one for each gender.
        /// </summary>
        private const string GRANDDAUGHTER = "Granddaughter";
        private const string GRANDSON = "Grandson";

        /// <summary>
        /// When mother and father are in current parent roles and have the same last name,
        /// account for the two as a married couple?
        /// </summary>
        public MarriedCoupleMethod MarriedCoupleMethod { get; set; }

        /// <summary>
        /// The conditions that need to be met to add a constituent code for sending gender specific constituent attributes to RazersEdge.
        /// </summary>
        public ConstituentGenderMode ConstituentGenderMode { get; set; }

        /// <summary>
        /// The default relationship type to set when a relationship of female parent to student is created in RazersEdge.
        /// </summary>
        public string FemaleParentRelationshipType { get; set; }

        /// <summary>
        /// The default relationship type to set when a relationship of male parent to student is created in RazersEdge.
        /// </summary>
        public string MaleParentRelationshipType { get; set; }

        /// <summary>
        /// The default relationship type to set when a relationship of female grandparent to student is created in RazersEdge.
        /// </summary>
        public string FemaleGrandparentRelationshipType { get; set; }

        /// <summary>
        /// The default relationship type to set when a relationship of male grandparent to student is created in RazersEdge.
        /// </summary>
        public string MaleGrandparentRelationshipType { get; set; }

        /// <summary>
        /// The default relationship type to set when a relationship of female student to parent is created in RazersEdge.
        /// </summary>
        public string FemaleChildRelationshipType { get; set; }

        /// <summary>
        /// The default relationship type to set when a relationship of male student to parent is created in RazersEdge.
        /// </summary>
        public string MaleChildRelationshipType { get; set; }

        /// <summary>
        /// The default relationship type to set when a relationship of female student to grandparent is created in RazersEdge.
        /// </summary>
        public string FemaleGrandchildRelationshipType { get; set; }

        /// <summary>
        /// The default relationship type to set when a relationship of male student to grandparent is created in RazersEdge.
        /// </summary>
        public string MaleGrandchildRelationshipType { get; set; }

        /// <summary>
        /// The constituent code to use for parents when a student first enrolls.
        /// </summary>
        public string StudentInitialEnroll_ParentConstituentCode { get; set; }

        /// <summary>
        /// The constituent code to use for grandparents when a student first enrolls.
        /// </summary>
        public string StudentInitialEnroll_GrandparentConstituentCode { get; set; }

        /// <summary>
        /// The constituent code to use for parents when a student school year starts.
        /// </summary>
        public string StudentSchoolYearStarts_ParentConstituentCode { get; set; }

        /// <summary>
        /// The constituent code to use for grandparents when a student school year starts.
        /// </summary>
        public string StudentSchoolYearStarts_GrandparentConstituentCode { get; set; }

        /// <summary>
        /// The date method to use for ending parent constituent codes.
        /// </summary>
        public DateMethod StudentLeaves_EndParentAndGrandparentConstituentCodeMethod { get; set; }

        /// <summary>
        /// The constituent code to use for parents when a student is no longer enrolled.
        /// </summary>
        public string StudentLeaves_ParentConstituentCode { get; set; }

        /// <summary>
        /// The constituent code to use for grandparents when a student is no longer enrolled.
        /// </summary>
        public string StudentLeaves_GrandparentConstituentCode { get; set; }

        /// <summary>
        /// The date method to use for ending parent and grandparent constituent codes.
        /// </summary>
        public DateMethod StudentGraduates_EndParentAndGrandparentConstituentCodeMethod { get; set; }

        /// <summary>
        /// The constituent code to use for parents when a student has graduated.
        /// </summary>
        public string StudentGraduates_ParentConstituentCode { get; set; }

        /// <summary>
        /// The constituent code to use for grandparents when a student has graduated.
        /// </summary>
        public string StudentGraduates_GrandparentConstituentCode { get; set; }
    }
}
