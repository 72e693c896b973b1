/*
 * Declares the IDispatch-only view of Excel's Application used here: its Workbooks collection and
 * the Visible flag. Every call is dispatched by DispId, so each DispId must equal Excel's own. The
 * Guid with TypeIdentifier makes this interface equivalent to any other interface that carries
 * that Guid.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    [ComImport]
    [Guid("000208D5-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Application
    {
        [DispId(572)]
        Workbooks Workbooks
        {
            [DispId(572)]
            [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(558)]
        bool Visible
        {
            [DispId(558)]
            [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
            get;
            [DispId(558)]
            [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
            [param: In]
            set;
        }
    }
}
