/*
 * COM interface over IUnknown that gets a per-window object by interface ID and opens sharing UI
 * for a window handle.
 */
using System;
using System.Runtime.InteropServices;

namespace Mustamsakati;

[ComImport]
[Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDataTransferManagerInterop {
    nint GetForWindow([In] nint window, [In] ref Guid iid);
    void ShowShareUIForWindow(nint window);
}
