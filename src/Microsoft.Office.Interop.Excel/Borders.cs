/*
 * Declares Excel's Borders collection as a late-bound COM interface. Each property read or write
 * becomes an IDispatch call carrying the listed dispatch ID, and values cross as VARIANTs boxed
 * into object.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// TypeIdentifier with this Guid lets the runtime treat this interface as equivalent to any
    /// other embedded declaration that has the same Guid.
    /// </summary>
    [ComImport]
    [Guid("00020855-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [DefaultMember("_Default")]
    public interface Borders : IEnumerable
    {
        /// <summary>
        /// Getter and setter share dispatch ID 119, so both reach the same property through
        /// IDispatch.
        /// </summary>
        [DispId(119)]
        object LineStyle
        {
            [DispId(119)]
            [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
            [DispId(119)]
            [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
            [param: In]
            [param: MarshalAs(UnmanagedType.Struct)]
            set;
        }

        [DispId(120)]
        object Weight
        {
            [DispId(120)]
            [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
            [DispId(120)]
            [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
            [param: In]
            [param: MarshalAs(UnmanagedType.Struct)]
            set;
        }
    }


}
