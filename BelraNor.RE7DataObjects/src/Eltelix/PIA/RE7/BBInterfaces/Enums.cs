using System;
using System.Runtime.InteropServices;

namespace Eltelix.PIA.RE7.BBInterfaces
{
   // Public Enums
   //------------------------------------------------------------------------

    // BBVersionInfo
    //   The Version Info that can be passed to IBBSessionContext::get_VersionInfo.
    [GuidAttribute("8D4D9691-DA6D-11D3-BDEE-00C04F20D2DD")]
    public enum BBVersionInfo
    {
        // The version number of the API.
        BBVI_API_PRODUCT_VERSION = 1,
        // The build number of the API.
        BBVI_API_PRODUCT_BUILD = 2,
        // The platform ID of the operating system.
        BBVI_OS_PLATFORMID = 3,
        // The major version number of the operating system.
        BBVI_OS_MAJOR = 4,
        // The minor version number of the operating system.
        BBVI_OS_MINOR = 5,
        // The build number of the operating system.
        BBVI_OS_BUILD = 6,
        // The patch number of the API.
        BBVI_API_PRODUCT_PATCH = 7,
        // The version number of the SQL Server.
        BBVI_MF_DATABASE = 8
    }

   // ECodeTableNumbers
   //   The codetable number parameter that is passed to Code Table events and methods.
	 [GuidAttribute("1744D7F9-C04C-11D2-BD15-00E0290E1347")]
    public enum ECodeTableNumbers
    {
        // Award selection.
        tbnumAwards = 1,
        // Closing codes.
        tbnumClosingCodes = 2,
        // Action status.
        tbnumActionStatus = 3,
        // Action type.
        tbnumActions = 4,
        // Country.
        tbnumCountry = 5,
        // Degrees attained code.
        tbnumDegrees = 6,
        // Memorial/Honorary types.
        tbnumHonMemTypes = 7,
        // Income level.
        tbnumIncome = 8,
        // Volunteer skills.
        tbnumVolunteerSkills = 9,
        // Nationalities (countries).
        tbnumNationalities = 10,
        // Faculties.
        tbnumFaculties = 11,
        // Special interests (Volunteer).
        tbnumSpecialInterests = 12,
        // Target selection.
        tbnumTarget = 13,
        // Constit classifications.
        tbnumClassifications = 14,
        // Event ratings.
        tbnumRatings = 15,
        // Prospect interests.
        tbnumProspectInterests = 16,
        // Financial data types.
        tbnumFinancialDataTypes = 17,
        // Information sources.
        tbnumInformationSources = 18,
        // Type of gift.
        tbnumTypeofGift = 19,
        // Instruments of giving.
        tbnumInstruments = 20,
        // Gift purposes.
        tbnumPurposes = 21,
        // Volunteer types.
        tbnumVolunteerTypes = 22,
        // Volunteer status.
        tbnumVolunteerStatus = 23,
        // Volunteer skill levels.
        tbnumVolunteerSkillLevels = 24,
        // Volunteer license types.
        tbnumVolunteerLicenseTypes = 25,
        // Volunteer courses.
        tbnumVolunteerCourses = 26,
        // Volunteer certifications.
        tbnumCertifications = 27,
        // Volunteer interests.
        tbnumVolunteerInterests = 28,
        // Departments.
        tbnumDepartments = 29,
        // Volunteer locations.
        tbnumLocations = 30,
        // Volunteer positions.
        tbnumVolunteerPositions = 31,
        // Contact types.
        tbnumContactTypes = 32,
        // Event benefits.
        tbnumBenefits = 33,
        // Reasons dropped out.
        tbnumReasonDropped = 34,
        // Event types.
        tbnumSpecialEventTypes = 35,
        // Function codes.
        tbnumSpecialEventGroups = 36,
        // Activity units.
        tbnumSpecialEventUnits = 37,
        // Volunteer, constituent, company types.
        tbnumParticipantTypes = 38,
        // Participant status.
        tbnumParticipantStatus = 39,
        // Expense categories.
        tbnumSpecialEventExpenses = 40,
        // Notepad event types.
        tbnumNotepadTypes = 41,
        // Event expenses.
        tbnumExpenseTypes = 42,
        // Constituency class.
        tbnumConstituencies = 43,
        // Contributor affiliation.
        tbnumAgencies = 44,
        // Fund category.
        tbnumFundCategories = 45,
        // Proposal status.
        tbnumProposalStatus = 46,
        // Address salutation type.
        tbnumAddrSalTypes = 47,
        // Gift codes.
        tbnumGiftCodes = 48,
        // Giving analysis.
        tbnumGiftSizeAnalysisCodes = 49,
        // Organization within a University or unit within a division within a
        // Company.
        tbnumDivisions = 50,
        // Sports teams.
        tbnumTeams = 51,
        // Accommodations.
        tbnumLodgings = 52,
        // Constituent age.
        tbnumDonorAgeAnalysisCodes = 53,
        // Constituent analysis #1.
        tbnumDonorCategoriesTable1 = 54,
        // Constituent analysis #2.
        tbnumDonorCategoriesTable2 = 55,
        // Constituent analysis #3.
        tbnumDonorCategoriesTable3 = 56,
        // Subject of student degree.
        tbnumSubjectofStudy = 57,
        // Student degree class.
        tbnumClassofDegree = 58,
        // VAT tax rate.
        tbnumVATTaxRate = 59,
        // Gift file sources.
        tbnumSources = 60,
        // Gift file rejection codes.
        tbnumRejectionCodes = 61,
        // Not used.
        tbnumFutureUse3 = 62,
        // Not used.
        tbnumFutureUse4 = 63,
        // Not used.
        tbnumFutureUse5 = 64,
        // Not used.
        tbnumFutureUse6 = 65,
        // Not used.
        tbnumFutureUse7 = 66,
        // Not used.
        tbnumFutureUse8 = 67,
        // Not used.
        tbnumFutureUse9 = 68,
        // Currency types.
        tbnumCurrencyTypes = 5000,
        // County.
        tbnumCounties = 5001,
        // Credit card types.
        tbnumCreditCards = 5002,
        // Ethnic origin.
        tbnumEthnicities = 5003,
        // Not used.
        tbnumFutureUse10 = 5004,
        // Industry.
        tbnumIndustries = 5005,
        // Profession.
        tbnumProfessions = 5006,
        // Address regions.
        tbnumRegions = 5007,
        // Relationship types.
        tbnumRelationships = 5008,
        // Religion.
        tbnumReligions = 5009,
        // School.
        tbnumSchools = 5010,
        // School type.
        tbnumSchoolTypes = 5011,
        // Name suffix
        tbnumSuffixes = 5012,
        // Name prefix (Title)
        tbnumTitles = 5013,
        // Phone types.
        tbnumPhoneTypes = 5014,
        // Address types.
        tbnumAddressTypes = 5015,
        // Address information sources.
        tbnumAddressInfoSources = 5016,
        // Mail codes.
        tbnumMailTypes = 5017,
        // Marital status.
        tbnumMaritalStatus = 5018,
        // Affiliations.
        tbnumAffiliations = 5019,
        // G/L Gift types.
        tbnumGLGiftTypes = 5020,
        // Not used.
        tbnumFutureUse12 = 5021,
        // Not used.
        tbnumFutureUse13 = 5022,
        // Not used.
        tbnumFutureUse14 = 5023,
        // Not used.
        tbnumFutureUse15 = 5024,
        // Not used.
        tbnumFutureUse16 = 5025,
        // Not used.
        tbnumFutureUse17 = 5026,
        // Not used.
        tbnumFutureUse18 = 5027,
        // Not used.
        tbnumFutureUse19 = 5028,
        // Not used.
        tbnumFutureUse20 = 5029,
        // Not used.
        tbnumFutureUse21 = 5030,
        // Not used.
        tbnumFutureUse22 = 5031,
        // Not used.
        tbnumFutureUse23 = 5032,
        // Not used.
        tbnumFutureUse24 = 5033,
        // Not used.
        tbnumFutureUse25 = 5034,
        // Not used.
        tbnumFutureUse26 = 5035,
        // Not used.
        tbnumFutureUse27 = 5036,
        // Not used.
        tbnumFutureUse28 = 5037,
        // Not used.
        tbnumFutureUse29 = 5038,
        // Direct Response Campaign Category.
        tbnumCampaignCategory = 5039,
        // Direct Response Campaign Goal Description.
        tbnumCampaignGoalDescriptions = 5040,
        // Direct Response Fund Goal Descriptions.
        tbnumFundGoalDescriptions = 5041,
        // Direct Response Appeal Category.
        tbnumAppealCategory = 5042,
        // Direct Response Premiums.
        tbnumPackageCategory = 5043,
        // Direct Response Solicit Code.
        tbnumSolicitCode = 5044,
        // Gift Notepad Types.
        tbnumGiftNotepadTypes = 5045,
        // Membership (Event qualification details) categories.
        tbnumMembershipCategories = 5046,
        // Membership programs.
        tbnumMembershipPrograms = 5047,
        // Membership (event qualification details) subcategories.
        tbnumMembershipSubcategories = 5048,
        // U.S. states.
        tbnumStates = 5049,
        // Australian state suburb.
        tbnumSuburb = 5050,
        // New Zealand city or town.
        tbnumNZCity = 5051,
        // Constituent alternative name category.
        tbnumAliasTypes = 5052,
        // Gift sub-type.
        tbnumGiftSubTypes = 5053,
        // Letter codes for gift transactions.
        tbnumGiftLetters = 5054,
        // Letter codes for actions.
        tbnumActionLetters = 5055,
        // Letter codes for memberships.
        tbnumMembershipLetters = 5056,
        // Event notepad types.
        tbnumEventNotepadTypes = 5057,
        // Medical codes.
        tbnumVolunteerMedicalItems = 5058,
        // Special needs codes.
        tbnumVolunteerSpecialNeeds = 5059,
        // Checklist items.
        tbnumVolunteerChecklistItems = 5060,
        // Letter Codes for checklist items.
        tbnumVolunteerChecklistLetters = 5061,
        // Volunteer category.
        tbnumVolunteerCategory = 5062,
        // Volunteer task code.
        tbnumVolunteerTask = 5063,
        // Volunteer rating details.
        tbnumVolunteerRating = 5064,
        // Event menu authoring values.
        tbnumEventMenuItems = 5065,
        // Event awards.
        tbnumEventAwards = 5066,
        // Event program response codes.
        tbnumEventRegResponse = 5067,
        // Travel type.
        tbnumTravelType = 5069,
        // Travel name.
        tbnumTravelName = 5070,
        // Event vendor purpose.
        tbnumEventVendorPurpose = 5071,
        // Event vendor rating.
        tbnumEventVendorRating = 5072,
        // Media type.
        tbnumMediaType = 5073,
        // Sporting event location.
        tbnumSportingEventLocation = 5074,
        // Sporting event position.
        tbnumSportingEventPosition = 5075,
        // Appeal response code.
        tbnumAppealResponse = 5076,
        // Letter codes for covenant renewal transactions.
        tbnumCovenantRenewalLetters = 5077,
        // Volunteer vehicle type.
        tbnumVolunteerVehicleType = 5078,
        // Major minor	
        tbnumMajorMinor = 5079,
        // Education Status
        tbnumEducationStatus = 5080,
        // Solicitor Type
        tbnumSolicitorType = 5081,
        // Action Locations
        tbnumActionLocations = 5082,
        // Membership Cards Type
        tbnumMembershipCardsType = 5083,
        // Event Letters
        tbnumEventLetters = 5084,
        // Hon Mem Letters
        tbnumHonMemLetters = 5085,
        // Constituent Letters
        tbnumConstituentLetters = 5086,
        // Banks
        tbnumBanks = 5087,
        // Prospect status
        tbnumProspectStatus = 5088,
        // Organization type
        tbnumOrganizationType = 5089,
        // Proposal reason
        tbnumProposalReason = 5090,
        // Solicitor goal category
        tbnumSolicitorGoalCategory = 5091,
        // Receipt actions
        tbnumReceiptActions = 5092,
        // Rating category
        tbnumRERatingCategory = 5093,
        // Proposal rating
        tbnumProposalRatings = 5094,
        // Appeal letters
        tbnumAppealLetters = 5095,
        // DirectDebitSources
        tbnumDDISources = 5096,
        // Receipt stacks
        tbnumReceiptStacks = 5097,
        // Tax payer status
        tbnumTaxPayerStatus = 5098,
        // Declaration Indicator
        tbnumDeclarationIndicator = 5099,
        // Fund Type
        tbnumFundTypes = 5100,
        // Action Note Pad Types
        tbnumActionNotepadTypes = 5101,
        // Proposal Note Pad Types
        tbnumProposalNotepadTypes = 5102,
        // Asset Types
        tbnumAssetTypes = 5103,
        // Planned Gift Statuses
        tbnumPlannedGiftStatuses = 5104,
        // Pooled Income Funds
        tbnumPooledIncomeFunds = 5105,
        // UWSICCode
        tbnumUWSICCodes = 5106,
        // UWNCCSubsidiaryCode
        tbnumUWNCCSubsidiaryCodes = 5107,
        // UWPayoutStatus
        tbnumUWPayoutStatuses = 5108,
        // UWVendorCode
        tbnumUWVendorCodes = 5109,
        // UWEligibilityCode
        tbnumUWEligibilityCodes = 5110,
        // UWStructureCode1
        tbnumUWStructureCodes1 = 5111,
        // UWStructureCode2
        tbnumUWStructureCodes2 = 5112,
        // UWStructureCode3
        tbnumUWStructureCodes3 = 5113,
        // UWStructureCode4
        tbnumUWStructureCodes4 = 5114,
        // UWStructureCode5
        tbnumUWStructureCodes5 = 5115,
        // UWStructureCode6
        tbnumUWStructureCodes6 = 5116,
        // UWDesignationCode
        tbnumUWDesignationCodes = 5117,
        // UWGroupCode
        tbnumUWGroupCodes = 5118,
        // Action Issues
        tbnumActionIssue = 5119,
        // Action Delivery Method
        tbnumActionDeliveryMethod = 5120,
        // Action Alert Title
        tbnumActionAlertTitle = 5121,
        // Wish Status
	    tbnumWishStatus = 5122,
        // Wish Incomplete Status
	    tbnumWishIncompleteStatus = 5123,
        // Wish Category
	    tbnumWishCategory = 5124,
        // Wish National Type
	    tbnumWishNationalype = 5125,
        // Wish Local Type
    	tbnumWishLocalType = 5126,
        // Wish Illness Description
	    tbnumWishIllnessDescription = 5127,
        // Wish Family Unit
	    tbnumWishFamilyUnit = 5128,
        // Wish Primary Language
	    tbnumWishPrimaryLanguage = 5129,
        // Wish Expense Type
	    tbnumWishExpenseType = 5130,
	    // Tax Claim Adjustment
	    tbnumTaxClaimAdjustment = 5131,
	    // Life Insurance Policy Type
	    tbnumLifeInsurancePolicyType = 5132,
	    // Wish Referral Category
	    tbnumWishReferralCategory = 5133,
	    /// <summary>
	    /// Code table numbers cross the COM boundary as plain integers, so existing members keep
	    /// their values. Note that 5068 does not appear in this list.
	    /// </summary>
	    tbnumSMSShortCode = 5134,
		 /// <summary>
		 /// This is the highest value here. A new member would take a number above it.
		 /// </summary>
		 tbnumDeclarationSource = 5135
    }

