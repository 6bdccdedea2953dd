#pragma warning disable 109

namespace Eltelix.PIA.RE7.BBInterfaces {
    using System.Runtime.InteropServices;
    using System.Security;
    
    /// <summary>
    /// Each BYPASS_ member is a distinct power of two, so members combine with bitwise OR, for
    /// example BYPASS_FUND | BYPASS_LOCKS gives 1 + 64 = 65. The enum has no Flags attribute, so
    /// ToString on such a combination prints the number 65 rather than member names.
    /// </summary>
    [GuidAttribute("50F4B5C1-8633-11D3-BDAC-00C04F20D2DD")]
    public enum BYPASS_FLAG {
        
        /// <summary>
        /// Bit 0. Each following member doubles the value of the one before it, up to
        /// BYPASS_ACTIONTYPE.
        /// </summary>
        BYPASS_FUND = 1,
        
        BYPASS_CONSTITUENCY = 2,
        
        BYPASS_NOTEPAD = 4,
        
        BYPASS_OBJECT = 8,
        
        BYPASS_REPORT_SECURITY = 16,
        
        BYPASS_GIFT_FROM_BATCH = 32,
        
        /// <summary>
        /// Value 64 is bit 6, which is part of the BYPASS_ALL mask.
        /// </summary>
        BYPASS_LOCKS = 64,
        
        BYPASS_REQUIRED_ATTRIBUTES = 128,
        
        BYPASS_INACTIVE_TABLE_ENTRY = 256,
        
        /// <summary>
        /// Value 512 is bit 9. It is one of the bits the BYPASS_ALL mask leaves out, so it must be
        /// ORed in explicitly when needed.
        /// </summary>
        BYPASS_DONTGETDATES = 512,
        
        BYPASS_DONTGETIMPORTID = 1024,
        
        BYPASS_DONTVALIDATEUNIQUEFIELDS = 2048,
        
        BYPASS_USECODECACHE = 4096,
        
        BYPASS_USER_REQUIRED_FIELDS = 8192,
        
        BYPASS_GIFT_DEFAULTS = 16384,
        
        BYPASS_IS_CONSTITUENT_CHECK_FOR_SECURITY = 32768,
        
        BYPASS_READONLY_FULLNAME = 65536,
        
        BYPASS_READONLY_FULLADDRESS = 131072,
        
        BYPASS_NOAUTO_TIMESTAMP_USERSTAMP = 262144,
        
        BYPASS_NOUPDATE_IF_NO_FIELDS_DIRTY = 524288,
        
        BYPASS_RELATION_REFRESH = 1048576,
        
        BYPASS_GIFT_CREATEGLDISTRIBUTIONS = 2097152,
        
        BYPASS_PROPOSALPURPOSE = 4194304,
        
        BYPASS_EEREINTEGRATION = 8388608,
        
        BYPASS_FOR_OUTPUT = 16777216,
        
        BYPASS_CONSTITUENT_FROM_BATCH = 33554432,
        
        BYPASS_DATA_SECURITY_MASKING = 67108864,
        
        /// <summary>
        /// Bit 27, the highest of the BYPASS_ bits.
        /// </summary>
        BYPASS_ACTIONTYPE = 134217728,
        
        /// <summary>
        /// A fixed mask, not every flag. 1+2+4+8+16+64+128+256+8192+32768 = 41439, so 32, 512 and
        /// most higher flags are not included, and adding a flag leaves this value unchanged.
        /// </summary>
        BYPASS_ALL = 41439,

        /// <summary>
        /// Value 2^28 continues the bit sequence after BYPASS_ACTIONTYPE. It is larger than 41439,
        /// so BYPASS_ALL never includes it.
        /// </summary>
        byConstituent = 268435456,

        /// <summary>
        /// Value 2^29, the highest bit in this enum. It still fits in a signed 32-bit int, the
        /// default underlying type.
        /// </summary>
        byPackage = 536870912,
    }
    
    /// <summary>
    /// No member has an explicit value, so they take 0, 1 and 2 in declaration order. Reordering or
    /// inserting a member changes the number sent to the host.
    /// </summary>
    [GuidAttribute("FCED7B78-8835-4B06-94B4-55A4C55FDB0A")]
    public enum EBBEnvironmentOptions {
        
