/*
 * Exposes only a workbook's active sheet, returned as a bare IDispatch object with no typed
 * interface, so callers reach the sheet's members by late binding.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    [ComImport]
    [Guid("000208DA-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Workbook
    {
        [DispId(307)]
        object ActiveSheet
        {
            [DispId(307)]
            [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
            [return: MarshalAs(UnmanagedType.IDispatch)]
            get;
        }
    }
}
