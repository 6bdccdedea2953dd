namespace BelraNor
{
    /// <summary>
    /// One kind of information compared when matching; MatchDefinitions puts each in a
    /// MatchInformationClass.
    /// </summary>
    public enum MatchInformationType
    {
        LastName,
        FirstName,
        MiddleName,
        Nickname,
        MaidenName,
        Suffix,
        BirthDate,
        Gender,
        JobTitle,
        Organization,
        School,
        GraduatingClass,
        AddressBlock,
        ZipCode,
        City,
        PhoneNumber,
        EmailFirstPart,
        EmailAddress,
        WebSite,
        FirstInitial,
        MiddleInitial
    }
}