        /// <summary>
        /// Value 0. Passing it to the SessionEnvironment indexer sends index 0 across COM.
        /// </summary>
        eo_BBHosting,
        
        eo_FuzzyMatching,
        
        /// <summary>
        /// Value 2, the last option. The indexer in IBBSessionContext2 takes this enum as its
        /// index.
        /// </summary>
        eo_SEPASetting,
    }
    
    /// <summary>
    /// Every member has an explicit value, in two blocks: 1 to 68, then from 5000 to 5135. The
    /// number itself is what goes to the host, so editing a value changes which table is requested.
    /// </summary>
    [GuidAttribute("1744D7F9-C04C-11D2-BD15-00E0290E1347")]
    public enum ECodeTableNumbers {
        
        /// <summary>
        /// First member of the low block, which runs without gaps from 1 to 68.
        /// </summary>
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
        
        tbnumProspectInterests = 16,
        
        tbnumFinancialDataTypes = 17,
        
        tbnumInformationSources = 18,
        
        tbnumTypeofGift = 19,
        
        tbnumInstruments = 20,
        
        tbnumPurposes = 21,
        
        tbnumVolunteerTypes = 22,
        
        tbnumVolunteerStatus = 23,
        
        tbnumVolunteerSkillLevels = 24,
        
        tbnumVolunteerLicenseTypes = 25,
        
        tbnumVolunteerCourses = 26,
        
        tbnumCertifications = 27,
        
        tbnumVolunteerInterests = 28,
        
        tbnumDepartments = 29,
        
        tbnumLocations = 30,
        
        tbnumVolunteerPositions = 31,
        
        tbnumContactTypes = 32,
        
        tbnumBenefits = 33,
        
        tbnumReasonDropped = 34,
        
        tbnumSpecialEventTypes = 35,
        
        tbnumSpecialEventGroups = 36,
        
        tbnumSpecialEventUnits = 37,
        
        tbnumParticipantTypes = 38,
        
        tbnumParticipantStatus = 39,
        
        tbnumSpecialEventExpenses = 40,
        
        tbnumNotepadTypes = 41,
        
        tbnumExpenseTypes = 42,
        
        tbnumConstituencies = 43,
        
        tbnumAgencies = 44,
        
        tbnumFundCategories = 45,
        
        tbnumProposalStatus = 46,
        
        tbnumAddrSalTypes = 47,
        
        tbnumGiftCodes = 48,
        
        tbnumGiftSizeAnalysisCodes = 49,
        
        tbnumDivisions = 50,
        
        tbnumTeams = 51,
        
        tbnumLodgings = 52,
        
        tbnumDonorAgeAnalysisCodes = 53,
        
        tbnumDonorCategoriesTable1 = 54,
        
        tbnumDonorCategoriesTable2 = 55,
        
        tbnumDonorCategoriesTable3 = 56,
        
        tbnumSubjectofStudy = 57,
        
        tbnumClassofDegree = 58,
        
        tbnumVATTaxRate = 59,
        
        tbnumSources = 60,
        
        tbnumRejectionCodes = 61,
        
        /// <summary>
        /// The low block's FutureUse entries run 62 through 68 and close the block.
        /// </summary>
        tbnumFutureUse3 = 62,
        
        tbnumFutureUse4 = 63,
        
        tbnumFutureUse5 = 64,
        
        tbnumFutureUse6 = 65,
        
        tbnumFutureUse7 = 66,
        
        tbnumFutureUse8 = 67,
        
        tbnumFutureUse9 = 68,
        
        /// <summary>
        /// Start of the high block. Numbering jumps from 68 to 5000 here.
        /// </summary>
        tbnumCurrencyTypes = 5000,
        
        tbnumCounties = 5001,
        
        tbnumCreditCards = 5002,
        
        tbnumEthnicities = 5003,
        
        tbnumFutureUse10 = 5004,
        
        tbnumIndustries = 5005,
        
        tbnumProfessions = 5006,
        
        tbnumRegions = 5007,
        
        tbnumRelationships = 5008,
        
        tbnumReligions = 5009,
        
        tbnumSchools = 5010,
        
        tbnumSchoolTypes = 5011,
        
        tbnumSuffixes = 5012,
        
