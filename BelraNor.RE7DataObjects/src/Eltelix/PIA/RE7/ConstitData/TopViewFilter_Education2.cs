/*
 * Education filter options whose values are powers of two, so they combine bitwise; for example,
 * PrimaryAlumni with IncludeSpousesRelations gives 6.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Eltelix.PIA.RE7.ConstitData
{
    [Guid("69C5AF72-439B-4911-9372-E2DCFC6E824D")]
    public enum TopViewFilter_Education2
    {
        tvf_Edu2_All = 1,
        tvf_Edu2_PrimaryAlumni = 2,
        tvf_Edu2_IncludeSpousesRelations = 4,
        tvf_Edu2_UseFilterObject = 8,
        tvf_Edu2_CustomWhereClause = 16
    }
}
