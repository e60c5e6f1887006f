/* Stand-in for the Windows DLLs that PSXDTVLib calls (user32, kernel32, msvcrt, setupapi,
 * cfgmgr32, ole32), mapped to this library by PSXDTVLib.dll.config. It is not Windows: it holds
 * only the members the library calls, working on tables in this process. Parameter widths follow
 * the library's DllImport declarations, which are written for a 32-bit process. Two devices are
 * stood in for: the keyboard (PressKey) and the tuner hardware (the device list file that the
 * environment variable PSXDTVLIB_DEVICES names). */
#include <ctype.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <time.h>

typedef uint16_t WCHAR;
typedef int (*WNDPROC)(void *hwnd, unsigned msg, unsigned wparam, int lparam);

/* ---- msvcrt ---- */

/* The library keeps pointers in 32-bit ints, so new hands out memory below 2 GiB: each block is
 * mapped at a rising low address hint, with its mapped length in front of it. */
static uintptr_t next_low = 0x10000000;

void *new(unsigned size)
{
    size_t len = ((size_t)size + 16 + 4095) & ~(size_t)4095;
    char *p = mmap((void *)next_low, len, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
    if (p == MAP_FAILED)
        return NULL;
    if ((uintptr_t)p + len > 0x80000000u)
    {
        munmap(p, len);
        return NULL;
    }
    next_low = (uintptr_t)p + len;
    *(size_t *)p = len;
    return p + 16;
}

void delete(void *p)
{
    if (p)
        munmap((char *)p - 16, *(size_t *)((char *)p - 16));
}

unsigned wcslen(const WCHAR *s)
{
    unsigned n = 0;
    while (s[n])
        n++;
    return n;
}

static int lower(WCHAR c)
{
    return c >= 'A' && c <= 'Z' ? c + 32 : c;
}

int _wcsnicmp(const WCHAR *a, const WCHAR *b, unsigned n)
{
    for (; n > 0; n--, a++, b++)
    {
        int d = lower(*a) - lower(*b);
        if (d != 0 || *a == 0)
            return d;
    }
    return 0;
}

/* ---- kernel32 ---- */

void Sleep(unsigned ms)
{
    struct timespec t = { ms / 1000, (long)(ms % 1000) * 1000000 };
    nanosleep(&t, NULL);
}

/* The atom table, case-insensitive; atom 0xC000 + i names atoms[i]. Window classes are kept by
 * the atom of their name. */
#define MAX_ATOMS 256
static WCHAR atoms[MAX_ATOMS][256];
static WNDPROC class_proc[MAX_ATOMS];
static int atom_count;

static int find_atom(const WCHAR *name)
{
    int i;
    for (i = 0; i < atom_count; i++)
        if (_wcsnicmp(atoms[i], name, 256) == 0)
            return i;
    return -1;
}

unsigned short GlobalAddAtomW(const WCHAR *name)
{
    int i = find_atom(name);
    unsigned len = wcslen(name);
    if (i < 0)
    {
        if (len == 0 || len > 255 || atom_count == MAX_ATOMS)
            return 0;
        memcpy(atoms[i = atom_count++], name, (len + 1) * sizeof(WCHAR));
    }
    return 0xC000 + i;
}

/* ---- user32 ---- */

typedef struct
{
    unsigned cbSize, style;
    WNDPROC lpfnWndProc;
    int cbClsExtra, cbWndExtra;
    void *hInstance, *hIcon, *hCursor, *hbrBackground;
    const WCHAR *lpszMenuName, *lpszClassName;
    void *hIconSm;
} WNDCLASSEXW;

typedef struct
{
    void *lpCreateParams, *hInstance, *hMenu, *hwndParent;
    int cy, cx, y, x, style;
    const WCHAR *lpszName, *lpszClass;
    unsigned dwExStyle;
} CREATESTRUCTW;

/* A window's handle is its index in this table plus one. */
typedef struct
{
    WNDPROC proc;
    int userdata;
    int rect[4];
} Window;
static Window windows[256];

typedef struct
{
    void *hwnd;
    int id;
    unsigned mods, vk;
} HotKey;
static HotKey hotkeys[256];
static int hotkey_count;

static Window *window(void *hwnd)
{
    uintptr_t h = (uintptr_t)hwnd;
    return h >= 1 && h <= 256 && windows[h - 1].proc ? &windows[h - 1] : NULL;
}

static HotKey *holder(unsigned mods, unsigned vk)
{
    int i;
    for (i = 0; i < hotkey_count; i++)
        if (hotkeys[i].mods == mods && hotkeys[i].vk == vk)
            return &hotkeys[i];
    return NULL;
}

unsigned short RegisterClassExW(const WNDCLASSEXW *wc)
{
    unsigned short atom = wc->cbSize == sizeof *wc ? GlobalAddAtomW(wc->lpszClassName) : 0;
    if (atom == 0 || class_proc[atom - 0xC000])
        return 0;
    class_proc[atom - 0xC000] = wc->lpfnWndProc;
    return atom;
}

int SendMessageW(void *hwnd, unsigned msg, unsigned wparam, int lparam)
{
    Window *w = window(hwnd);
    return w ? w->proc(hwnd, msg, wparam, lparam) : 0;
}

int DefWindowProcW(void *hwnd, unsigned msg, unsigned wparam, int lparam)
{
    /* 129 is WM_NCCREATE: 1 lets creation go on. */
    return msg == 129;
}

void *CreateWindowExW(unsigned exStyle, const WCHAR *cls, const WCHAR *name, unsigned style, int x, int y,
    int cx, int cy, void *parent, void *menu, void *instance, void *param)
{
    int c = find_atom(cls), h = 0;
    CREATESTRUCTW *cs;
    void *hwnd;
    while (h < 256 && windows[h].proc)
        h++;
    if (c < 0 || !class_proc[c] || h == 256 || !(cs = new(sizeof *cs)))
        return NULL;
    *cs = (CREATESTRUCTW){ param, instance, menu, parent, cy, cx, y, x, (int)style, name, cls, exStyle };
    windows[h] = (Window){ class_proc[c], 0, { x, y, x + cx, y + cy } };
    hwnd = (void *)(uintptr_t)(h + 1);
    /* WM_NCCREATE (129) returning 0 or WM_CREATE (1) returning -1 fails the creation. */
    if (!SendMessageW(hwnd, 129, 0, (int)(intptr_t)cs) || SendMessageW(hwnd, 1, 0, (int)(intptr_t)cs) == -1)
    {
        windows[h].proc = NULL;
        hwnd = NULL;
    }
    delete(cs);
    return hwnd;
}

int DestroyWindow(void *hwnd)
{
    int i = 0;
    if (!window(hwnd))
        return 0;
    /* 2 is WM_DESTROY. */
    SendMessageW(hwnd, 2, 0, 0);
    while (i < hotkey_count)
        if (hotkeys[i].hwnd == hwnd)
            hotkeys[i] = hotkeys[--hotkey_count];
        else
            i++;
    window(hwnd)->proc = NULL;
    return 1;
}

int IsWindow(void *hwnd)
{
    return window(hwnd) != NULL;
}

int GetWindowRect(void *hwnd, int *rect)
{
    Window *w = window(hwnd);
    if (w)
        memcpy(rect, w->rect, sizeof w->rect);
    return w != NULL;
}

/* Only the user data slot, -21 (GWLP_USERDATA), is kept. */
int GetWindowLongW(void *hwnd, int index)
{
    Window *w = window(hwnd);
    return w && index == -21 ? w->userdata : 0;
}

int SetWindowLongW(void *hwnd, int index, int value)
{
    Window *w = window(hwnd);
    int old;
    if (!w || index != -21)
        return 0;
    old = w->userdata;
    w->userdata = value;
    return old;
}

int RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk)
{
    if (holder(mods, vk) || hotkey_count == 256)
        return 0;
    hotkeys[hotkey_count++] = (HotKey){ hwnd, id, mods, vk };
    return 1;
}

