/*
 * COM code-table server. Init takes a session context, and the server returns code-table and
 * static-table data as VARIANT arrays. It also translates static entries to text, reports whether
 * a table has short descriptions and maps phone-type text to a system type and format.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Eltelix.PIA.RE7.BBInterfaces;

namespace Eltelix.PIA.RE7.RELibB
{
    [ComImport]
    [Guid("E5437709-4B9A-11D4-80B5-00B0D0119B1C")]
    public interface _CCodeTablesServer
    {
        [DispId(0x60030002)]
        void CloseDown();

        [DispId(0x60030005)]
        void Init([In] [Out] [MarshalAs(UnmanagedType.Interface)] ref IBBSessionContext oSessionContext);

        /// <summary>
        /// bActiveOnly is passed by reference and defaults to true; the result arrives as a VARIANT
        /// array, which the caller receives as dynamic.
        /// </summary>
        [DispId(0x60030015)]
        [return: MarshalAs(UnmanagedType.Struct)]
        dynamic CodeTableGetDataArray([In] ECodeTableNumbers lTableNumber, [Optional] [DefaultParameterValue(false)] [In] bool bUseShort, [DefaultParameterValue(true)] [Optional] [In] [Out] ref bool bActiveOnly);

        /// <summary>
        /// The VARIANT result arrives as a plain object, unlike the dynamic result of
        /// CodeTableGetDataArray.
        /// </summary>
        [DispId(0x6003001C)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object StaticGetItemDataArray([In] EStaticTableNumbers StaticTableNum);

        [DispId(0x6003001F)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string StaticTableTranslation([In] EStaticTableNumbers StaticTableNum, [In] int TableEntry);

        [DispId(0x60030020)]
        bool TableHasShortDescription([In] ECodeTableNumbers TableNumber);

        [DispId(0x60030021)]
        int ShortDescriptionLength([In] ECodeTableNumbers TableNumber);

        /// <summary>
        /// Takes the translated phone-type text and writes the matching system type and phone
        /// format back through the two ref arguments.
        /// </summary>
        [DispId(0x60030027)]
        void GetPhoneTypeAndFormat([In] [MarshalAs(UnmanagedType.BStr)] string sPhoneTypeTrans, [In] [Out] ref EST_PhoneType lSysPhoneType, [In] [Out] ref EST_PhoneFormat lPhoneFormat);
    }
}
