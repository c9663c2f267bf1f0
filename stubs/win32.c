/*
 * STAND-IN for the Windows system DLLs (kernel32, user32, winmm, ntdll, psapi, advapi32).
 * Windows is not on these machines; this small library answers the Win32 calls that ARES
 * declares so that its own Windows code runs unchanged under Mono. Where Linux has the same
 * fact cheaply it is returned (clock, memory, X display size); everything else answers as
 * Windows does when nothing applies. Built and mapped by stubs/ares.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <sys/sysinfo.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

/* ── kernel32 ── */

BOOL AttachConsole(int pid) { (void)pid; return 1; }
BOOL AllocConsole(void) { return 1; }
BOOL CloseHandle(void *h) { (void)h; return 1; }

BOOL QueryPerformanceFrequency(int64_t *freq) { *freq = 1000000000LL; return 1; }

BOOL QueryPerformanceCounter(int64_t *count)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    *count = (int64_t)ts.tv_sec * 1000000000LL + ts.tv_nsec;
    return 1;
}

typedef struct {
    DWORD dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
    uint64_t ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    struct sysinfo si;
    if (m->dwLength != sizeof(MEMORYSTATUSEX) || sysinfo(&si) != 0) return 0;
    uint64_t unit = si.mem_unit ? si.mem_unit : 1;
    m->ullTotalPhys = si.totalram * unit;
    m->ullAvailPhys = si.freeram * unit;
    m->ullTotalPageFile = (si.totalram + si.totalswap) * unit;
    m->ullAvailPageFile = (si.freeram + si.freeswap) * unit;
    m->ullTotalVirtual = 0x7FFFFFFE0000ULL;
    m->ullAvailVirtual = m->ullTotalVirtual;
    m->ullAvailExtendedVirtual = 0;
    m->dwMemoryLoad = (DWORD)(100 - (m->ullAvailPhys * 100) / (m->ullTotalPhys ? m->ullTotalPhys : 1));
    return 1;
}

/* ── user32: windows and input (no Win32 windows exist here) ── */

void *FindWindowW(const WCHAR *cls, const WCHAR *name) { (void)cls; (void)name; return NULL; }
void *FindWindow(const WCHAR *cls, const WCHAR *name) { return FindWindowW(cls, name); }
BOOL ShowWindow(void *h, int cmd) { (void)h; (void)cmd; return 0; }
BOOL SetForegroundWindow(void *h) { (void)h; return 0; }
void *GetForegroundWindow(void) { return NULL; }
BOOL ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *h, int msg, intptr_t w, intptr_t l) { (void)h; (void)msg; (void)w; (void)l; return 0; }

DWORD GetWindowThreadProcessId(void *h, DWORD *pid) { (void)h; if (pid) *pid = 0; return 0; }

int GetWindowTextW(void *h, WCHAR *buf, int max) { (void)h; if (buf && max > 0) buf[0] = 0; return 0; }
int GetWindowText(void *h, WCHAR *buf, int max) { return GetWindowTextW(h, buf, max); }

/* Registration is accepted, as on Windows; no raw input device sends WM_INPUT here. */
BOOL RegisterRawInputDevices(void *devices, unsigned count, unsigned size) { (void)devices; return count > 0 && size > 0; }
unsigned GetRawInputData(void *h, unsigned cmd, void *data, unsigned *size, unsigned hdr) { (void)h; (void)cmd; (void)data; (void)size; (void)hdr; return (unsigned)-1; }

/* ── user32: the screen is the X display ── */

static int display_size(int *w, int *h)
{
    void *x11 = dlopen("libX11.so.6", RTLD_LAZY);
    if (!x11) return 0;
    void *(*open_display)(const char *) = dlsym(x11, "XOpenDisplay");
    int (*width)(void *, int) = dlsym(x11, "XDisplayWidth");
    int (*height)(void *, int) = dlsym(x11, "XDisplayHeight");
    int (*close_display)(void *) = dlsym(x11, "XCloseDisplay");
    void *d = open_display ? open_display(NULL) : NULL;
    if (!d) return 0;
    *w = width(d, 0);
    *h = height(d, 0);
    close_display(d);
    return 1;
}

int GetSystemMetrics(int index)
{
    int w, h;
    if ((index == 0 || index == 1) && display_size(&w, &h)) return index == 0 ? w : h;
    return 0;
}

#pragma pack(push, 1)
typedef struct {
    char dmDeviceName[32];
    int16_t dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    int32_t dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
    int16_t dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    char dmFormName[32];
    int16_t dmLogPixels;
    int32_t dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
} DEVMODEA_HEAD;
#pragma pack(pop)