int UnregisterHotKey(void *hwnd, int id)
{
    int i;
    for (i = 0; i < hotkey_count; i++)
        if (hotkeys[i].hwnd == hwnd && hotkeys[i].id == id)
        {
            hotkeys[i] = hotkeys[--hotkey_count];
            return 1;
        }
    return 0;
}

/* The keyboard (not a Windows export): presses vk with the modifiers mods (Alt 1, Ctrl 2,
 * Shift 4). When a window holds that hotkey it gets WM_HOTKEY (786) with its id and the key is
 * consumed: 1. Otherwise the system would act on the key: 0. */
int PressKey(unsigned mods, unsigned vk)
{
    HotKey *k = holder(mods, vk);
    if (!k)
        return 0;
    SendMessageW(k->hwnd, 786, (unsigned)k->id, (int)(mods | vk << 16));
    return 1;
}

/* ---- ole32, setupapi, cfgmgr32 ---- */

typedef struct
{
    uint32_t Data1;
    uint16_t Data2, Data3;
    uint8_t Data4[8];
} GUID;

typedef struct
{
    unsigned cbSize;
    GUID ClassGuid;
    unsigned DevInst;
    uintptr_t Reserved;
} SP_DEVINFO_DATA;

/* Parses "{xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}" and nothing else; returns 1 when it did. */
static int parse_guid(const char *s, GUID *g)
{
    unsigned v[11];
    int i;
    for (i = 0; i < 38; i++)
        if (i == 0 ? s[i] != '{' : i == 37 ? s[i] != '}'
            : i == 9 || i == 14 || i == 19 || i == 24 ? s[i] != '-' : !isxdigit((unsigned char)s[i]))
            return 0;
    if (s[38] != 0)
        return 0;
    sscanf(s, "{%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x}", &v[0], &v[1], &v[2], &v[3], &v[4], &v[5], &v[6],
        &v[7], &v[8], &v[9], &v[10]);
    g->Data1 = v[0];
    g->Data2 = (uint16_t)v[1];
    g->Data3 = (uint16_t)v[2];
    for (i = 0; i < 8; i++)
        g->Data4[i] = (uint8_t)v[3 + i];
    return 1;
}