        tbnumTitles = 5013,
        
        /// <summary>
        /// The table AddressSettings uses to turn phone type names into entry ids.
        /// </summary>
        tbnumPhoneTypes = 5014,
        
        /// <summary>
        /// Value 5015, directly after tbnumPhoneTypes at 5014.
        /// </summary>
        tbnumAddressTypes = 5015,
        
        tbnumAddressInfoSources = 5016,
        
        tbnumMailTypes = 5017,
        
        tbnumMaritalStatus = 5018,
        
        tbnumAffiliations = 5019,
        
        tbnumGLGiftTypes = 5020,
        
        tbnumFutureUse12 = 5021,
        
        tbnumFutureUse13 = 5022,
        
        tbnumFutureUse14 = 5023,
        
        tbnumFutureUse15 = 5024,
        
        tbnumFutureUse16 = 5025,
        
        tbnumFutureUse17 = 5026,
        
        tbnumFutureUse18 = 5027,
        
        tbnumFutureUse19 = 5028,
        
        tbnumFutureUse20 = 5029,
        
        tbnumFutureUse21 = 5030,
        
        tbnumFutureUse22 = 5031,
        
        tbnumFutureUse23 = 5032,
        
        tbnumFutureUse24 = 5033,
        
        tbnumFutureUse25 = 5034,
        
        tbnumFutureUse26 = 5035,
        
        tbnumFutureUse27 = 5036,
        
        tbnumFutureUse28 = 5037,
        
        tbnumFutureUse29 = 5038,
        
        tbnumCampaignCategory = 5039,
        
        tbnumCampaignGoalDescriptions = 5040,
        
        tbnumFundGoalDescriptions = 5041,
        
        tbnumAppealCategory = 5042,
        
        tbnumPackageCategory = 5043,
        
        tbnumSolicitCode = 5044,
        
        tbnumGiftNotepadTypes = 5045,
        
        tbnumMembershipCategories = 5046,
        
        tbnumMembershipPrograms = 5047,
        
        tbnumMembershipSubcategories = 5048,
        
        /// <summary>
        /// Value 5049. It sits in the high block among the address-related tables such as counties
        /// and regions.
        /// </summary>
        tbnumStates = 5049,
        
        tbnumSuburb = 5050,
        
        tbnumNZCity = 5051,
        
        tbnumAliasTypes = 5052,
        
        tbnumGiftSubTypes = 5053,
        
        tbnumGiftLetters = 5054,
        
        tbnumActionLetters = 5055,
        
        tbnumMembershipLetters = 5056,
        
        tbnumEventNotepadTypes = 5057,
        
        tbnumVolunteerMedicalItems = 5058,
        
        tbnumVolunteerSpecialNeeds = 5059,
        
        tbnumVolunteerChecklistItems = 5060,
        
        tbnumVolunteerChecklistLetters = 5061,
        
        tbnumVolunteerCategory = 5062,
        
        tbnumVolunteerTask = 5063,
        
        tbnumVolunteerRating = 5064,
        
        tbnumEventMenuItems = 5065,
        
        tbnumEventAwards = 5066,
        
        tbnumEventRegResponse = 5067,
        
        /// <summary>
        /// 5068 is not used. 5067 is followed by 5069.
        /// </summary>
        tbnumTravelType = 5069,
        
        tbnumTravelName = 5070,
        
        tbnumEventVendorPurpose = 5071,
        
        tbnumEventVendorRating = 5072,
        
        tbnumMediaType = 5073,
        
        tbnumSportingEventLocation = 5074,
        
        tbnumSportingEventPosition = 5075,
        
        tbnumAppealResponse = 5076,
        
        tbnumCovenantRenewalLetters = 5077,
        
        tbnumVolunteerVehicleType = 5078,
        
        tbnumMajorMinor = 5079,
        
        tbnumEducationStatus = 5080,
        
        tbnumSolicitorType = 5081,
        
        tbnumActionLocations = 5082,
        
        tbnumMembershipCardsType = 5083,
        
        tbnumEventLetters = 5084,
        
        tbnumHonMemLetters = 5085,
        
        tbnumConstituentLetters = 5086,
        
        tbnumBanks = 5087,
        
        tbnumProspectStatus = 5088,
        
        tbnumOrganizationType = 5089,
        
