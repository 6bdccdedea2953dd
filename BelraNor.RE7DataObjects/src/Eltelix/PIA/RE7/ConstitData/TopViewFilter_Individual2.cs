/*
 * Individual-relation filter bits from 1 to 32; each is a distinct power of two, so Spouse
 * combined with UseFilterObject gives 10.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Eltelix.PIA.RE7.ConstitData
{
    [Guid("096B64D2-272C-4289-B897-274F360D823E")]
    public enum TopViewFilter_Individual2
    {
        tvf_Ind2_All = 1,
        tvf_Ind2_Spouse = 2,
        tvf_Ind2_IncludeSpousesRelations = 4,
        tvf_Ind2_UseFilterObject = 8,
        tvf_Ind2_CustomWhereClause = 16,
        tvf_IND2_PrepareForFKParamUsingWhereAsKey = 32
    }
}
