/*
 * Declares .NET bindings for a set of COM dispatch interfaces and two enums of integer field
 * constants, so managed code can work with COM data objects, collections, a search screen and a
 * field formatter. Collections such as IBBConstitAddresses and IBBUICollection return
 * IBBDataObject items, and each item's Fields indexer reads and writes one field for each int
 * constant taken from ESystemBusinessRulesFields or EUSERFields. IBBDataObject.MetaField returns
 * an IBBMetaField keyed by the same ints, which reports a maximum length for each field and
 * whether the field is valid for the object's state. IBBTopObject adds Init, Load, Save, Delete
 * and CloseDown to the data object. No managed state is kept here, so every call goes straight to
 * the underlying COM object.
 */
namespace Eltelix.PIA.RE7.BBInterfaces {

    /// <summary>
    /// Dispatch interface for BBConstitAddresses Class
    /// </summary>
    /// <guid>851E7AB9-92FA-43BF-88FA-3EE87C8EF712</guid>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.Guid("851E7AB9-92FA-43BF-88FA-3EE87C8EF712")]
    public interface IBBConstitAddresses {

        /// <summary>
        /// Each interface is declared with ComImport and its GUID. Changing the GUID, member order or
        /// DispIds breaks the match with the COM interface and calls land on the wrong member.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1745027072)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
        IBBDataObject Add();

        /// <summary>
        /// Item takes its argument as a VARIANT, so an int, a string or any other object can be
        /// passed. The marshaller only wraps the value, and the COM object decides which values it
        /// accepts. The result is an IBBDataObject, the same type that Add returns.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1745027076)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
        IBBDataObject Item([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] [System.Runtime.InteropServices.In()] object vIndex);

        /// <summary>
        /// Both bools are optional and default to false, so a C# call to Remove(x) sends false and
        /// false. Either one becomes true only if the caller passes it. The first argument is a
        /// VARIANT, like Item's index, so any value or object can be given.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1745027078)]
        void Remove([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] [System.Runtime.InteropServices.In()] object vConstitAddressOrKey, [System.Runtime.InteropServices.In()] bool bRemoveAllLinksPossible = false, [System.Runtime.InteropServices.In()] bool bDeleteUnderlyingAddress = false);
    }

    /// <summary>
    /// Dispatch interface for BBDataObject Class
    /// </summary>
    /// <guid>9C06FD13-0D04-11D2-BC7D-00E0290E1347</guid>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.Guid("9C06FD13-0D04-11D2-BC7D-00E0290E1347")]
    public interface IBBDataObject {

