/*
 * COM collection of a constituent's individual relations; Init takes the session context by
 * reference and defaults its filter to tvf_Ind2_All.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Eltelix.PIA.RE7.BBInterfaces;

namespace Eltelix.PIA.RE7.ConstitData
{
    [ComImport]
    [Guid("7550E635-C2D0-4A71-936B-0CC83387A991")]
    [DefaultMember("Item")]
    public interface _CIndividuals2 : IEnumerable
    {
        /// <summary>
        /// Its dispatch IDs, 0x60030012 here and 0x60030013 for CloseDown, match those of the
        /// organizations collection, not the education one.
        /// </summary>
        [DispId(0x60030012)]
        void Init([In] [Out] [MarshalAs(UnmanagedType.Interface)] ref IBBSessionContext oSessionContext, [Optional] [In] int lConstituentID, [Optional] [DefaultParameterValue(TopViewFilter_Individual2.tvf_Ind2_All)] [In] TopViewFilter_Individual2 lFilter, [Optional] [In] [MarshalAs(UnmanagedType.BStr)] string sCustomWhereClause, [Optional] [In] bool bReadOnly);

        [DispId(0x60030013)]
        void CloseDown();

        /// <summary>
        /// Enumeration goes through dispatch ID -4, and the custom marshaler converts the COM
        /// enumerator into an IEnumerator.
        /// </summary>
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }
}
