/*
 * Stand-in for the Windows COM runtime entry points that the local server's Program.cs calls
 * through [DllImport("ole32.dll")] and [DllImport("oleaut32.dll")]: CoInitializeEx,
 * CoUninitialize, CoRegisterClassObject, CoRevokeClassObject (ole32) and RegisterActiveObject,
 * RevokeActiveObject (oleaut32). Mono has neither library; it loads libole32.so / liboleaut32.so
 * lying beside the exe instead, and this one file is built as both. It does no activation across
 * processes: it only keeps a table of what is registered (a class object per CLSID, an active
 * object per cookie), hands out non-zero cookies, and holds the registered objects the way COM
 * does - AddRef on register, Release on revoke, through the IUnknown vtable (slots 0, 1, 2 are
 * QueryInterface, AddRef, Release; stdcall is the plain C convention on x86_64).
 */
#include <pthread.h>
#include <stdint.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK           ((HRESULT)0)
#define S_FALSE        ((HRESULT)1)
#define E_INVALIDARG   ((HRESULT)0x80070057)
#define E_POINTER      ((HRESULT)0x80004003)
#define E_OUTOFMEMORY  ((HRESULT)0x8007000E)
#define CO_E_OBJISREG  ((HRESULT)0x800401FB)

/* What a COM interface pointer points at: a pointer to its vtable, whose first three slots are
 * the IUnknown methods. */
typedef struct IUnknown IUnknown;
typedef struct {
    HRESULT (*QueryInterface)(IUnknown *self, const GUID *riid, void **ppv);
    uint32_t (*AddRef)(IUnknown *self);
    uint32_t (*Release)(IUnknown *self);
} IUnknownVtbl;
struct IUnknown { const IUnknownVtbl *lpVtbl; };

#define MAX_ENTRIES 64

typedef struct {
    uint32_t cookie;   /* 0 = free slot */
    int isClass;       /* 1 = class object (ole32), 0 = active object (oleaut32) */
    GUID clsid;
    IUnknown *unk;
} Entry;

static Entry _entries[MAX_ENTRIES];
static uint32_t _nextCookie = 1;
static pthread_mutex_t _lock = PTHREAD_MUTEX_INITIALIZER;
static __thread int _initCount;   /* CoInitializeEx calls not yet matched by CoUninitialize */

/* Adds an entry and returns its cookie, or 0 when the table is full or (for class objects) the
 * CLSID already has one. The caller AddRefs after the lock is let go. */
static uint32_t add(int isClass, const GUID *clsid, IUnknown *unk, HRESULT *hr)
{
    uint32_t cookie = 0;
    int i, freeSlot = -1;
    pthread_mutex_lock(&_lock);
    *hr = S_OK;
    for (i = 0; i < MAX_ENTRIES; i++) {
        if (_entries[i].cookie == 0) {
            if (freeSlot < 0) freeSlot = i;
        } else if (isClass && _entries[i].isClass && memcmp(&_entries[i].clsid, clsid, sizeof(GUID)) == 0) {
            *hr = CO_E_OBJISREG;
        }
    }
    if (*hr == S_OK && freeSlot < 0) *hr = E_OUTOFMEMORY;
    if (*hr == S_OK) {
        cookie = _nextCookie++;
        if (_nextCookie == 0) _nextCookie = 1;
        _entries[freeSlot].cookie = cookie;
        _entries[freeSlot].isClass = isClass;
        _entries[freeSlot].clsid = *clsid;
        _entries[freeSlot].unk = unk;
    }
    pthread_mutex_unlock(&_lock);
    return cookie;
}

/* Removes the entry of that kind and cookie and returns the object it held, or NULL. The caller
 * Releases it after the lock is let go, since a Release may run code that calls back in here. */
static IUnknown *take(int isClass, uint32_t cookie)
{
    IUnknown *unk = NULL;
    int i;
    if (cookie == 0) return NULL;
    pthread_mutex_lock(&_lock);
    for (i = 0; i < MAX_ENTRIES; i++) {
        if (_entries[i].cookie == cookie && _entries[i].isClass == isClass) {
            unk = _entries[i].unk;
            memset(&_entries[i], 0, sizeof(Entry));
            break;
        }
    }
    pthread_mutex_unlock(&_lock);
    return unk;
}

static HRESULT doRegister(int isClass, const GUID *clsid, IUnknown *unk, uint32_t *cookieOut)
{
    HRESULT hr;
    uint32_t cookie;
    if (cookieOut == NULL) return E_POINTER;
    *cookieOut = 0;
    if (clsid == NULL || unk == NULL) return E_INVALIDARG;
    unk->lpVtbl->AddRef(unk);
    cookie = add(isClass, clsid, unk, &hr);
    if (hr < 0) {
        unk->lpVtbl->Release(unk);
        return hr;
    }
    *cookieOut = cookie;
    return S_OK;
}

static HRESULT doRevoke(int isClass, uint32_t cookie)
{
    IUnknown *unk = take(isClass, cookie);
    if (unk == NULL) return E_INVALIDARG;
    unk->lpVtbl->Release(unk);
    return S_OK;
}

HRESULT CoInitializeEx(void *reserved, uint32_t coInit)
{
    (void)reserved; (void)coInit;
    return _initCount++ == 0 ? S_OK : S_FALSE;
}

void CoUninitialize(void)
{
    if (_initCount > 0) _initCount--;
}

HRESULT CoRegisterClassObject(const GUID *rclsid, IUnknown *pUnk, uint32_t clsContext, uint32_t flags, uint32_t *lpdwRegister)
{
    (void)clsContext; (void)flags;
    return doRegister(1, rclsid, pUnk, lpdwRegister);
}

HRESULT CoRevokeClassObject(uint32_t dwRegister)
{
    return doRevoke(1, dwRegister);
}

HRESULT RegisterActiveObject(IUnknown *punk, const GUID *rclsid, uint32_t flags, uint32_t *pdwRegister)
{
    (void)flags;
    return doRegister(0, rclsid, punk, pdwRegister);
}

HRESULT RevokeActiveObject(uint32_t dwRegister, void *reserved)
{
    (void)reserved;
    return doRevoke(0, dwRegister);
}
