using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Eltelix.PIA.RE7.RELibB
{
    [Guid("E543770E-4B9A-11D4-80B5-00B0D0119B1C")]
    [TypeIdentifier("ebbc3ef9-33af-11d2-bca2-00e0290e1347", "Eltelix.PIA.RE7.RELibB.EGENINFOFields")]
    public enum EGENINFOFields
    {
        /// <summary>
        /// Numbering starts at 1 and every later member is one more than the previous one, so each
        /// value depends on its position.
        /// </summary>
        GENINFO_fld_ID = 1,
        /// <summary>
        /// Inserting, removing or reordering any member renumbers every field after it and breaks
        /// the match with the type library.
        /// </summary>
        GENINFO_fld_ADDRESS_BLOCK,
        GENINFO_fld_ALUMNI_SCHOOL_COLLEGE,
        GENINFO_fld_AUTHORIZED,
        GENINFO_fld_CHARITY_CLAIMS_NUMBER,
        GENINFO_fld_CHECK_GL_NO,
        GENINFO_fld_CITY,
        GENINFO_fld_COUNTRY,
        GENINFO_fld_COUNTY,
        GENINFO_fld_SUBURB,
        GENINFO_fld_NZCity,
        GENINFO_fld_COVENANT_MIN_YEARS,
        GENINFO_fld_DATE_EXPIRES,
        GENINFO_fld_DB_VERSION,
        GENINFO_fld_DEF_SO_FUND,
        GENINFO_fld_FISCAL_YEAR_ENDS,
        GENINFO_fld_GIFT_AID_CLOSED,
        GENINFO_fld_GIFT_AID_INDIVIDUAL,
        GENINFO_fld_GIFT_AID_OPEN,
        GENINFO_fld_GL_PRESENT,
        GENINFO_fld_GL_VERSION,
        GENINFO_fld_SOURCECODE,
        GENINFO_fld_GRIZZARD_SITE_ID,
        GENINFO_fld_MEM_CARD_ADDR,
        GENINFO_fld_NumUsersAllowed,
        GENINFO_fld_ORGANIZATION_NAME,
        GENINFO_fld_ORGANIZATION_NUMBER,
        GENINFO_fld_PHONE,
        GENINFO_fld_POST_CODE,
        GENINFO_fld_R185_REISSUE_VALUE,
        GENINFO_fld_RECEIPT_NUMBER,
        GENINFO_fld_REGISTERED_NAME,
        GENINFO_fld_SAMPDATA,
        GENINFO_fld_SERIAL_NUMBER,
        GENINFO_fld_STATE,
        GENINFO_fld_TAX_CLAIM_METHOD,
        GENINFO_fld_YEAR_STARTS,
        GENINFO_fld_COMPANYIDTYPE,
        GENINFO_fld_COMPANYID,
        GENINFO_fld_MerchantNumber,
        GENINFO_fld_CARDLINKID,
        GENINFO_fld_EFT_FILENO,
        GENINFO_fld_GL_Eng_Name,
        GENINFO_fld_GL_DB_Name,
        GENINFO_fld_R185_REQUIRED,
        GENINFO_fld_Bank_Prefix,
        GENINFO_fld_MTL_Number,
        GENINFO_fld_DDAuthority,
        GENINFO_fld_GST_Fund,
        GENINFO_fld_GST_TaxRate,
        GENINFO_fld_AutoDisplaySysMessages,
        GENINFO_fld_DemoVersion,
        GENINFO_fld_QB_COMPANY_FILE,
        GENINFO_fld_PAPERLESS_MANDATES,
        GENINFO_fld_DAYS_ADVANCE_NOTICE,
        GENINFO_fld_ACCOUNTABILITY_ACCOUNT_ATTRIBUTE,
        GENINFO_fld_ACCOUNTABILITY_SHOW_BUDGETED,
        GENINFO_fld_ACCOUNTABILITY_BUDGET_SCENARIO,
        GENINFO_fld_ACCOUNTABILITY_INCLUDE_LOSS,
        GENINFO_fld_ACCOUNTABILITY_INCLUDE_TRANSFER,
        GENINFO_fld_CPCNumber,
        GENINFO_fld_CDTF_Number,
        GENINFO_fld_Westpac_ID,
        GENINFO_fld_GL_ENG_TYPE,
        GENINFO_fld_FE_TransCode,
        GENINFO_fld_FE_TCode_Events,
        GENINFO_fld_FE_TCode_Appeals,
        GENINFO_fld_OriginalNumUsers,
        GENINFO_fld_NumUsersExpires,
        GENINFO_fld_HashValue,
        GENINFO_fld_UseFundProjects,
        GENINFO_fld_UseAppealTCode,
        GENINFO_fld_EEDBNumber,
        GENINFO_fld_EEDBSerialNumber,
        GENINFO_fld_EEINTEGRATIONLASTRUNON,
        GENINFO_fld_BNZID,
        GENINFO_fld_CharityRegistrationType,
        GENINFO_fld_CP_INTEGRATION_SERVER,
        GENINFO_fld_CP_INTEGRATION_DATABASE,
        GENINFO_fld_CP_INTEGRATION_AUTHENTICATION_METHOD,
        GENINFO_fld_CP_INTEGRATION_USER_ID,
        GENINFO_fld_CP_INTEGRATION_PASSWORD,
        GENINFO_fld_AMP_PEOPLE_DATABASE,
        GENINFO_fld_AMP_AUCTION_DATABASE,
        GENINFO_fld_AMP_HISTORY_PATH,
        GENINFO_fld_BBPS_CONVERSION_BATCHID,
        GENINFO_fld_BBPS_USER_ID,
        GENINFO_fld_BBPS_PASSWORD,
        GENINFO_fld_BBPS_SECURITY_TOKEN
    }
}