int CLSIDFromString(const WCHAR *s, GUID *g)
{
    char a[39];
    int i;
    for (i = 0; i < 38 && s[i] && s[i] < 128; i++)
        a[i] = (char)s[i];
    a[i] = 0;
    /* 0x800401F3 is CO_E_CLASSSTRING. */
    return i == 38 && !s[38] && parse_guid(a, g) ? 0 : (int)0x800401F3;
}

/* The device tree: devnode i + 1 is devices[i], read anew for each device list. */
typedef struct
{
    GUID cls;
    char id[201];
    unsigned status, problem;
} Device;
static Device devices[64];
static unsigned device_count;

/* One device a line: class GUID, device id, status flags (hex), problem code. */
static void load_devices(void)
{
    const char *path = getenv("PSXDTVLIB_DEVICES");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[512], cls[64];
    Device d;
    device_count = 0;
    while (f && device_count < 64 && fgets(line, sizeof line, f))
        if (sscanf(line, "%63s %200s %x %u", cls, d.id, &d.status, &d.problem) == 4 && parse_guid(cls, &d.cls))
            devices[device_count++] = d;
    if (f)
        fclose(f);
}

static Device *devnode(unsigned devInst)
{
    return devInst >= 1 && devInst <= device_count ? &devices[devInst - 1] : NULL;
}

/* Every listed device is present; the list handle holds the class asked for. */
void *SetupDiGetClassDevsExW(const GUID *cls, const WCHAR *enumerator, void *parent, unsigned flags,
    void *set, const WCHAR *machine, void *reserved)
{
    GUID *list = malloc(sizeof *list);
    if (!list)
        return (void *)-1;
    *list = *cls;
    load_devices();
    return list;
}

int SetupDiEnumDeviceInfo(void *list, unsigned index, SP_DEVINFO_DATA *data)
{
    unsigned i;
    if (data->cbSize != sizeof *data)
    {
        errno = 1784; /* ERROR_INVALID_USER_BUFFER */
        return 0;
    }
    for (i = 0; i < device_count; i++)
        if (memcmp(&devices[i].cls, list, sizeof(GUID)) == 0 && index-- == 0)
        {
            data->ClassGuid = devices[i].cls;
            data->DevInst = i + 1;
            return 1;
        }
    errno = 259; /* ERROR_NO_MORE_ITEMS */
    return 0;
}

int SetupDiDestroyDeviceInfoList(void *list)
{
    if (!list || list == (void *)-1)
        return 0;
    free(list);
    return 1;
}

/* 0x0D is CR_NO_SUCH_DEVNODE, 0x1A CR_BUFFER_SMALL. */
unsigned CM_Get_Device_IDW(unsigned devInst, WCHAR *buffer, unsigned length, unsigned flags)
{
    Device *d = devnode(devInst);
    unsigned i, n;
    if (!d)
        return 0x0D;
    n = (unsigned)strlen(d->id);
    if (n + 1 > length)
        return 0x1A;
    for (i = 0; i <= n; i++)
        buffer[i] = (unsigned char)d->id[i];
    return 0;
}

unsigned CM_Get_DevNode_Status(unsigned *status, unsigned *problem, unsigned devInst, unsigned flags)
{
    Device *d = devnode(devInst);
    if (!d)
        return 0x0D;
    *status = d->status;
    *problem = d->problem;
    return 0;
}
