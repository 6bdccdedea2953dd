/*
 * Lists base role identifiers as named int constants. The numbers are set by hand, not in
 * sequence, with large gaps between groups, so a raw int cast to BaseRoles can yield a value with
 * no name; Enum.IsDefined tells the two apart.
 */
namespace BelraNor
{
    /// <summary>
    /// Values are not powers of two, so combining roles with | gives a misleading number: Student |
    /// Teacher is 14 | 15 = 15, which is just Teacher. Current, past, pending, parent and
    /// grandparent forms are each a separate member.
    /// </summary>
    public enum BaseRoles : int
    {
        AllSchool = 1,
        Student = 14,
        Teacher = 15,
        Parent = 16,
        Alumni = 17,
        Coach = 18,
        Public = 20,
        IncomingStudent = 22,
        ParentOfIncomingStudent = 23,
        NonTeachingStaff = 332,
        Candidate = 554,
        PastCandidate = 555,
        Trustee = 556,
        PastTrustee = 557,
        PastTeacher = 559,
        PastNonTeachingStaff = 560,
        PastCoach = 561,
        PastStudent = 562,
        ParentOfCandidate = 563,
        ParentOfPastCandidate = 564,
        ParentOfPastStudent = 565,
        ParentOfAlumni = 566,
        Official = 1579,
        PastOfficial = 1580,
        Advisor = 4337,
        PastAdvisor = 4338,
        DormSupervisor = 4343,
        PastDormSupervisor = 4344,
        ActivityLeader = 4623,
        PastActivityLeader = 4624,
        EducationalConsultant = 10102,
        PendingTeacher = 10114,
        PendingCoach = 10115,
        PendingNonTeachingStaff = 10116,
        PendingAdvisor = 10117,
        PendingDormSupervisor = 10118,
        PendingActivityLeader = 10119,
        Grandparent = 10180,
        GrandparentOfIncomingStudent = 10181,
        GrandparentOfCandidate = 10182,
        GrandparentOfPastCandidate = 10183,
        GrandparentOfPastStudent = 10184,
        GrandparentOfAlumni = 10185,
    }
}
