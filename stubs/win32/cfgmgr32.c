/*
 * Stand-in for Windows' cfgmgr32.dll device interface functions. A camera is not rebuilt here:
 * the video cameras (KSCATEGORY_VIDEO_CAMERA interfaces) are the names listed in the environment
 * variable FENRINIX_CAMERAS (separated by ';'), none when it is unset. Each has a device
 * interface path made from its name and its name as DEVPKEY_DeviceInterface_FriendlyName.
 */
#include "win32.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CR_SUCCESS 0x00
#define CR_INVALID_POINTER 0x03
#define CR_BUFFER_SMALL 0x1A
#define CR_NO_SUCH_VALUE 0x25
#define CR_NO_SUCH_DEVICE_INTERFACE 0x37
#define DEVPROP_TYPE_STRING 0x12

typedef struct { GUID fmtid; DWORD pid; } DEVPROPKEY;

static const GUID KSCATEGORY_VIDEO_CAMERA = { 0xe5323777, 0xf976, 0x4f5b, { 0x9b, 0x55, 0xb9, 0x46, 0x99, 0xc4, 0x6e, 0x44 } };
static const DEVPROPKEY DEVPKEY_DeviceInterface_FriendlyName = { { 0x026e516e, 0xb814, 0x414b, { 0x83, 0xcd, 0x85, 0x6d, 0x6f, 0xef, 0x48, 0x22 } }, 2 };

typedef struct { int count; char **names; WCHAR **paths; } Cameras;

static Cameras cameras(const GUID *cls)
{
    Cameras c = { 0, NULL, NULL };
    if (!cls || memcmp(cls, &KSCATEGORY_VIDEO_CAMERA, sizeof(GUID)) != 0) return c;
    c.count = env_device_names("FENRINIX_CAMERAS", &c.names);
    c.paths = calloc(c.count ? c.count : 1, sizeof(WCHAR *));
    for (int i = 0; i < c.count; i++) {
        char path[160];
        uint64_t h = name_hash(c.names[i], 0);
        snprintf(path, sizeof path, "\\\\?\\USB#VID_F000&PID_%04X#%012llX#{e5323777-f976-4f5b-9b55-b94699c46e44}\\GLOBAL",
                 (unsigned)(h & 0xFFFF), (unsigned long long)(h >> 16));
        c.paths[i] = utf8_to_utf16(path, NULL);
    }
    return c;
}

static void free_cameras(Cameras *c)
{
    for (int i = 0; i < c->count; i++) { free(c->names[i]); free(c->paths[i]); }
    free(c->names);
    free(c->paths);
}

/* Characters of the list: each path and its null, then the final null. */
static size_t list_length(const Cameras *c)
{
    size_t n = 1;
    for (int i = 0; i < c->count; i++) n += wlen(c->paths[i]) + 1;
    return n;
}

API DWORD CM_Get_Device_Interface_List_SizeW(DWORD *length, const GUID *cls, const WCHAR *device, DWORD flags)
{
    if (!length || !cls) return CR_INVALID_POINTER;
    Cameras c = cameras(cls);
    *length = (DWORD)list_length(&c);
    free_cameras(&c);
    return CR_SUCCESS;
}

API DWORD CM_Get_Device_Interface_ListW(const GUID *cls, const WCHAR *device, WCHAR *buffer, DWORD length, DWORD flags)
{
    if (!cls || !buffer) return CR_INVALID_POINTER;
    Cameras c = cameras(cls);
    DWORD result = CR_SUCCESS;
    if (list_length(&c) > length) {
        result = CR_BUFFER_SMALL;
    } else {
        WCHAR *p = buffer;
        for (int i = 0; i < c.count; i++) {
            size_t n = wlen(c.paths[i]) + 1;
            memcpy(p, c.paths[i], n * sizeof(WCHAR));
            p += n;
        }
        *p = 0;
    }
    free_cameras(&c);
    return result;
}

API DWORD CM_Get_Device_Interface_PropertyW(const WCHAR *path, const DEVPROPKEY *key, DWORD *type, uint8_t *buffer,
                                            DWORD *size, DWORD flags)
{
    if (!path || !key || !type || !size) return CR_INVALID_POINTER;
    Cameras c = cameras(&KSCATEGORY_VIDEO_CAMERA);
    int found = -1;
    for (int i = 0; i < c.count; i++)
        if (!wcasecmp16(c.paths[i], path)) found = i;
    DWORD result = CR_SUCCESS;
    if (found < 0) {
        result = CR_NO_SUCH_DEVICE_INTERFACE;
    } else if (memcmp(&key->fmtid, &DEVPKEY_DeviceInterface_FriendlyName.fmtid, sizeof(GUID)) != 0 || key->pid != DEVPKEY_DeviceInterface_FriendlyName.pid) {
        result = CR_NO_SUCH_VALUE;
    } else {
        size_t units;
        WCHAR *name = utf8_to_utf16(c.names[found], &units);
        DWORD bytes = (DWORD)((units + 1) * sizeof(WCHAR));
        *type = DEVPROP_TYPE_STRING;
        if (!buffer || *size < bytes) result = CR_BUFFER_SMALL;
        else memcpy(buffer, name, bytes);
        *size = bytes;
        free(name);
    }
    free_cameras(&c);
    return result;
}