   // EST_PhoneFormat
   //   The telephone, fax, or email address format that can be passed to the Phone_OnFormat
   //   method for Phone field events.
	 [GuidAttribute("1744D7CC-C04C-11D2-BD15-00E0290E1347")]
    public enum EST_PhoneFormat
    {
        // No format; just send out raw input.
        staticentryPhoneFormatNone = 0 ,
        // User-selected phone/fax format.
        staticentryPhoneFormatMask1 = 1,
        // User-selected phone/fax format.
        staticentryPhoneFormatMask2 = 2,
        // User-selected phone/fax format.
        staticentryPhoneFormatMask3 = 3,
        // User-selected phone/fax format.
        staticentryPhoneFormatMask4 = 4,
        // User-selected phone/fax format.
        staticentryPhoneFormatMask5 = 5,
        // User-selected phone/fax format.
        staticentryPhoneFormatMask6 = 6,
        // User-selected phone/fax format.
        staticentryPhoneFormatMask7 = 7,
        // User-selected phone/fax format.
        staticentryPhoneFormatMask8 = 8,
        // User-selected phone/fax format.
        staticentryPhoneFormatMask9 = 9,
        // User-selected phone/fax format.
        staticentryPhoneFormatMask10 = 10,
        // User-selected phone/fax format.
        staticentryPhoneFormatMask11 = 11 
    }

   // EST_PhoneType
   //   The telephone, fax, or email address type.
	 [GuidAttribute("1744D7CB-C04C-11D2-BD15-00E0290E1347")]
    public enum EST_PhoneType
    {
        // Telephone number (also used for pager).
        staticentryPhoneTypeTelephoneNumber = 1,
        // Fax number.
        staticentryPhoneTypeFaxNumber = 2 ,
        // Email address
        staticentryPhontFormatEmailAddress = 3, // Deprecated
        /// <summary>
        /// This shares the value 3 with the deprecated name above, so both compare equal. ToString
        /// or Enum.GetName on 3 may yield either name.
        /// </summary>
        staticentryPhoneTypeEmailAddress = 3,
        // Web address
        staticentryPhoneTypeWebAddressUrl = 4 ,
        // Any other information. The format is unrecognizable, such as 
        // zip codes in foreign addresses.
        staticentryPhoneTypeOther = 5 
    }
}
