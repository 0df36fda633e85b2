/*
 * STAND-IN for the Windows DLLs that Mono lacks on Linux (ole32, user32, kernel32). One source,
 * built three times as libole32.so, libuser32.so and libkernel32.so (see the README's build
 * command); the start commands put this folder on LD_LIBRARY_PATH.
 *  - ole32 CoCreateInstance: hands back a small COM object for the DirectShow system device
 *    enumerator whose CreateClassEnumerator reports that the category holds no devices (S_FALSE).
 *    Mono aborts the process when this DLL is missing or when CoCreateInstance fails.
 *  - user32 EnumDisplayDevicesW: one active monitor for each display name handed in, with a
 *    device id made from that name.
 *  - kernel32 GlobalMemoryStatusEx: the machine's real total and available memory.
 */
#include <stdint.h>
#include <string.h>
#include <unistd.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;

/* ---- ole32 ---- */
static const GUID IID_IUnknown = {0x00000000,0x0000,0x0000,{0xC0,0,0,0,0,0,0,0x46}};
static const GUID IID_ICreateDevEnum = {0x29840822,0x5B84,0x11D0,{0xBD,0x3B,0x00,0xA0,0xC9,0x11,0xCE,0x86}};
static const GUID CLSID_SystemDeviceEnum = {0x62BE5D10,0x60EB,0x11D0,{0xBD,0x3B,0x00,0xA0,0xC9,0x11,0xCE,0x86}};

typedef struct DevEnum DevEnum;
typedef struct {
  HRESULT (*QueryInterface)(DevEnum *, const GUID *, void **);
  uint32_t (*AddRef)(DevEnum *);
  uint32_t (*Release)(DevEnum *);
  HRESULT (*CreateClassEnumerator)(DevEnum *, const GUID *, void **, int32_t);
} DevEnumVtbl;
struct DevEnum { const DevEnumVtbl *vt; int32_t refs; };

static uint32_t de_addref(DevEnum *o) { return (uint32_t)__sync_add_and_fetch(&o->refs, 1); }
static uint32_t de_release(DevEnum *o) { return (uint32_t)__sync_sub_and_fetch(&o->refs, 1); }
static HRESULT de_qi(DevEnum *o, const GUID *iid, void **out) {
  if (!memcmp(iid, &IID_IUnknown, sizeof(GUID)) || !memcmp(iid, &IID_ICreateDevEnum, sizeof(GUID))) {
    *out = o; de_addref(o); return 0;
  }
  *out = 0; return (HRESULT)0x80004002; /* E_NOINTERFACE */
}
/* No capture devices on this machine: S_FALSE and no enumerator, as DirectShow answers. */
static HRESULT de_create(DevEnum *o, const GUID *cat, void **en, int32_t flags) {
  (void)o; (void)cat; (void)flags; *en = 0; return 1;
}
static const DevEnumVtbl de_vt = { de_qi, de_addref, de_release, de_create };
static DevEnum the_enum = { &de_vt, 1 };

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t ctx, const GUID *iid, void **out) {
  (void)outer; (void)ctx;
  if (memcmp(clsid, &CLSID_SystemDeviceEnum, sizeof(GUID))) { *out = 0; return (HRESULT)0x80040154; /* REGDB_E_CLASSNOTREG */ }
  return de_qi(&the_enum, iid, out);
}
HRESULT CoInitialize(void *r) { (void)r; return 0; }
HRESULT CoInitializeEx(void *r, uint32_t f) { (void)r; (void)f; return 0; }
void CoUninitialize(void) {}

/* ---- user32 ---- */
typedef struct {
  uint32_t cb;
  WCHAR DeviceName[32];
  WCHAR DeviceString[128];
  uint32_t StateFlags;
  WCHAR DeviceID[128];
  WCHAR DeviceKey[128];
} DISPLAY_DEVICEW;

static void wput(WCHAR *dst, int cap, const char *a, const WCHAR *w) {
  int n = 0;
  while (*a && n < cap - 1) dst[n++] = (WCHAR)*a++;
  while (w && *w && n < cap - 1) { WCHAR c = *w++; dst[n++] = (c == '\\' || c == '.') ? '_' : c; }
  dst[n] = 0;
}
int32_t EnumDisplayDevicesW(const WCHAR *device, uint32_t num, DISPLAY_DEVICEW *dd, uint32_t flags) {
  (void)flags;
  if (!dd || num > 0) return 0;
  memset((char *)dd + 4, 0, sizeof(*dd) - 4);
  wput(dd->DeviceName, 32, device ? "" : "\\\\.\\DISPLAY1", device);
  wput(dd->DeviceString, 128, "Generic Monitor", 0);
  dd->StateFlags = 0x1 | 0x2; /* active, attached */
  wput(dd->DeviceID, 128, "\\\\?\\DISPLAY#STUB#", device);
  wput(dd->DeviceKey, 128, "STUB\\", device);
  return 1;
}
int32_t EnumDisplayDevices(const WCHAR *d, uint32_t n, DISPLAY_DEVICEW *dd, uint32_t f) { return EnumDisplayDevicesW(d, n, dd, f); }

/* ---- kernel32 ---- */
typedef struct {
  uint32_t dwLength, dwMemoryLoad;
  uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;
int32_t GlobalMemoryStatusEx(MEMORYSTATUSEX *m) {
  uint64_t page = (uint64_t)sysconf(_SC_PAGESIZE);
  uint64_t total = (uint64_t)sysconf(_SC_PHYS_PAGES) * page, avail = (uint64_t)sysconf(_SC_AVPHYS_PAGES) * page;
  m->dwMemoryLoad = total ? (uint32_t)(100 - avail * 100 / total) : 0;
  m->ullTotalPhys = total; m->ullAvailPhys = avail;
  m->ullTotalPageFile = total; m->ullAvailPageFile = avail;
  m->ullTotalVirtual = (uint64_t)1 << 47; m->ullAvailVirtual = m->ullTotalVirtual;
  m->ullAvailExtendedVirtual = 0;
  return 1;
}