        tbnumProposalReason = 5090,
        
        tbnumSolicitorGoalCategory = 5091,
        
        tbnumReceiptActions = 5092,
        
        tbnumRERatingCategory = 5093,
        
        tbnumProposalRatings = 5094,
        
        tbnumAppealLetters = 5095,
        
        tbnumDDISources = 5096,
        
        tbnumReceiptStacks = 5097,
        
        tbnumTaxPayerStatus = 5098,
        
        tbnumDeclarationIndicator = 5099,
        
        tbnumFundTypes = 5100,
        
        tbnumActionNotepadTypes = 5101,
        
        tbnumProposalNotepadTypes = 5102,
        
        tbnumAssetTypes = 5103,
        
        tbnumPlannedGiftStatuses = 5104,
        
        tbnumPooledIncomeFunds = 5105,
        
        tbnumUWSICCodes = 5106,
        
        tbnumUWNCCSubsidiaryCodes = 5107,
        
        tbnumUWPayoutStatuses = 5108,
        
        tbnumUWVendorCodes = 5109,
        
        tbnumUWEligibilityCodes = 5110,
        
        tbnumUWStructureCodes1 = 5111,
        
        tbnumUWStructureCodes2 = 5112,
        
        tbnumUWStructureCodes3 = 5113,
        
        tbnumUWStructureCodes4 = 5114,
        
        tbnumUWStructureCodes5 = 5115,
        
        tbnumUWStructureCodes6 = 5116,
        
        tbnumUWDesignationCodes = 5117,
        
        tbnumUWGroupCodes = 5118,
        
        tbnumActionIssue = 5119,
        
        tbnumActionDeliveryMethod = 5120,
        
        tbnumActionAlertTitle = 5121,
        
        tbnumWishStatus = 5122,
        
        tbnumWishIncompleteStatus = 5123,
        
        tbnumWishCategory = 5124,
        
        tbnumWishNationalype = 5125,
        
        tbnumWishLocalType = 5126,
        
        tbnumWishIllnessDescription = 5127,
        
        tbnumWishFamilyUnit = 5128,
        
        tbnumWishPrimaryLanguage = 5129,
        
        tbnumWishExpenseType = 5130,
        
        tbnumTaxClaimAdjustment = 5131,
        
        tbnumLifeInsurancePolicyType = 5132,
        
        tbnumWishReferralCategory = 5133,
        
        tbnumSMSShortCode = 5134,
        
        /// <summary>
        /// Value 5135, the largest value in the enum.
        /// </summary>
        tbnumDeclarationSource = 5135,
    }
    
    /// <summary>
    /// ComImport interfaces have no managed implementation, and calls go to the COM object. The
    /// Guid is the interface id used when casting a COM object, and a wrong value makes the cast
    /// fail.
    /// </summary>
    [ComImport()]
    [GuidAttribute("65248E45-A58A-4131-BAE5-1BD6E550CC57")]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
    public interface IBBCOMRoomate {
        
        /// <summary>
        /// The result is marshalled as IDispatch, so callers receive it late-bound, as dynamic.
        /// </summary>
        [DispIdAttribute(0x60030000)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        dynamic CreateObjectInSameApartment([In(), MarshalAs(UnmanagedType.BStr)] string progid);
    }
    
    /// <summary>
    /// A dual interface exposes its members both through the vtable and through IDispatch. The
    /// DispId is the id used for late-bound calls, so it must match the COM side.
    /// </summary>
    [ComImport()]
    [GuidAttribute("604F98BB-7EFD-11D2-BC71-00E0290E1343")]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
    public interface IBBSecurityAccess {
        
        /// <summary>
        /// If UserID is omitted, 0 is passed, and the COM implementation decides what 0 selects.
        /// </summary>
        [DispIdAttribute(0x60030018)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        bool HasSuperVisorRights([In()] int UserID = 0);
    }
    
    /// <summary>
    /// Central session object. It hands out the transactor and security objects, creates objects by
    /// ProgId, reads version parts and serves keyed services. Calls that bind through the vtable
    /// use slots in declaration order, so reordering or inserting members changes which COM method
    /// each call reaches.
    /// </summary>
    [ComImport()]
    [GuidAttribute("9C06FD18-0D04-11D2-BC7D-00E0290E1347")]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
    public interface IBBSessionContext {
        
