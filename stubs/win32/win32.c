/*
 * Stand-in for what Windows gives the loader from native code, for running it under Mono on Linux:
 * kernel32's AttachConsole (preloaded: Mono maps kernel32.dll to its own process) and ole32's
 * CoCreateInstance with a small shell ShellLink object (IShellLinkW, IPersistFile) whose Save
 * writes a plain text file naming the target and the description instead of a real .lnk.
 * Built as libole32.dll.so, the name under which Mono looks for ole32.dll.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef struct { void **shellLink, **persistFile; int refs; WCHAR path[1024], description[1024]; } Link;

static const GUID IID_IUnknown = {0x00000000, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IShellLinkW = {0x000214F9, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IPersistFile = {0x0000010B, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};

int AttachConsole(int processId) { return 1; }

static Link *FromPersistFile(void *self) { return (Link *) ((void ***) self - 1); }
static HRESULT NotImplemented(void) { return (HRESULT) 0x80004001; }

static HRESULT QueryInterface(Link *link, const GUID *iid, void **out)
{
    if (!memcmp(iid, &IID_IUnknown, sizeof(GUID)) || !memcmp(iid, &IID_IShellLinkW, sizeof(GUID)))
        *out = &link->shellLink;
    else if (!memcmp(iid, &IID_IPersistFile, sizeof(GUID)))
        *out = &link->persistFile;
    else
        return *out = NULL, (HRESULT) 0x80004002;
    link->refs++;
    return 0;
}

static uint32_t Release(Link *link)
{
    int refs = --link->refs;
    if (refs == 0)
        free(link);
    return refs;
}

static uint32_t AddRef(Link *link) { return ++link->refs; }
static HRESULT PersistQueryInterface(void *self, const GUID *iid, void **out) { return QueryInterface(FromPersistFile(self), iid, out); }
static uint32_t PersistAddRef(void *self) { return AddRef(FromPersistFile(self)); }
static uint32_t PersistRelease(void *self) { return Release(FromPersistFile(self)); }

static void Keep(WCHAR *to, const WCHAR *from)
{
    size_t i = 0;
    for (; from[i] && i < 1023; i++)
        to[i] = from[i];
    to[i] = 0;
}

static HRESULT SetDescription(Link *link, const WCHAR *description) { Keep(link->description, description); return 0; }
static HRESULT SetPath(Link *link, const WCHAR *path) { Keep(link->path, path); return 0; }

static char *Utf8(const WCHAR *s, char *out)
{
    char *o = out;
    for (; *s; s++)
    {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) *o++ = 0xC0 | c >> 6, *o++ = 0x80 | (c & 0x3F);
        else if (c < 0x10000) *o++ = 0xE0 | c >> 12, *o++ = 0x80 | (c >> 6 & 0x3F), *o++ = 0x80 | (c & 0x3F);
        else *o++ = 0xF0 | c >> 18, *o++ = 0x80 | (c >> 12 & 0x3F), *o++ = 0x80 | (c >> 6 & 0x3F), *o++ = 0x80 | (c & 0x3F);
    }
    *o = 0;
    return out;
}

static HRESULT Save(void *self, const WCHAR *fileName, int remember)
{
    Link *link = FromPersistFile(self);
    char name[4096], text[4096];
    FILE *file = fopen(Utf8(fileName, name), "w");
    if (!file)
        return (HRESULT) 0x80004005;
    fprintf(file, "Target: %s\n", Utf8(link->path, text));
    fprintf(file, "Description: %s\n", Utf8(link->description, text));
    fclose(file);
    return 0;
}

static void *ShellLinkMethods[21] = {QueryInterface, AddRef, Release};
static void *PersistFileMethods[9] = {PersistQueryInterface, PersistAddRef, PersistRelease};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    for (int i = 3; i < 21; i++)
        ShellLinkMethods[i] = NotImplemented;
    ShellLinkMethods[7] = SetDescription;
    ShellLinkMethods[20] = SetPath;
    for (int i = 3; i < 9; i++)
        PersistFileMethods[i] = NotImplemented;
    PersistFileMethods[6] = Save;
    Link *link = calloc(1, sizeof(Link));
    link->shellLink = ShellLinkMethods;
    link->persistFile = PersistFileMethods;
    HRESULT result = QueryInterface(link, iid, out);
    if (result)
        free(link);
    return result;
}
