/*
 * Adds a new workbook through Excel's Workbooks collection; Template is marshalled as a VARIANT
 * and may be omitted, which passes Type.Missing to Excel as an absent argument.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    [ComImport]
    [Guid("000208DB-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Workbooks
    {
        [DispId(181)]
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Workbook Add([Optional] [In] [MarshalAs(UnmanagedType.Struct)] object Template);
    }
}
