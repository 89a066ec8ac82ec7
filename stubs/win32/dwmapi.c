/*
 * Stand-in for Windows' dwmapi.dll (the Desktop Window Manager API) over X11:
 * DwmGetWindowAttribute answers DWMWA_EXTENDED_FRAME_BOUNDS with the window's visible frame
 * (its top-level X window without the X border), in root coordinates.
 */
#include "win32.h"

#define DWMWA_EXTENDED_FRAME_BOUNDS 9
#define S_OK 0
#define E_HANDLE ((int32_t)0x80070006)
#define E_INVALIDARG ((int32_t)0x80070057)

API int32_t DwmGetWindowAttribute(HWND hwnd, DWORD attribute, void *value, DWORD size)
{
    if (attribute != DWMWA_EXTENDED_FRAME_BOUNDS || !value || size != sizeof(RECT))
        return E_INVALIDARG;
    Display *d = x_lock();
    if (!d) return E_HANDLE;
    RECT r;
    int ok = x_window_frame_rect(d, (Window)(uintptr_t)hwnd, 0, &r);
    x_unlock();
    if (!ok) return E_HANDLE;
    *(RECT *)value = r;
    return S_OK;
}
