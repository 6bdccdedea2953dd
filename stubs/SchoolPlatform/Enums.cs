// Stand-in for the school platform's enum container (clEnum.cEnum): relationship kinds and grade
// level promotion codes, with the values the plug-in names.
namespace clEnum
{
    public static class cEnum
    {
        public enum eUserRelationship : byte
        {
            Parent = 1,
            Child = 2,
            Grandparent = 3,
            Grandchild = 4,
            GreatGrandparent = 5,
            ExSpouse = 6,
            SignificantOther = 7,
            Executor = 8,
            DevelopmentOfficer = 9,
            DevelopmentStaff = 10,
            EAStaff = 11,
            AlumniOfficer = 12,
            Volunteer = 13,
            Partner = 51,
            SecondarySpouse = 56,
            Spouse = 57
        }

        public enum GradeLevelPromotion
        {
            None = 0,
            NextGrade = 1,
            Graduate = 2
        }
    }
}
