/*
 * COM collection of a constituent's education relations. Init loads it from a session context, an
 * optional constituent ID, filter flags and a read-only flag, and the collection can then be
 * enumerated with foreach.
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
    [DefaultMember("Item")]
    [Guid("E250FC82-0D13-42BE-9874-5D359145C29B")]
    public interface _CEducations2 : IEnumerable
    {
        /// <summary>
        /// The session context passes both in and out by reference; lFilter defaults to
        /// tvf_Edu2_All, and the custom where clause goes across as a BSTR.
        /// </summary>
        [DispId(0x60030010)]
        void Init([In] [Out] [MarshalAs(UnmanagedType.Interface)] ref IBBSessionContext oSessionContext, [Optional] [In] int lConstituentID, [DefaultParameterValue(TopViewFilter_Education2.tvf_Edu2_All)] [Optional] [In] TopViewFilter_Education2 lFilter, [Optional] [In] [MarshalAs(UnmanagedType.BStr)] string sCustomWhereClause, [Optional] [In] bool bReadOnly);

        [DispId(0x60030011)]
        void CloseDown();

        /// <summary>
        /// Dispatch ID -4 is the COM new-enumerator slot; the marshaler turns the returned
        /// IEnumVARIANT into an IEnumerator.
        /// </summary>
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }
}
