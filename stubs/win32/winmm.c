/*
 * Stand-in for Windows' winmm.dll waveIn device functions. A microphone is not rebuilt here:
 * the capture devices are the names listed in the environment variable FENRINIX_MICS
 * (separated by ';'), none when it is unset. Each device's audio endpoint id
 * (DRV_QUERYFUNCTIONINSTANCEID) is "{0.0.1.00000000}.{GUID}" with the GUID made from its name.
 */
#include "win32.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_NOTSUPPORTED 8
#define MMSYSERR_INVALPARAM 11
#define MMSYSERR_MOREDATA 21
#define DRV_QUERYFUNCTIONINSTANCEID 0x0811
#define DRV_QUERYFUNCTIONINSTANCEIDSIZE 0x0812
#define WAVE_FORMAT_48S16 0x00008000

typedef struct {
    uint16_t wMid;
    uint16_t wPid;
    UINT vDriverVersion;
    WCHAR szPname[32];
    DWORD dwFormats;
    uint16_t wChannels;
    uint16_t wReserved1;
} WAVEINCAPSW;

static int mics(char ***names)
{
    return env_device_names("FENRINIX_MICS", names);
}

static void free_names(char **names, int n)
{
    for (int i = 0; i < n; i++) free(names[i]);
    free(names);
}

API UINT waveInGetNumDevs(void)
{
    char **names;
    int n = mics(&names);
    free_names(names, n);
    return (UINT)n;
}

API UINT waveInGetDevCapsW(uintptr_t device, WAVEINCAPSW *caps, UINT size)
{
    if (!caps) return MMSYSERR_INVALPARAM;
    char **names;
    int n = mics(&names);
    if (device >= (uintptr_t)n) {
        free_names(names, n);
        return MMSYSERR_BADDEVICEID;
    }
    WAVEINCAPSW c;
    memset(&c, 0, sizeof c);
    c.wMid = 0xFFFF; /* MM_UNMAPPED */
    c.wPid = (uint16_t)name_hash(names[device], 0);
    c.vDriverVersion = 0x0100;
    size_t units;
    WCHAR *w = utf8_to_utf16(names[device], &units);
    /* The name field holds 31 characters and the null, as on Windows. */
    memcpy(c.szPname, w, (units < 31 ? units : 31) * sizeof(WCHAR));
    free(w);
    c.dwFormats = WAVE_FORMAT_48S16;
    c.wChannels = 2;
    memcpy(caps, &c, size < sizeof c ? size : sizeof c);
    free_names(names, n);
    return MMSYSERR_NOERROR;
}

/* For a device id (cast to HWAVEIN) answers the endpoint id queries; other messages are not supported. */
API UINT waveInMessage(void *device, UINT message, uintptr_t param1, uintptr_t param2)
{
    if (message != DRV_QUERYFUNCTIONINSTANCEID && message != DRV_QUERYFUNCTIONINSTANCEIDSIZE)
        return MMSYSERR_NOTSUPPORTED;
    char **names;
    int n = mics(&names);
    uintptr_t index = (uintptr_t)device;
    if (index >= (uintptr_t)n) {
        free_names(names, n);
        return MMSYSERR_BADDEVICEID;
    }
    char guid[37], id[64];
    name_guid(names[index], guid);
    free_names(names, n);
    snprintf(id, sizeof id, "{0.0.1.00000000}.{%s}", guid);
    size_t units;
    WCHAR *w = utf8_to_utf16(id, &units);
    UINT bytes = (UINT)((units + 1) * sizeof(WCHAR)), result = MMSYSERR_NOERROR;
    if (!param1) result = MMSYSERR_INVALPARAM;
    else if (message == DRV_QUERYFUNCTIONINSTANCEIDSIZE) *(uint32_t *)param1 = bytes;
    else if (param2 < bytes) result = MMSYSERR_MOREDATA;
    else memcpy((void *)param1, w, bytes);
    free(w);
    return result;
}