        /// <summary>
        /// Getters carry the same DispId as the property they belong to.
        /// </summary>
        [DispIdAttribute(0x6803000B)]
        IBBTransactor Transactor {
            // MarshalAs Interface wraps the returned COM pointer in a runtime callable wrapper
            // typed as IBBTransactor. InternalCall marks the getter as having no managed body.
            [DispIdAttribute(0x6803000B)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
        
        /// <summary>
        /// Returns the object whose HasSuperVisorRights checks supervisor rights for a user id.
        /// </summary>
        [DispIdAttribute(0x68030028)]
        IBBSecurityAccess Security {
            // Same pattern as the Transactor getter: the pointer comes back wrapped as
            // IBBSecurityAccess.
            [DispIdAttribute(0x68030028)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }

        /// <summary>
        /// The context also creates host objects in its own apartment, by ProgId.
        /// </summary>
        dynamic CreateObjectInSameApartment([In(), MarshalAs(UnmanagedType.BStr)] string progid);

        /// <summary>
        /// VersionInfo is a parameterised property: one part of the host's version per call.
        /// </summary>
        dynamic get_VersionInfo([In()] BBVersionInfo lVersionInfo);

        /// <summary>
        /// The default property hands out the session's named host services, such as its data
        /// sets object.
        /// </summary>
        dynamic this[[In(), MarshalAs(UnmanagedType.BStr)] string key] {
            // The indexer has only a getter, so a key can be used to fetch a service but not to
            // assign one.
            get;
        }
    }
    
    /// <summary>
    /// Has its own Guid, so a caller gets it by casting a COM object to this interface. The cast
    /// issues a QueryInterface for that Guid and fails if the object does not implement it.
    /// </summary>
    [ComImport()]
    [GuidAttribute("0069592C-03C3-499D-8560-C5609514950C")]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
    public interface IBBSessionContext2 {
        /// <summary>
        /// The indexer is exposed under the name SessionEnvironment. It returns a VARIANT, so the
        /// caller must cast the object to the expected type.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerNameAttribute("SessionEnvironment")]
        [DispIdAttribute(0x60030006)]
        object this[[In()] EBBEnvironmentOptions lEnvironmentOption] {
            // The option goes across as its enum integer; for example eo_FuzzyMatching is sent as
            // 1. MarshalAs Struct means the result arrives as a VARIANT and is unpacked into a
            // managed object.
            [DispIdAttribute(0x60030006)]
            [return: MarshalAs(UnmanagedType.Struct)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
    }
    
    /// <summary>
    /// Entry point of the chain: from a shell host a caller reaches the session context and,
    /// through it, the transactor, the security object and the keyed services.
    /// </summary>
    [ComImport()]
    [GuidAttribute("659ADB4F-33CA-11D3-9062-00C04F75D3B8")]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
    public interface IBBShellHost {
        
        /// <summary>
        /// The DispId on the property and on its getter are the same value, following the pattern
        /// used on IBBSessionContext.
        /// </summary>
        [DispIdAttribute(0x68030003)]
        IBBSessionContext SessionContext {
            // The returned pointer is wrapped as IBBSessionContext. The In attributes elsewhere in
            // this file mark parameters as marshalled one way only, into COM.
            [DispIdAttribute(0x68030003)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }

    }
    
    /// <summary>
    /// Declares only starting and committing a transaction. The interface has no rollback member,
    /// so any other transaction handling goes through members not declared on it.
    /// </summary>
    [ComImport()]
    [GuidAttribute("DEF4E461-4E47-11D2-BCC0-00E0290E1347")]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
    public interface IBBTransactor {
        
        /// <summary>
        /// sDescription is optional and goes across as a BSTR.
        /// </summary>
        [DispIdAttribute(0x60030002)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void BeginTrans([In()] [Optional()] [MarshalAs(UnmanagedType.BStr)] string sDescription);
        
        /// <summary>
        /// Its DispId, 0x60030003, directly follows BeginTrans at 0x60030002. Late-bound IDispatch
        /// calls use these ids, so they must match what the COM object reports.
        /// </summary>
        [DispIdAttribute(0x60030003)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void Commit();
    }
}
