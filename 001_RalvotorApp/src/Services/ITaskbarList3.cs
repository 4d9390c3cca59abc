/*
 * Declares the taskbar COM interface for source-generated interop, with strings marshalled as
 * UTF-16. The methods map to vtable slots by position, so their order here is their slot order.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace Ralvotor.App.Services;

/// <summary>
/// ITaskbarList3, the interface Explorer keeps behind CLSID_TaskbarList.
/// The slot order is fixed by the vtable — do not reorder these.
/// </summary>
[GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16),
 Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf")]
internal partial interface ITaskbarList3
{
    /// <summary>
    /// These first slots belong to the base ITaskbarList; HrInit must be called before any of the
    /// others.
    /// </summary>
    void HrInit();
    void AddTab(nint window);
    void DeleteTab(nint window);
    void ActivateTab(nint window);
    void SetActiveAlt(nint window);

    void MarkFullscreenWindow(nint window, int fullscreen);

    /// <summary>
    /// Fills the window's taskbar progress as completed out of total, so 50 of 200 shows a quarter.
    /// </summary>
    void SetProgressValue(nint window, ulong completed, ulong total);
    void SetProgressState(nint window, int flags);

    void RegisterTab(nint tab, nint mdi);
    void UnregisterTab(nint tab);
    void SetTabOrder(nint tab, nint insertBefore);
    void SetTabActive(nint tab, nint mdi, uint reserved);

    void ThumbBarAddButtons(nint window, uint count, nint buttons);
    void ThumbBarUpdateButtons(nint window, uint count, nint buttons);
    void ThumbBarSetImageList(nint window, nint images);

    void SetOverlayIcon(nint window, nint icon, string description);
}