/* ENUM_CURRENT_SETTINGS (-1) of the default display; the X display has no refresh rate, so
   the frequency is 1, Windows' "hardware default". */
BOOL EnumDisplaySettingsA(const char *device, int mode, DEVMODEA_HEAD *dm)
{
    int w, h;
    if (device || mode != -1 || !display_size(&w, &h)) return 0;
    dm->dmBitsPerPel = 32;
    dm->dmPelsWidth = w;
    dm->dmPelsHeight = h;
    dm->dmDisplayFrequency = 1;
    dm->dmFields = 0x40000 | 0x80000 | 0x100000 | 0x400000;
    return 1;
}
BOOL EnumDisplaySettings(const char *device, int mode, DEVMODEA_HEAD *dm) { return EnumDisplaySettingsA(device, mode, dm); }

/* ── winmm ── */

unsigned timeBeginPeriod(unsigned ms) { return ms ? 0 : 97; /* TIMERR_NOCANDO */ }
unsigned timeEndPeriod(unsigned ms) { return ms ? 0 : 97; }

/* ── ntdll ── */

#define STATUS_SUCCESS 0u
#define STATUS_INVALID_INFO_CLASS 0xC0000003u
#define STATUS_ACCESS_DENIED 0xC0000022u
#define STATUS_TIMER_RESOLUTION_NOT_SET 0xC0000245u

static DWORD timer_resolution = 156250; /* 15.625 ms in 100 ns units */
static int timer_resolution_set = 0;

/* Keeps the resolution asked for (no finer than 0.5 ms) and reports it back; a release goes
   back to the default tick. */
DWORD NtSetTimerResolution(DWORD desired, BOOL set, DWORD *current)
{
    DWORD status = STATUS_SUCCESS;
    if (set & 0xFF) {
        timer_resolution = desired < 5000 ? 5000 : (desired > 156250 ? 156250 : desired);
        timer_resolution_set = 1;
    } else {
        if (!timer_resolution_set) status = STATUS_TIMER_RESOLUTION_NOT_SET;
        timer_resolution = 156250;
        timer_resolution_set = 0;
    }
    if (current) *current = timer_resolution;
    return status;
}

/* SystemMemoryListInformation (80) with MemoryPurgeStandbyList (4): Linux's page cache is the
   standby list, dropped through /proc/sys/vm/drop_caches. */
DWORD NtSetSystemInformation(int cls, void *info, int length)
{
    if (cls != 80 || length != 4 || !info) return STATUS_INVALID_INFO_CLASS;
    if (*(int *)info != 4) return STATUS_SUCCESS;
    sync();
    FILE *f = fopen("/proc/sys/vm/drop_caches", "w");
    if (!f) return STATUS_ACCESS_DENIED;
    int ok = fputs("1\n", f) >= 0;
    ok = (fclose(f) == 0) && ok;
    return ok ? STATUS_SUCCESS : STATUS_ACCESS_DENIED;
}

/* ── psapi ── */

BOOL EmptyWorkingSet(void *process) { (void)process; return 1; }

/* ── advapi32 ── */

typedef struct { DWORD LowPart; int32_t HighPart; } LUID;

BOOL OpenProcessToken(void *process, DWORD access, void **token) { (void)process; (void)access; *token = (void *)(intptr_t)0x4; return 1; }

/* The fixed LUIDs Windows gives its well-known privileges. */
BOOL LookupPrivilegeValueW(const WCHAR *system, const WCHAR *name, LUID *luid)
{
    static const char *names[] = { "SeIncreaseQuotaPrivilege", "SeProfileSingleProcessPrivilege" };
    static const DWORD values[] = { 5, 13 };
    (void)system;
    for (unsigned i = 0; i < 2; i++) {
        const char *n = names[i];
        unsigned k = 0;
        while (n[k] && name[k] == (WCHAR)n[k]) k++;
        if (!n[k] && !name[k]) { luid->LowPart = values[i]; luid->HighPart = 0; return 1; }
    }
    return 0;
}
BOOL LookupPrivilegeValue(const WCHAR *system, const WCHAR *name, LUID *luid) { return LookupPrivilegeValueW(system, name, luid); }

BOOL AdjustTokenPrivileges(void *token, BOOL disable, void *state, DWORD len, void *prev, DWORD *ret)
{
    (void)token; (void)disable; (void)state; (void)len; (void)prev;
    if (ret) *ret = 0;
    return 1;
}
