/*
 * Organization-relation filter bits, each a distinct power of two from 1 to 128.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Eltelix.PIA.RE7.ConstitData
{
    [Guid("FF972A20-95CE-4A78-86BD-AE73CFEF3AD4")]
    public enum TopViewFilter_Organization2
    {
        tvf_Org2_All = 1,
        tvf_Org2_PrimaryBusiness = 2,
        tvf_Org2_IncludeSpousesRelations = 4,
        tvf_Org2_BusinessRelationsOnly = 8,
        /// <summary>
        /// Written in hex: 0x10 is 16 and 0x20 below is 32, keeping the doubling that continues
        /// with 64 and 128.
        /// </summary>
        tvf_Org2_UseFilterObject = 0x10,
        tvf_Org2_CustomWhereClause = 0x20,
        tvf_Org2_DoNotFetchParentRecordFields = 64,
        tvf_Org2_PrepareForFKParamUsingWhereAsKey = 128
    }
}