        /// <summary>
        /// IndexerName keeps the COM property name "Fields" while C# exposes it as an indexer. The
        /// key is a field constant such as a member of ESystemBusinessRulesFields or EUSERFields
        /// cast to int, and the value is a VARIANT, which callers receive as dynamic.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("Fields")]
        dynamic this[[System.Runtime.InteropServices.In()] int lFieldConstant] {
            // The getter marshals the field's value out as a VARIANT. For example,
            // record[(int)ESystemBusinessRulesFields.SBR_SchoolName] passes 71 and returns
            // whatever type the COM object stores for that field. Callers should therefore convert
            // the dynamic result before using it.
            [System.Runtime.InteropServices.DispId(1745027072)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
            get;
            // The setter reuses the getter's DispId because COM tells a property put from a get by
            // the kind of call, not by its ID. The statement record[71] = value wraps value in a
            // VARIANT and puts it to field 71.
            [System.Runtime.InteropServices.DispId(1745027072)]
            [param: System.Runtime.InteropServices.In()]
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
            set;
        }

        /// <summary>
        /// MetaField has only a getter. The IBBMetaField it returns is indexed by the same int
        /// field constants as Fields, so a constant checked there can be used unchanged on this
        /// object.
        /// </summary>
        Eltelix.PIA.RE7.BBInterfaces.IBBMetaField MetaField {
            [System.Runtime.InteropServices.DispId(1745027077)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }
    }

    /// <summary>
    /// Dispatch interface for BBFieldFormatter Class
    /// </summary>
    /// <guid>AC8A3770-D6CF-4873-B545-EB8966C63DBD</guid>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.Guid("AC8A3770-D6CF-4873-B545-EB8966C63DBD")]
    public interface IBBFieldFormatter {

        /// <summary>
        /// The argument and the result cross as BSTRs, which the marshaller converts to and from
        /// .NET strings. The parameter is In only, so nothing is written back through it.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1610809344)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        string FormatSQLFuzzyDateForDisplay([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] [System.Runtime.InteropServices.In()] string sFuzzyDate);
    }

    /// <summary>
    /// Dispatch interface for BBMetaField Class
    /// </summary>
    /// <guid>9C06FD0D-0D04-11D2-BC7D-00E0290E1347</guid>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.Guid("9C06FD0D-0D04-11D2-BC7D-00E0290E1347")]
    public interface IBBMetaField {

        /// <summary>
        /// This is exposed to C# as an indexer named MaxFieldLength. For example,
        /// meta[(int)EUSERFields.USER_fld_NAME] passes 22 and returns an int. Only a getter is
        /// declared, so field lengths can be read through this interface but never set.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("MaxFieldLength")]
        int this[[System.Runtime.InteropServices.In()] int lFieldConstant] {
            [System.Runtime.InteropServices.DispId(1745027077)]
            get;
        }

        /// <summary>
        /// C# cannot declare a named property that takes an argument, so this parameterized getter
        /// is declared as a SpecialName method. It is called as get_ValidForObjectState(constant),
        /// for example get_ValidForObjectState(29). No setter is declared.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName()]
        [System.Runtime.InteropServices.DispId(1745027121)]
        bool get_ValidForObjectState([System.Runtime.InteropServices.In()] int lFieldConstant);
    }

    /// <summary>
    /// Dispatch interface for BBPhonesParent Class
    /// </summary>
    /// <guid>1A2CD306-B1EE-4CD7-9973-99F258F6D7AC</guid>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.Guid("1A2CD306-B1EE-4CD7-9973-99F258F6D7AC")]
    public interface IBBPhonesParent {

        /// <summary>
        /// The phone list is returned as the phones collection, a UI collection, so items come back
        /// as IBBDataObject and are read through field constants.
        /// </summary>
        Eltelix.PIA.RE7.BBInterfaces.IBBPhonesAPI Phones {
            // DispIds are scoped to their own interface. The value 1610809344 here therefore does
            // not clash with the same value on IBBFieldFormatter.FormatSQLFuzzyDateForDisplay or
            // on IBBTopLockable.LoadReadOnly.
            [System.Runtime.InteropServices.DispId(1610809344)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }
    }

    /// <summary>
    /// Dispatch interface for BBSearchScreen Class
    /// </summary>
    /// <guid>64D8DF31-3EA6-11D2-BCB1-00E0290E1347</guid>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.Guid("64D8DF31-3EA6-11D2-BCB1-00E0290E1347")]
    public interface IBBSearchScreen {

        /// <summary>
        /// The Optional marking lets COM callers leave out the search type. C# index syntax still
        /// needs a value, however, so managed code writes screen[type] both to read the flag and to
        /// assign it.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("AllowAddNew")]
        bool this[[System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.Optional()] Eltelix.PIA.RE7.BBInterfaces.bbSearchTypes SearchType] {
            [System.Runtime.InteropServices.DispId(1745027080)]
            get;
            // As with the Fields setter, the put half shares DispId 1745027080 with the getter,
            // and the search type selects which flag is written.
            [System.Runtime.InteropServices.DispId(1745027080)]
            [param: System.Runtime.InteropServices.In()]
            set;
        }

        /// <summary>
        /// SelectedID declares only a getter, so managed code can read the value but has no member
        /// here to set it.
        /// </summary>
        int SelectedID {
            [System.Runtime.InteropServices.DispId(1745027075)]
            get;
        }

        /// <summary>
        /// Unlike AllowAddNew, this flag takes no search type, so a single value is read or written
        /// for the whole screen.
        /// </summary>
        bool AllowOpenAsList {
            [System.Runtime.InteropServices.DispId(1745027079)]
            get;
            [System.Runtime.InteropServices.DispId(1745027079)]
            [param: System.Runtime.InteropServices.In()]
            set;
        }

        /// <summary>
        /// MoreSearchTypes is ref with both In and Out, so the caller must pass an assignable
        /// object[] variable. After the call, that variable may refer to whatever array the COM
        /// side sent back. The first search type travels separately as lSearchType.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1610809356)]
        void AddSearchType([System.Runtime.InteropServices.In()] Eltelix.PIA.RE7.BBInterfaces.bbSearchTypes lSearchType, [System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.Out()] ref object[] MoreSearchTypes);

        /// <summary>
        /// This interface has no member that removes a single search type. ClearSearchTypes takes
        /// no arguments and is the only member that takes types away, while AddSearchType is the
        /// only one that adds them.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1610809357)]
        void ClearSearchTypes();

        [System.Runtime.InteropServices.DispId(1610809361)]
        bool ShowSearchForm();

        /// <summary>
        /// sc is passed by ref as a COM interface. The caller therefore needs a variable of type
        /// IBBSessionContext, and that variable may hold a different reference once the call
        /// returns.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1610809362)]
        void Init([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.Out()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] ref Eltelix.PIA.RE7.BBInterfaces.IBBSessionContext sc);

        /// <summary>
        /// get_CustomProperty and set_CustomProperty are the get and put halves of one named
        /// property that takes a string argument. That is why both carry DispId 1745027072 and
        /// SpecialName. The value crosses as a VARIANT, so a value of any type can be stored under
        /// a name.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName()]
        [System.Runtime.InteropServices.DispId(1745027072)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
        object get_CustomProperty([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] [System.Runtime.InteropServices.In()] string sPropertyName);

        /// <summary>
        /// The second argument is the VARIANT to store under sPropertyName. A later
        /// get_CustomProperty call with the same string reads that property.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName()]
        [System.Runtime.InteropServices.DispId(1745027072)]
        void set_CustomProperty([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] [System.Runtime.InteropServices.In()] string sPropertyName, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] [System.Runtime.InteropServices.In()] object __MIDL_0946);

        /// <summary>
        /// The same property as a whole, indexed by name: CustomProperty["X"] = value.
        /// </summary>
        dynamic CustomProperty {
            get;
        }
    }

    /// <summary>
    /// Dispatch interface for BBTopLockable Class
    /// </summary>
    /// <guid>084A3FB1-BE0B-11D3-BDDC-00C04F20D2DD</guid>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.Guid("084A3FB1-BE0B-11D3-BDDC-00C04F20D2DD")]
    public interface IBBTopLockable {

        /// <summary>
        /// LoadReadOnly takes an int ID like IBBTopObject.Load, but it sits on a separate
        /// interface. A caller holding an IBBTopObject reference needs a cast to IBBTopLockable,
        /// and that cast throws InvalidCastException if the COM object does not implement it.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1610809344)]
        void LoadReadOnly([System.Runtime.InteropServices.In()] int lID);
    }

    /// <summary>
    /// Dispatch interface for BBTopObject Class
    /// </summary>
    /// <guid>1608EC31-C04F-11D2-BD15-00E0290E1347</guid>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.Guid("1608EC31-C04F-11D2-BD15-00E0290E1347")]
    public interface IBBTopObject : IBBDataObject {

        /// <summary>
        /// Init takes the session context by ref as a COM interface, just as IBBSearchScreen.Init
        /// does. The caller passes an IBBSessionContext variable, which may hold a different
        /// reference on return.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1610809345)]
        void Init([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.Out()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] ref Eltelix.PIA.RE7.BBInterfaces.IBBSessionContext oSessionContext);

        /// <summary>
        /// Load is the only member of this interface that receives a record ID, as an int. Delete,
        /// Save and CloseDown take no arguments, so they act on whatever the object holds at the
        /// time they are called.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1610809346)]
        void Load([System.Runtime.InteropServices.In()] int lID);

        [System.Runtime.InteropServices.DispId(1610809347)]
        void Delete();

        [System.Runtime.InteropServices.DispId(1610809348)]
        void Save();

        [System.Runtime.InteropServices.DispId(1610809349)]
        void CloseDown();
    }

    /// <summary>
    /// Dispatch interface for BBUICollection Class
    /// </summary>
    /// <guid>79B54331-3C50-11D2-BCAE-00E0290E1347</guid>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.Guid("79B54331-3C50-11D2-BCAE-00E0290E1347")]
    public interface IBBUICollection : System.Collections.IEnumerable {

        /// <summary>
        /// Count is read-only. Items are read either with the indexer below or with foreach,
        /// because the interface also derives from IEnumerable. That enumerator yields object
        /// items, which must be cast to IBBDataObject before their Fields can be used.
        /// </summary>
        int Count {
            [System.Runtime.InteropServices.DispId(1745027074)]
            get;
        }

        /// <summary>
        /// Index is marshalled as a VARIANT, so a value of any type can be passed. The COM
        /// collection decides which values it accepts. Each result comes back already typed as
        /// IBBDataObject.
        /// </summary>
        Eltelix.PIA.RE7.BBInterfaces.IBBDataObject this[[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] [System.Runtime.InteropServices.In()] object Index] {
            [System.Runtime.InteropServices.DispId(1745027073)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }
    }

    /// <guid>A3F72311-D702-11D2-9021-00C04F6489AF</guid>
    [System.Runtime.InteropServices.Guid("A3F72311-D702-11D2-9021-00C04F6489AF")]
    public enum ESystemBusinessRulesFields {

        /// <summary>
        /// These values are field constants for the system business rules record, passed as int to
        /// the IBBDataObject indexer. They are the type library's numbers, so values must not be
        /// renumbered or reordered.
        /// </summary>
        SBR_BusinessRulesID = 1,

        /// <summary>
        /// Each constant in this enum is one more than the one before it, so the field numbers run
        /// from 1 to 221 without gaps. For example,
        /// record[(int)ESystemBusinessRulesFields.SBR_Create_ConstituentID] passes 2.
        /// </summary>
        SBR_Create_ConstituentID = 2,

        SBR_Create_EventID = 3,

        SBR_Create_MembershipID = 4,

        SBR_Create_StandingOrderID = 5,

        SBR_Create_GiftID = 6,

        SBR_Create_CovenantID = 7,

        SBR_SoftCredit_MGPLG = 8,

        SBR_SoftCredit_Spouse = 9,

        SBR_MemCard_Addressee = 10,

        SBR_MemCard_Otherwise = 11,

        SBR_MemCard_Use = 12,

        SBR_MemCard_From = 13,

        SBR_MemGiven_Addressee = 14,

        SBR_MemGiven_Otherwise = 15,

        SBR_MemGiven_Use = 16,

        SBR_MemGiven_From = 17,

        SBR_HonMem_Addressee = 18,

        SBR_HonMem_Otherwise = 19,

        SBR_HonMem_Use = 20,

        SBR_HonMem_From = 21,

        SBR_GenID_Using = 22,

        SBR_GenID_Offset = 23,

        SBR_GenID_Prefix = 24,

        SBR_GenID_YearFormat = 25,

        SBR_GenID_ResetNewYear = 26,

        SBR_GenID_UseSeparator = 27,

        SBR_GenID_Separator = 28,

        /// <summary>
        /// SBR_ValidateCardNum is 29, while USER_fld_ValidateCardNum in EUSERFields is 35, and 29
        /// in EUSERFields is USER_fld_USER_ID. The indexer receives only an int and no enum, so
        /// each constant must come from the enum that matches the record being read.
        /// </summary>
        SBR_ValidateCardNum = 29,

        SBR_LinkMGToProposal = 30,

        SBR_DefaultMGCredit = 31,

        SBR_ExcludeFromSearch = 32,

        SBR_ExcludeFromMail = 33,

        SBR_ExcludeFromReports = 34,

        SBR_ExcludeFromQuery = 35,

        SBR_ExcludeFromExport = 36,

        SBR_AlumniSchool = 37,

        SBR_AutoUpdateSpouseLastName = 38,

        SBR_AutoGenFinancialRecord = 39,

        SBR_FinancialRecordType = 40,

        SBR_AddAliasSpouse = 41,

        SBR_AddAliasKnownName = 42,

        SBR_SpouseAliasType = 43,

        SBR_KnownAliasType = 44,

        SBR_NewAppealPrompt = 45,

        SBR_NewAppealResponse = 46,

        SBR_NewAppealAddDateSent = 47,

        SBR_NewAppealDateToUse = 48,

        SBR_NewAppealDateOther = 49,

        SBR_NewAppealUpdateNumberSolicited = 50,

        SBR_DupSearchNewConstituent = 51,

        SBR_DupSearchNewGift = 52,

        SBR_DupSearchConstitName = 53,

        SBR_DupSearchSpouseName = 54,

        SBR_DupSearchAssociation = 55,

        SBR_DupSearchParentCompany = 56,

        SBR_NoGiftsLessThanReceipt = 57,

        SBR_NoGiftsLessThanSpecified = 58,

        /// <summary>
        /// Assigning record[(int)ESystemBusinessRulesFields.SBR_MinGiftAmount] = x sends x as a
        /// VARIANT to field 59. Because the value is dynamic on the managed side, the C# compiler
        /// does not check its type against the field.
        /// </summary>
        SBR_MinGiftAmount = 59,

        SBR_WarnOutstandingPledge = 60,

        SBR_WarnLapsedMembership = 61,

        SBR_WarnOutstandingRegistrationFees = 62,

        SBR_WarnOutstandingCovenants = 63,

        SBR_UpdateReceiptAmount = 64,

        SBR_UpdateCurrencyGiftAmount = 65,

        SBR_UpdateCurrencyReceiptAmount = 66,

        SBR_RenewCovenant = 67,

        SBR_DisplayFirstCovenantMessage = 68,

        SBR_DisplayMinGiftAidMessage = 69,

        SBR_AutoSetSchoolName = 70,

        SBR_SchoolName = 71,

        SBR_AddConstituency = 72,

        SBR_Constituency = 73,

        SBR_SetConstituencyDateFrom = 74,

        SBR_DefaultMemStartDate = 75,

        SBR_MemLinkUseGiftDate = 76,

        SBR_DefaultExpiresOnForRenewal = 77,

        SBR_MembershipsWithGiftDefaults = 78,

        SBR_MembershipsLinkedToPledge = 79,

        SBR_DefaultCatFromDues = 80,

        SBR_DefaultMaxNumMembers = 81,

        SBR_NoMultipleMemberships = 82,

        SBR_WarnIfMembershipExists = 83,

        SBR_EventAllowMultipleReg = 84,

        SBR_WarnOnRenewIfLapsed = 85,

        SBR_LapsedForNumber = 86,

        SBR_LapsedForInterval = 87,

        SBR_DisplayRenewalMessage = 88,

        SBR_RenewalNumber = 89,

        SBR_MinGiftMessage = 90,

        SBR_FirstCovenantMessage = 91,

        SBR_MinGiftAidMessage = 92,

        SBR_RenewalMessage = 93,

        /// <summary>
        /// SBR_Calendar_Monday through SBR_Calendar_Sunday are seven consecutive constants, 94 to
        /// 100. A loop from (int)SBR_Calendar_Monday to (int)SBR_Calendar_Sunday therefore visits
        /// each of them in that order.
        /// </summary>
        SBR_Calendar_Monday = 94,

        SBR_Calendar_Tuesday = 95,

        SBR_Calendar_Wednesday = 96,

        SBR_Calendar_Thursday = 97,

        SBR_Calendar_Friday = 98,

        SBR_Calendar_Saturday = 99,

        SBR_Calendar_Sunday = 100,

        SBR_SearchResultsOption = 101,

        SBR_OpenEndedYearsForCalc = 102,

        SBR_MinNumCovenantYears = 103,

        SBR_MinNumCovenantYearsMessage = 104,

        SBR_ClassOfFormat = 105,

        SBR_WarnEventCapacity = 106,

        SBR_EventCreateGift = 107,

        SBR_EventParticipantToGroup = 108,

        SBR_SpouseDisplayText = 109,

        SBR_DefaultSoftCreditTo = 110,

        SBR_DefaultSoftCreditMethod = 111,

        /// <summary>
        /// SBR_BatchGenID_Prefix through SBR_BatchGenID_Separator sit 89 above their SBR_GenID_
        /// namesakes, taking 24 to 113 and 28 to 117. The batch group, however, has StartingNumber
        /// at 112 in place of Using and Offset. Adding 89 to SBR_GenID_Offset (23) would land on
        /// SBR_BatchGenID_StartingNumber, so each constant should be named rather than computed.
        /// </summary>
        SBR_BatchGenID_StartingNumber = 112,

        SBR_BatchGenID_Prefix = 113,

        SBR_BatchGenID_YearFormat = 114,

        SBR_BatchGenID_ResetNewYear = 115,

        SBR_BatchGenID_UseSeparator = 116,

        SBR_BatchGenID_Separator = 117,

        SBR_DisplayMinGiftAidMessageClose = 118,

        SBR_MinGiftAidMessageClose = 119,

        SBR_DisplayMinGiftAidMessageOpen = 120,

        SBR_MinGiftAidMessageOpen = 121,

        SBR_Batch_OutstandingPledgeBalance = 122,

        SBR_Batch_OutstandingRegistation = 123,

        SBR_Batch_LapsedMembership = 124,

        SBR_Batch_OutstandingCovBalance = 125,

        /// <summary>
        /// The cast (int)ESystemBusinessRulesFields.SBR_NextAvailableConstitID gives 126. Only that
        /// int is sent to the indexer, never the enum value itself.
        /// </summary>
        SBR_NextAvailableConstitID = 126,

        SBR_NextAvailableGiftID = 127,

        SBR_NextAvailableMemID = 128,

        SBR_NextAvailableEventID = 129,

        SBR_NextAvailableSOID = 130,

        SBR_NextAvailableCovID = 131,

        SBR_MembershipSoftCredit = 132,

        /// <summary>
        /// The seven SBR_GenID*Year constants run from 133 to 139. They are a separate block from
        /// SBR_GenID_YearFormat at 25 and SBR_BatchGenID_YearFormat at 114.
        /// </summary>
        SBR_GenIDConstituentYear = 133,

        SBR_GenIDGiftYear = 134,

        SBR_GenIDMembershipYear = 135,

        SBR_GenIDEventYear = 136,

        SBR_GenIDStandingOrderYear = 137,

        SBR_GenIDCovenantYear = 138,

        SBR_GenIDBatchYear = 139,

        SBR_DupSearchCheckAlias_Ind = 140,

        SBR_DupSearchCheckAlias_Org = 141,

        SBR_AddAliasMaidenName = 142,

        SBR_MaidenNameAliasType = 143,

        SBR_PromptToCompleteCovenant = 144,

        SBR_AutoCASSCertify = 145,

        SBR_EventUpdateReceiptAmount = 146,

        SBR_CopyPrefUsePrefType = 147,

        SBR_CopyPrefTypeToUse = 148,

        SBR_DeceasedCurrentDateAsDeceasedDate = 149,

        SBR_DeceasedUncheckSendMail = 150,

        SBR_DeceasedMakeHonorMemorial = 151,

        SBR_DeceasedCreateTribute = 152,

        SBR_DeceasedTributeType = 153,

        SBR_DeceasedUpdateConstituentCodeToDate = 154,

        SBR_DeceasedDropMemberships = 155,

        SBR_DeceasedMembershipDropReason = 156,

        /// <summary>
        /// The name is spelt "Reaseon" here, as in the type library.
        /// </summary>
        SBR_DeceasedMembershipDropReaseonType = 157,

        SBR_DeceasedMakeSpouseConstituent = 158,

        SBR_DeceasedSoftCreditPastGiftsToSpouse = 159,

        SBR_DeceasedDoNotSoftCreditGifts = 160,

        SBR_DeceasedChangeMaritalStatus = 161,

        SBR_DeceasedMaritalStatusIfMale = 162,

        SBR_DeceasedMaritalStatusIfFemale = 163,

        SBR_DeceasedMakeSpouseAcknowledgee = 164,

        SBR_DeceasedUpdateAddSal = 165,

        SBR_AllowMultipleReceiptStacks = 166,

        SBR_BlockVoucherTaxAgencies = 167,

        SBR_Create_Email_Actions = 168,

        SBR_SaveLetterAsAction = 169,

        SBR_DefaultActionType = 170,

        SBR_DefaultActionStatus = 171,

        SBR_DefaultActionConstitLetters = 172,

        SBR_DefaultActionGiftLetters = 173,

        SBR_DefaultActionActionLetters = 174,

        SBR_WarnOutstandingRecurringGift = 175,

        SBR_Batch_OutstandingRecurringGift = 176,

        SBR_CreditCardProcessor = 177,

        SBR_ShowSavedPromptForActionLetter = 178,

        SBR_QueueScheduleDaysBefore = 179,

        SBR_QueueScheduleDaysAfter = 180,

        SBR_DefaultActionNotepadType = 181,

        SBR_DefaultActionType_Incoming = 182,

        SBR_DefaultActionNotepadType_Incoming = 183,

        SBR_LimitAttachments = 184,

        SBR_LimitAttachmentSize = 185,

        SBR_UWDefaultCampaign = 186,

        SBR_AddressValidationFormat = 187,

        SBR_MailOptions_SMTPServer = 188,

        SBR_MailOptions_PortNumber = 189,

        SBR_DefaultAppointmentNotepadType = 190,

        SBR_OralDeclarationTaxClaimRule = 191,

        SBR_OralDeclarationGracePeriodDays = 192,

        SBR_GiftTextShort = 193,

        SBR_GiftTextLong = 194,

        SBR_AddSaveGiftWrapGiftKey = 195,

        SBR_SaveGiftWrapGiftKeyType = 196,

        SBR_SMSOptOutStatement = 197,

        SBR_SMSNewConstitSurname = 198,

        SBR_DPVFailureAsFailure = 199,

        SBR_ScanDocForEligibility = 200,

        SBR_CreateOverPaymentMatchingGift = 201,

        SBR_SMSClientID = 202,

        SBR_SMSClientPwd = 203,

        SBR_SMSCostDisclosure = 204,

        SBR_SMSOptOutAutoReply = 205,

        SBR_SMSNewConstitPhoneType = 206,

        SBR_PasswordExpirationEnable = 207,

        SBR_PasswordExpiresInDays = 208,

        SBR_DaysToNotifyBeforeExpire = 209,

        SBR_NumberOfLoginAttempts = 210,

        SBR_MinutesAccountLockedOut = 211,

        SBR_UseIntelligentMailBarcode = 212,

        SBR_DisableInactivityTimeout = 213,

        SBR_MailOptions_SMTPAuthenticate = 214,

        SBR_MailOptions_SMTPUsername = 215,

        SBR_MailOptions_SMTPPassword = 216,

        SBR_MailOptions_SMTPUseSSL = 217,

        SBR_MailOptions_QueueEmailFrom = 218,

        SBR_DupReportGroupLengthInd = 219,

        SBR_DupReportGroupLengthOrg = 220,

        /// <summary>
        /// SBR_SEPA = 221 is the highest value in this enum, so looping over 1 to 221 covers every
        /// constant it declares. The Guid attribute on the enum type does not change these values,
        /// which are plain ints once cast.
        /// </summary>
        SBR_SEPA = 221,
    }

    /// <guid>50AE8041-D8A9-11D2-BD27-00E0290E1347</guid>
    [System.Runtime.InteropServices.Guid("50AE8041-D8A9-11D2-BD27-00E0290E1347")]
    public enum EUSERFields {

        /// <summary>
        /// These constants number a different set of fields from ESystemBusinessRulesFields. They
        /// run from 1 to 116 without gaps, so most ints below 117 are valid in both enums, and only
        /// the enum chosen tells them apart.
        /// </summary>
        USER_fld_CASS_FILE_PATH = 1,

        USER_fld_ACCUMAILPRESENT = 2,

        USER_fld_A_S_DUP_ADDRESSEE = 3,

        USER_fld_A_S_DUP_FROM = 4,

        USER_fld_A_S_DUP_OTHERWISE = 5,

        USER_fld_A_S_DUP_USE = 6,

        USER_fld_A_S_HEAD_ADDRESSEE = 7,

        USER_fld_A_S_HEAD_FROM = 8,

        USER_fld_A_S_HEAD_OTHERWISE = 9,

        USER_fld_A_S_HEAD_USE = 10,

        USER_fld_CHANGE_PASSWORD = 11,

        USER_fld_CLASS_OF_FORMAT = 12,

        USER_fld_CONFIRM_DUPS = 13,

        USER_fld_CSCHANGEFLAG = 14,

        USER_fld_CSPWD = 15,

        USER_fld_CSUID = 16,

        USER_fld_DELETED = 17,

        USER_fld_DESCRIPTION = 18,

        USER_fld_ENTER_KEY = 19,

        USER_fld_GL_SYSTEM_PATH = 20,

        USER_fld_GRAPH_TYPE = 21,

        USER_fld_NAME = 22,

        USER_fld_PASSWORD = 23,

        USER_fld_PHONE_FORMAT = 24,

        USER_fld_SPREADSHEET_DATA_PATH = 25,

        USER_fld_SPREADSHEET_NAME = 26,

        USER_fld_SPREADSHEET_PATH = 27,

        USER_fld_USEAUTOCOMPLETE = 28,

        USER_fld_USER_ID = 29,

        USER_fld_USESHORTFUNDDESC = 30,

        USER_fld_WP_DATA_PATH = 31,

        USER_fld_WP_NAME = 32,

        USER_fld_WP_PATH = 33,

        USER_fld_DefaultSearchField = 34,

        USER_fld_ValidateCardNum = 35,

        USER_fld_RepWriter_DB_Path = 36,

        USER_fld_APPEALFORMAT = 37,

        USER_fld_FUNDFORMAT = 38,

        USER_fld_CAMPAIGNFORMAT = 39,

        USER_fld_EVENTFORMAT = 40,

        USER_fld_MEMBERSHIPFORMAT = 41,

        USER_fld_CONSTITNAMEFORMAT = 42,

        USER_fld_NONCONSTITNAMEFORMAT = 43,

        USER_fld_ATTRIBUTENAMEFORMAT = 44,

        USER_fld_SPREADLOCKCOLOR = 45,

        USER_fld_GLACCOUNTMASK = 46,

        USER_fld_GLACCOUNTMASKOPTION = 47,

        USER_fld_ASRELATIONADDRESSEE = 48,

        USER_fld_ASRELATIONFROM = 49,

        USER_fld_ASRELATIONOTHERWISE = 50,

        USER_fld_ASRELATIONUSE = 51,

        USER_fld_ASCONTACTADDRESSEE = 52,

        USER_fld_ASCONTACTFROM = 53,

        USER_fld_ASCONTACTOTHERWISE = 54,

        USER_fld_ASCONTACTUSE = 55,

        USER_fld_ICVERIFYPATH = 56,

        USER_fld_ICVERIFYSTATIONID = 57,

        USER_fld_SHELL_START_PAGE = 58,

        USER_fld_CLICK_PREFERENCE = 59,

        USER_fld_SHOW_SAVE_MESSAGE = 60,

        USER_fld_SHOW_TOOLTIPS = 61,

        USER_fld_SHOW_SHELLICONS = 62,

        USER_fld_SHOW_ACTION_REMINDERS_AT_START = 63,

        USER_fld_SHOW_TIP_OF_DAY = 64,

        USER_fld_WELCOME_SCREEN_BIT_MASK = 65,

        USER_fld_CALENDAR_SHOW = 66,

        USER_fld_CALENDAR_ONLY_ITEMS_FOR = 67,

        USER_fld_CALENDAR_ONLY_THESE_ITEMS_MASK = 68,

        USER_fld_SHELL_NAV_START_COLOR = 69,

        USER_fld_SHELL_NAV_END_COLOR = 70,

        USER_fld_SHELL_NAV_TEXT_COLOR = 71,

        USER_fld_SHELL_NAV_FLY_COLOR = 72,

        USER_fld_SHELL_PAGE_HEAD_COLOR = 73,

        USER_fld_SHELL_PAGE_TEXT_COLOR = 74,

        USER_fld_SHELL_PAGE_FLY_COLOR = 75,

        USER_fld_SHELL_PAGE_LINE_COLOR = 76,

        USER_fld_REQUIRED_FLD_COLOR = 77,

        USER_fld_FLY_COLOR = 78,

        USER_fld_PAGE_BACKCOLOR = 79,

        USER_fld_SHOW_PAGE_GRAPHICS = 80,

        USER_fld_GLWin_DB_Local = 81,

        USER_fld_GLWin_DB_Path = 82,

        USER_fld_HASSUPERVISORRIGHTS = 83,

        /// <summary>
        /// (int)EUSERFields.USER_fld_CONSTITUENTID is 84, which in ESystemBusinessRulesFields is
        /// SBR_EventAllowMultipleReg. Passing the other enum's constant still compiles, because the
        /// indexer takes a plain int.
        /// </summary>
        USER_fld_CONSTITUENTID = 84,

        USER_fld_PARTICIPANT_FORMAT = 85,

        USER_fld_ACTION_FOLLOWUP_PROMPT = 86,

        USER_fld_CAN_CHANGE_OPTIONS = 87,

        USER_fld_DATE_ADDED = 88,

        USER_fld_ADDED_BY_ID = 89,

        USER_fld_DATE_LAST_CHANGED = 90,

        USER_fld_LAST_CHANGED_BY_ID = 91,

        USER_fld_CODETABLE_LONG_DESC = 92,

        USER_fld_CURRENT_TIP = 93,

        USER_fld_ExportDataPath = 94,

        USER_fld_ExceptionReportPath = 95,

        USER_fld_GL_Workfile_Path = 96,

        USER_fld_OUTLOOK_NAME = 97,

        USER_fld_HIDE_SPOUSE_RELATIONSHIPS = 98,

        USER_fld_DB_USER = 99,

        USER_fld_HIDE_SPOUSE_ADDRESSES = 100,

        USER_fld_HIDE_NONMAIL_ADDRESSES = 101,

        USER_fld_MAXIMIZE_PREVIEW_FOR_REPORTS = 102,

        USER_fld_MAXIMIZE_PREVIEW_FOR_MAIL = 103,

        USER_fld_DB_USER_PWD = 104,

        USER_fld_UseWindowsAuthentication = 105,

        USER_fld_UseRE7Authentication = 106,

        USER_fld_Logon = 107,

        USER_fld_SID = 108,

        USER_fld_CP_USER_ID = 109,

        USER_fld_CP_WORKGROUP_ID = 110,

        USER_fld_CP_PASSWORD = 111,

        USER_fld_CP_TICKET_ENTRY_METHOD = 112,

        USER_fld_WINDOWSUSERONLY = 113,

        USER_fld_MATCHFINDER_PATH = 114,

        USER_fld_ACCOUNT_LOCKED_DATE = 115,

        /// <summary>
        /// 116 is the top value of this enum. MaxFieldLength and get_ValidForObjectState accept the
        /// same ints, so meta[116] asks about this field.
        /// </summary>
        USER_fld_ACCOUNT_LOCKED_OUT = 116,
    }
}
