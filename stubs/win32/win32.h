/*
 * Shared declarations of the Windows desktop stand-in (user32, dwmapi, winmm, cfgmgr32 as
 * NAME.dll.so over X11): the Win32 types and structs FenriNix passes, and the helpers in
 * common.c (UTF-16 strings, devices from the environment) and x11common.c (the X display).
 * Strings are UTF-16 (16-bit units), as Windows' CharSet.Unicode marshalling passes them.
 */
#ifndef WIN32_STANDIN_H
#define WIN32_STANDIN_H

#include <stddef.h>
#include <stdint.h>

#define API __attribute__((visibility("default")))

typedef int32_t BOOL;
typedef uint16_t WCHAR;
typedef uint32_t DWORD;
typedef uint32_t UINT;
typedef int32_t LONG;
typedef void *HWND;
typedef uintptr_t WPARAM;
typedef intptr_t LPARAM;
typedef intptr_t LRESULT;

typedef struct { LONG left, top, right, bottom; } RECT;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

/* ---- common.c ---- */
/* Length of a null-terminated UTF-16 string. */
size_t wlen(const WCHAR *s);
/* UTF-8 to a new null-terminated UTF-16 string (malloc); *units gets its length. */
WCHAR *utf8_to_utf16(const char *s, size_t *units);
/* UTF-16 to a new UTF-8 string (malloc). */
char *utf16_to_utf8(const WCHAR *s);
/* Compares two UTF-16 strings, ASCII letters ignoring case. */
int wcasecmp16(const WCHAR *a, const WCHAR *b);
/* 64-bit FNV-1a hash of a string, started from seed. */
uint64_t name_hash(const char *s, uint64_t seed);
/* A GUID text "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx" made from a name (out holds 37 chars). */
void name_guid(const char *name, char *out);
/* The ';'-separated names in environment variable var (empty parts skipped); returns the count. */
int env_device_names(const char *var, char ***names);

/* ---- x11common.c ---- */
#include <X11/Xlib.h>

/* Opens the display of $DISPLAY once and takes the lock; NULL (unlocked) when there is none. */
Display *x_lock(void);
void x_unlock(void);
/* The X error of the last calls since x_lock (0 when none). */
int x_error(void);
/* Title (_NET_WM_NAME, else WM_NAME) as UTF-8 (malloc) or NULL. Lock held. */
char *x_window_title(Display *d, Window w);
/* The window's outer rect in root coordinates; with_border adds the X border. Lock held. */
int x_window_frame_rect(Display *d, Window w, int with_border, RECT *r);

typedef struct { RECT rect; int primary; char name[64]; } XMonitor;
/* The X screen's monitors, primary first (the screen itself when RandR has none). Lock held. */
int x_monitors(Display *d, XMonitor *out, int max);

#endif
