/* Stand-in for Windows' recording-composition component (COM class D682C4BA-A90A-42FE-B9E1-03109849C423,
   interface IStreamBufferRecComp), which is not on this machine. Mono's COM interop creates COM objects
   through CoCreateInstance in ole32, which it finds as libole32.so through LD_LIBRARY_PATH. As a plain
   stand-in it writes no video: the target file gets one line for each appended segment, naming the
   recording and its start and stop in 100-ns units. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

static const GUID CLSID_RecComp = { 0xD682C4BA, 0xA90A, 0x42FE, { 0xB9, 0xE1, 0x03, 0x10, 0x98, 0x49, 0xC4, 0x23 } };
static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46 } };
static const GUID IID_IStreamBufferRecComp = { 0x9E259A9B, 0x8815, 0x42AE, { 0xB0, 0x9F, 0x22, 0x19, 0x70, 0xB1, 0x54, 0xFD } };

typedef struct RecComp RecComp;

/* IUnknown's three methods, then IStreamBufferRecComp's in its order. */
typedef struct {
    HRESULT (*QueryInterface)(RecComp *self, const GUID *iid, void **object);
    uint32_t (*AddRef)(RecComp *self);
    uint32_t (*Release)(RecComp *self);
    HRESULT (*Initialize)(RecComp *self, const WCHAR *target, const WCHAR *profileRecording);
    HRESULT (*Append)(RecComp *self, const WCHAR *recording);
    HRESULT (*AppendEx)(RecComp *self, const WCHAR *recording, int64_t start, int64_t stop);
    HRESULT (*GetCurrentLength)(RecComp *self, int32_t *seconds);
    HRESULT (*Close)(RecComp *self);
    HRESULT (*Cancel)(RecComp *self);
} RecCompVtbl;

struct RecComp {
    const RecCompVtbl *vtbl;
    uint32_t refs;
    FILE *target;
};

/* A UTF-16 string as a new UTF-8 one. */
static char *utf8(const WCHAR *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            *p++ = c;
        } else if (c < 0x800) {
            *p++ = 0xC0 | c >> 6;
            *p++ = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            *p++ = 0xE0 | c >> 12;
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        } else {
            *p++ = 0xF0 | c >> 18;
            *p++ = 0x80 | (c >> 12 & 0x3F);
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        }
    }
    *p = 0;
    return out;
}

static HRESULT QueryInterface(RecComp *self, const GUID *iid, void **object)
{
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, &IID_IStreamBufferRecComp, sizeof(GUID))) {
        *object = NULL;
        return E_NOINTERFACE;
    }
    *object = self;
    self->vtbl->AddRef(self);
    return S_OK;
}

static uint32_t AddRef(RecComp *self)
{
    return ++self->refs;
}

static uint32_t Release(RecComp *self)
{
    uint32_t refs = --self->refs;
    if (refs == 0) {
        if (self->target)
            fclose(self->target);
        free(self);
    }
    return refs;
}

static HRESULT Initialize(RecComp *self, const WCHAR *target, const WCHAR *profileRecording)
{
    char *name = utf8(target);
    self->target = fopen(name, "w");
    free(name);
    return self->target ? S_OK : E_FAIL;
}

static HRESULT Append(RecComp *self, const WCHAR *recording)
{
    return E_NOTIMPL;
}

static HRESULT AppendEx(RecComp *self, const WCHAR *recording, int64_t start, int64_t stop)
{
    if (!self->target)
        return E_FAIL;
    char *name = utf8(recording);
    fprintf(self->target, "%s\t%lld\t%lld\n", name, (long long)start, (long long)stop);
    free(name);
    return S_OK;
}

static HRESULT GetCurrentLength(RecComp *self, int32_t *seconds)
{
    return E_NOTIMPL;
}

static HRESULT Close(RecComp *self)
{
    if (!self->target)
        return E_FAIL;
    fclose(self->target);
    self->target = NULL;
    return S_OK;
}

static HRESULT Cancel(RecComp *self)
{
    return E_NOTIMPL;
}

static const RecCompVtbl vtbl = { QueryInterface, AddRef, Release, Initialize, Append, AppendEx, GetCurrentLength, Close, Cancel };

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **object)
{
    *object = NULL;
    if (memcmp(clsid, &CLSID_RecComp, sizeof(GUID)))
        return REGDB_E_CLASSNOTREG;
    RecComp *self = calloc(1, sizeof *self);
    self->vtbl = &vtbl;
    HRESULT result = QueryInterface(self, iid, object);
    if (result != S_OK)
        free(self);
    return result;
}
