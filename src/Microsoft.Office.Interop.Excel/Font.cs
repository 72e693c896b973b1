/*
 * Declares Excel's Font object as an IDispatch-only COM interface with four read-write properties,
 * each typed object because values pass as VARIANTs. The getter and setter of a property share one
 * dispatch ID. The runtime routes each access through IDispatch by that ID rather than through a
 * vtable slot, so the IDs, not the member order, must match Excel's.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Unlike Borders, this interface has no DefaultMember and no IEnumerable. The Guid plus
    /// TypeIdentifier is what makes this declaration interchangeable with other embedded copies.
    /// </summary>
    [ComImport]
    [Guid("0002084D-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Font
    {
        [DispId(96)]
        object Bold
        {
            [DispId(96)]
            [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
            [DispId(96)]
            [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
            [param: In]
            [param: MarshalAs(UnmanagedType.Struct)]
            set;
        }

        /// <summary>
        /// Color is passed as whatever VARIANT the caller boxes, and the interface itself does no
        /// conversion or range check.
        /// </summary>
        [DispId(99)]
        object Color
        {
            [DispId(99)]
            [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
            [DispId(99)]
            [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
            [param: In]
            [param: MarshalAs(UnmanagedType.Struct)]
            set;
        }

        [DispId(110)]
        object Name
        {
            [DispId(110)]
            [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
            [DispId(110)]
            [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
            [param: In]
            [param: MarshalAs(UnmanagedType.Struct)]
            set;
        }

        [DispId(104)]
        object Size
        {
            [DispId(104)]
            [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
            [DispId(104)]
            [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
            [param: In]
            [param: MarshalAs(UnmanagedType.Struct)]
            set;
        }
    }

}
