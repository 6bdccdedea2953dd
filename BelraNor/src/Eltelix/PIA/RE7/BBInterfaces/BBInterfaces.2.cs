/*
 * Declares managed views of COM interfaces and enumerations for talking to a host application
 * through interop. A shell host hands out a session context, which exposes a transactor with
 * BeginTrans and Commit and a security object for supervisor checks. A second session-context
 * interface reads environment settings keyed by EBBEnvironmentOptions. The GUIDs and DispIds must
 * match the native type library, because the runtime uses the GUID as the interface ID in
 * QueryInterface and the DispId to reach each member through IDispatch.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Eltelix.PIA.RE7.BBInterfaces
{
    /// <summary>
    /// No InterfaceType is given, so the interface is treated as dual. Calls bind through vtable
    /// slots taken in declaration order, so inserting or reordering members changes which native
    /// method is called.
    /// </summary>
    [ComImport, GuidAttribute("DEF4E461-4E47-11D2-BCC0-00E0290E1347")]
    public interface IBBTransactor
    {
        /// <summary>
        /// The description is marshaled as a BSTR and marked Optional so COM callers may omit it.
        /// </summary>
        [DispId(0x60030002)]
        void BeginTrans([In, Optional, MarshalAs(UnmanagedType.BStr)] string sDescription);
        [DispId(0x60030003)]
        void Commit();
    }

    [ComImport, GuidAttribute("0069592C-03C3-499D-8560-C5609514950C")]
    public interface IBBSessionContext2
    {
        /// <summary>
        /// IndexerName makes the indexer appear to COM as the property SessionEnvironment. The
        /// option is sent as its int value, so eo_BBHosting is 0, and the VARIANT result comes back
        /// as object for the caller to cast.
        /// </summary>
        [IndexerName("SessionEnvironment")]
        object this[[In] EBBEnvironmentOptions lEnvironmentOption]{[return: MarshalAs(UnmanagedType.Struct)] [DispId(0x60030006)] get;}
    }

    /// <summary>
    /// InterfaceIsIDispatch makes every call late-bound through IDispatch::Invoke, so here only the
    /// DispIds, not member order, decide which native property is read.
    /// </summary>
    [ComImport, GuidAttribute("9C06FD18-0D04-11D2-BC7D-00E0290E1347"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IBBSessionContext
    {
        /// <summary>
        /// Both getters return interface pointers wrapped as runtime callable wrappers; casting one
        /// to another ComImport interface performs a QueryInterface.
        /// </summary>
        IBBTransactor Transactor{[return: MarshalAs(UnmanagedType.Interface)] [DispId(0x6803000B)] get;}
        IBBSecurityAccess Security{[return: MarshalAs(UnmanagedType.Interface)] [DispId(0x68030028)] get;}
    }

    [ComImport, GuidAttribute("659ADB4F-33CA-11D3-9062-00C04F75D3B8")]
    public interface IBBShellHost
    {
        /// <summary>
        /// Entry point for reaching the session context and, through it, the transactor and
        /// security objects.
        /// </summary>
        IBBSessionContext SessionContext{[return: MarshalAs(UnmanagedType.Interface)] [DispId(0x68030003)] get;}
    }

    [ComImport, GuidAttribute("604F98BB-7EFD-11D2-BC71-00E0290E1343")]
    public interface IBBSecurityAccess
    {
        /// <summary>
        /// The return is marshaled as a VARIANT_BOOL, the default for bool on a COM interface; C#
        /// callers that leave out UserID pass 0.
        /// </summary>
        [DispId(0x60030018)]
        bool HasSuperVisorRights([In] int UserID = 0);
    }

    [ComImport, Guid("65248E45-A58A-4131-BAE5-1BD6E550CC57")]
    public interface IBBCOMRoomate
    {
        /// <summary>
        /// Takes a ProgID as a BSTR and returns the created object's IDispatch pointer as object,
        /// so callers use late binding or cast it to a ComImport interface.
        /// </summary>
        [DispId(0x60030000)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object CreateObjectInSameApartment([In, MarshalAs(UnmanagedType.BStr)] string progid);
    }

    /// <summary>
    /// Code table numbers as ints. Values 1 through 0x44 run without gaps even where written in
    /// decimal, e.g. 20 follows 0x13 and 30 follows 0x1d. The second block starts at 0x1388 (5000)
    /// and runs to 0x140f.
    /// </summary>
    [Guid("1744D7F9-C04C-11D2-BD15-00E0290E1347")]
    public enum ECodeTableNumbers : int
    {
        tbnumAwards = 1,
        tbnumClosingCodes = 2,
        tbnumActionStatus = 3,
        tbnumActions = 4,
        tbnumCountry = 5,
        tbnumDegrees = 6,
        tbnumHonMemTypes = 7,
        tbnumIncome = 8,
        tbnumVolunteerSkills = 9,
        tbnumNationalities = 10,
        tbnumFaculties = 11,
        tbnumSpecialInterests = 12,
        tbnumTarget = 13,
        tbnumClassifications = 14,
        tbnumRatings = 15,
        tbnumProspectInterests = 0x10,
        tbnumFinancialDataTypes = 0x11,
        tbnumInformationSources = 0x12,
        tbnumTypeofGift = 0x13,
        tbnumInstruments = 20,
        tbnumPurposes = 0x15,
        tbnumVolunteerTypes = 0x16,
        tbnumVolunteerStatus = 0x17,
        tbnumVolunteerSkillLevels = 0x18,
        tbnumVolunteerLicenseTypes = 0x19,
        tbnumVolunteerCourses = 0x1a,
        tbnumCertifications = 0x1b,
        tbnumVolunteerInterests = 0x1c,
        tbnumDepartments = 0x1d,
        tbnumLocations = 30,
        tbnumVolunteerPositions = 0x1f,
        tbnumContactTypes = 0x20,
        tbnumBenefits = 0x21,
        tbnumReasonDropped = 0x22,
        tbnumSpecialEventTypes = 0x23,
        tbnumSpecialEventGroups = 0x24,
        tbnumSpecialEventUnits = 0x25,
        tbnumParticipantTypes = 0x26,
        tbnumParticipantStatus = 0x27,
        tbnumSpecialEventExpenses = 40,
        tbnumNotepadTypes = 0x29,
        tbnumExpenseTypes = 0x2a,
        tbnumConstituencies = 0x2b,
        tbnumAgencies = 0x2c,
        tbnumFundCategories = 0x2d,
        tbnumProposalStatus = 0x2e,
        tbnumAddrSalTypes = 0x2f,
        tbnumGiftCodes = 0x30,
        tbnumGiftSizeAnalysisCodes = 0x31,
        tbnumDivisions = 50,
        tbnumTeams = 0x33,
        tbnumLodgings = 0x34,
        tbnumDonorAgeAnalysisCodes = 0x35,
        tbnumDonorCategoriesTable1 = 0x36,
        tbnumDonorCategoriesTable2 = 0x37,
        tbnumDonorCategoriesTable3 = 0x38,
        tbnumSubjectofStudy = 0x39,
        tbnumClassofDegree = 0x3a,
        tbnumVATTaxRate = 0x3b,
        tbnumSources = 60,
        tbnumRejectionCodes = 0x3d,
        tbnumFutureUse3 = 0x3e,
        tbnumFutureUse4 = 0x3f,
        tbnumFutureUse5 = 0x40,
        tbnumFutureUse6 = 0x41,
        tbnumFutureUse7 = 0x42,
        tbnumFutureUse8 = 0x43,
        tbnumFutureUse9 = 0x44,
        tbnumCurrencyTypes = 0x1388,
        tbnumCounties = 0x1389,
        tbnumCreditCards = 0x138a,
        tbnumEthnicities = 0x138b,
        tbnumFutureUse10 = 0x138c,
        tbnumIndustries = 0x138d,
        tbnumProfessions = 0x138e,
        tbnumRegions = 0x138f,
        tbnumRelationships = 0x1390,
        tbnumReligions = 0x1391,
        tbnumSchools = 0x1392,
        tbnumSchoolTypes = 0x1393,
        tbnumSuffixes = 0x1394,
        tbnumTitles = 0x1395,
        tbnumPhoneTypes = 0x1396,
        tbnumAddressTypes = 0x1397,
        tbnumAddressInfoSources = 0x1398,
        tbnumMailTypes = 0x1399,
        tbnumMaritalStatus = 0x139a,
        tbnumAffiliations = 0x139b,
        tbnumGLGiftTypes = 0x139c,
        tbnumFutureUse12 = 0x139d,
        tbnumFutureUse13 = 0x139e,
        tbnumFutureUse14 = 0x139f,
        tbnumFutureUse15 = 0x13a0,
        tbnumFutureUse16 = 0x13a1,
        tbnumFutureUse17 = 0x13a2,
        tbnumFutureUse18 = 0x13a3,
        tbnumFutureUse19 = 0x13a4,
        tbnumFutureUse20 = 0x13a5,
        tbnumFutureUse21 = 0x13a6,
        tbnumFutureUse22 = 0x13a7,
        tbnumFutureUse23 = 0x13a8,
        tbnumFutureUse24 = 0x13a9,
        tbnumFutureUse25 = 0x13aa,
        tbnumFutureUse26 = 0x13ab,
        tbnumFutureUse27 = 0x13ac,
        tbnumFutureUse28 = 0x13ad,
        tbnumFutureUse29 = 0x13ae,
        tbnumCampaignCategory = 0x13af,
        tbnumCampaignGoalDescriptions = 0x13b0,
        tbnumFundGoalDescriptions = 0x13b1,
        tbnumAppealCategory = 0x13b2,
        tbnumPackageCategory = 0x13b3,
        tbnumSolicitCode = 0x13b4,
        tbnumGiftNotepadTypes = 0x13b5,
        tbnumMembershipCategories = 0x13b6,
        tbnumMembershipPrograms = 0x13b7,
        tbnumMembershipSubcategories = 0x13b8,
        tbnumStates = 0x13b9,
        tbnumSuburb = 0x13ba,
        tbnumNZCity = 0x13bb,
        tbnumAliasTypes = 0x13bc,
        tbnumGiftSubTypes = 0x13bd,
        tbnumGiftLetters = 0x13be,
        tbnumActionLetters = 0x13bf,
        tbnumMembershipLetters = 0x13c0,
        tbnumEventNotepadTypes = 0x13c1,
        tbnumVolunteerMedicalItems = 0x13c2,
        tbnumVolunteerSpecialNeeds = 0x13c3,
        tbnumVolunteerChecklistItems = 0x13c4,
        tbnumVolunteerChecklistLetters = 0x13c5,
        tbnumVolunteerCategory = 0x13c6,
        tbnumVolunteerTask = 0x13c7,
        tbnumVolunteerRating = 0x13c8,
        tbnumEventMenuItems = 0x13c9,
        tbnumEventAwards = 0x13ca,
        tbnumEventRegResponse = 0x13cb,
        /// <summary>
        /// 0x13cc is skipped between this member and the one above, so casting 5068 to
        /// ECodeTableNumbers gives an unnamed value.
        /// </summary>
        tbnumTravelType = 0x13cd,
        tbnumTravelName = 0x13ce,
        tbnumEventVendorPurpose = 0x13cf,
        tbnumEventVendorRating = 0x13d0,
        tbnumMediaType = 0x13d1,
        tbnumSportingEventLocation = 0x13d2,
        tbnumSportingEventPosition = 0x13d3,
        tbnumAppealResponse = 0x13d4,
        tbnumCovenantRenewalLetters = 0x13d5,
        tbnumVolunteerVehicleType = 0x13d6,
        tbnumMajorMinor = 0x13d7,
        tbnumEducationStatus = 0x13d8,
        tbnumSolicitorType = 0x13d9,
        tbnumActionLocations = 0x13da,
        tbnumMembershipCardsType = 0x13db,
        tbnumEventLetters = 0x13dc,
        tbnumHonMemLetters = 0x13dd,
        tbnumConstituentLetters = 0x13de,
        tbnumBanks = 0x13df,
        tbnumProspectStatus = 0x13e0,
        tbnumOrganizationType = 0x13e1,
        tbnumProposalReason = 0x13e2,
        tbnumSolicitorGoalCategory = 0x13e3,
        tbnumReceiptActions = 0x13e4,
        tbnumRERatingCategory = 0x13e5,
        tbnumProposalRatings = 0x13e6,
        tbnumAppealLetters = 0x13e7,
        tbnumDDISources = 0x13e8,
        tbnumReceiptStacks = 0x13e9,
        tbnumTaxPayerStatus = 0x13ea,
        tbnumDeclarationIndicator = 0x13eb,
        tbnumFundTypes = 0x13ec,
        tbnumActionNotepadTypes = 0x13ed,
        tbnumProposalNotepadTypes = 0x13ee,
        tbnumAssetTypes = 0x13ef,
        tbnumPlannedGiftStatuses = 0x13f0,
        tbnumPooledIncomeFunds = 0x13f1,
        tbnumUWSICCodes = 0x13f2,
        tbnumUWNCCSubsidiaryCodes = 0x13f3,
        tbnumUWPayoutStatuses = 0x13f4,
        tbnumUWVendorCodes = 0x13f5,
        tbnumUWEligibilityCodes = 0x13f6,
        tbnumUWStructureCodes1 = 0x13f7,
        tbnumUWStructureCodes2 = 0x13f8,
        tbnumUWStructureCodes3 = 0x13f9,
        tbnumUWStructureCodes4 = 0x13fa,
        tbnumUWStructureCodes5 = 0x13fb,
        tbnumUWStructureCodes6 = 0x13fc,
        tbnumUWDesignationCodes = 0x13fd,
        tbnumUWGroupCodes = 0x13fe,
        tbnumActionIssue = 0x13ff,
        tbnumActionDeliveryMethod = 0x1400,
        tbnumActionAlertTitle = 0x1401,
        tbnumWishStatus = 0x1402,
        tbnumWishIncompleteStatus = 0x1403,
        tbnumWishCategory = 0x1404,
        tbnumWishNationalype = 0x1405,
        tbnumWishLocalType = 0x1406,
        tbnumWishIllnessDescription = 0x1407,
        tbnumWishFamilyUnit = 0x1408,
        tbnumWishPrimaryLanguage = 0x1409,
        tbnumWishExpenseType = 0x140a,
        tbnumTaxClaimAdjustment = 0x140b,
        tbnumLifeInsurancePolicyType = 0x140c,
        tbnumWishReferralCategory = 0x140d,
        tbnumSMSShortCode = 0x140e,
        tbnumDeclarationSource = 0x140f
    }

    /// <summary>
    /// The implicit values 0, 1 and 2 are what reach the SessionEnvironment indexer, so adding a
    /// member anywhere but the end changes the number sent for the ones after it.
    /// </summary>
    [Guid("FCED7B78-8835-4B06-94B4-55A4C55FDB0A")]
    public enum EBBEnvironmentOptions
    {
        eo_BBHosting = 0,
        eo_FuzzyMatching,
        eo_SEPASetting
    }

    /// <summary>
    /// Each member except BYPASS_ALL is a single bit, so flags are combined with | and tested with
    /// &amp;: BYPASS_FUND | BYPASS_NOTEPAD is 5, and 5 &amp; BYPASS_NOTEPAD is nonzero. There is no
    /// [Flags] attribute, so ToString on a combination prints the number rather than member names.
    /// </summary>
    [Guid("50F4B5C1-8633-11D3-BDAC-00C04F20D2DD")]
    public enum BYPASS_FLAG : int
    {
        BYPASS_FUND = 1,
        BYPASS_CONSTITUENCY = 2,
        BYPASS_NOTEPAD = 4,
        BYPASS_OBJECT = 8,
        BYPASS_REPORT_SECURITY = 0x10,
        BYPASS_GIFT_FROM_BATCH = 0x20,
        BYPASS_LOCKS = 0x40,
        BYPASS_REQUIRED_ATTRIBUTES = 0x80,
        BYPASS_INACTIVE_TABLE_ENTRY = 0x100,
        BYPASS_DONTGETDATES = 0x200,
        BYPASS_DONTGETIMPORTID = 0x400,
        BYPASS_DONTVALIDATEUNIQUEFIELDS = 0x800,
        BYPASS_USECODECACHE = 0x1000,
        BYPASS_USER_REQUIRED_FIELDS = 0x2000,
        BYPASS_GIFT_DEFAULTS = 0x4000,
        BYPASS_IS_CONSTITUENT_CHECK_FOR_SECURITY = 0x8000,
        BYPASS_READONLY_FULLNAME = 0x10000,
        BYPASS_READONLY_FULLADDRESS = 0x20000,
        BYPASS_NOAUTO_TIMESTAMP_USERSTAMP = 0x40000,
        BYPASS_NOUPDATE_IF_NO_FIELDS_DIRTY = 0x80000,
        BYPASS_RELATION_REFRESH = 0x100000,
        BYPASS_GIFT_CREATEGLDISTRIBUTIONS = 0x200000,
        BYPASS_PROPOSALPURPOSE = 0x400000,
        BYPASS_EEREINTEGRATION = 0x800000,
        BYPASS_FOR_OUTPUT = 0x1000000,
        BYPASS_CONSTITUENT_FROM_BATCH = 0x2000000,
        BYPASS_DATA_SECURITY_MASKING = 0x4000000,
        BYPASS_ACTIONTYPE = 0x8000000,
        /// <summary>
        /// A fixed mask written as a literal, not built from the members above; adding a new flag
        /// does not add it here.
        /// </summary>
        BYPASS_ALL = 0xa1df
    }
}
