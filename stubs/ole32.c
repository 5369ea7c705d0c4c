/*
 * Stand-in for what the installer uses of Windows' COM (ole32) and the shell's shortcut object.
 * The shell is the host of the installer; off Windows this plain replacement lets Installer run:
 * CoCreateInstance makes a ShellLink that answers IShellLinkW (SetPath, SetWorkingDirectory and
 * SetDescription; every other method is not implemented) and IPersistFile, whose Save writes the
 * shortcut as a small text file and fails, as Windows does, when its folder does not exist.
 * Mono asks for ole32.dll from mscorlib, and finds this as libole32.so on the library path.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_ACCESSDENIED ((HRESULT)0x80070005)
#define E_PATH_NOT_FOUND ((HRESULT)0x80070003)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

static const GUID CLSID_ShellLink = { 0x00021401, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IUnknown = { 0x00000000, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IShellLinkW = { 0x000214F9, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IPersist = { 0x0000010C, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IPersistFile = { 0x0000010B, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

/* One object, two interfaces: each interface pointer points at its own vtable field. */
typedef struct {
    void **shell_link;
    void **persist_file;
    int references;
    char *path, *directory, *description;
} ShellLink;

static ShellLink *from_persist(void *self) { return (ShellLink *)((void ***)self - 1); }

/* UTF-16 to a new UTF-8 string. */
static char *to_utf8(const WCHAR *text)
{
    size_t length = 0, n = 0;
    char *out;
    while (text && text[length]) length++;
    out = malloc(length * 3 + 1);
    if (!out) return NULL;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
    return out;
}

static HRESULT keep(char **field, const WCHAR *text)
{
    char *value = to_utf8(text);
    if (!value) return E_OUTOFMEMORY;
    free(*field);
    *field = value;
    return S_OK;
}

static HRESULT query(ShellLink *link, const GUID *iid, void **out)
{
    if (!memcmp(iid, &IID_IUnknown, sizeof(GUID)) || !memcmp(iid, &IID_IShellLinkW, sizeof(GUID)))
        *out = &link->shell_link;
    else if (!memcmp(iid, &IID_IPersistFile, sizeof(GUID)) || !memcmp(iid, &IID_IPersist, sizeof(GUID)))
        *out = &link->persist_file;
    else {
        *out = NULL;
        return E_NOINTERFACE;
    }
    link->references++;
    return S_OK;
}

static unsigned release(ShellLink *link)
{
    if (--link->references > 0) return (unsigned)link->references;
    free(link->path);
    free(link->directory);
    free(link->description);
    free(link);
    return 0;
}

/* Every slot that the installer never calls; the caller clears its own arguments. */
static HRESULT not_implemented(void) { return E_NOTIMPL; }

/* ---- IShellLinkW ----------------------------------------------------------------------- */

static HRESULT link_query(void *self, const GUID *iid, void **out) { return query(self, iid, out); }
static unsigned link_add_ref(void *self) { return (unsigned)++((ShellLink *)self)->references; }
static unsigned link_release(void *self) { return release(self); }
static HRESULT set_description(void *self, const WCHAR *text) { return keep(&((ShellLink *)self)->description, text); }
static HRESULT set_working_directory(void *self, const WCHAR *text) { return keep(&((ShellLink *)self)->directory, text); }
static HRESULT set_path(void *self, const WCHAR *text) { return keep(&((ShellLink *)self)->path, text); }

static void *shell_link_vtable[21] = {
    link_query, link_add_ref, link_release,
    not_implemented,       /* GetPath */
    not_implemented,       /* GetIDList */
    not_implemented,       /* SetIDList */
    not_implemented,       /* GetDescription */
    set_description,
    not_implemented,       /* GetWorkingDirectory */
    set_working_directory,
    not_implemented,       /* GetArguments */
    not_implemented,       /* SetArguments */
    not_implemented,       /* GetHotkey */
    not_implemented,       /* SetHotkey */
    not_implemented,       /* GetShowCmd */
    not_implemented,       /* SetShowCmd */
    not_implemented,       /* GetIconLocation */
    not_implemented,       /* SetIconLocation */
    not_implemented,       /* SetRelativePath */
    not_implemented,       /* Resolve */
    set_path,
};

/* ---- IPersistFile ---------------------------------------------------------------------- */

static HRESULT persist_query(void *self, const GUID *iid, void **out) { return query(from_persist(self), iid, out); }
static unsigned persist_add_ref(void *self) { return (unsigned)++from_persist(self)->references; }
static unsigned persist_release(void *self) { return release(from_persist(self)); }

static HRESULT save(void *self, const WCHAR *file_name, int remember)
{
    ShellLink *link = from_persist(self);
    char *name = to_utf8(file_name);
    FILE *file;
    if (!name) return E_OUTOFMEMORY;
    file = fopen(name, "w");
    free(name);
    if (!file) return errno == ENOENT || errno == ENOTDIR ? E_PATH_NOT_FOUND : E_ACCESSDENIED;
    fprintf(file, "target=%s\nworking folder=%s\ndescription=%s\n", link->path ? link->path : "",
            link->directory ? link->directory : "", link->description ? link->description : "");
    return fclose(file) == 0 ? S_OK : E_ACCESSDENIED;
}

static void *persist_file_vtable[9] = {
    persist_query, persist_add_ref, persist_release,
    not_implemented,       /* GetClassID */
    not_implemented,       /* IsDirty */
    not_implemented,       /* Load */
    save,
    not_implemented,       /* SaveCompleted */
    not_implemented,       /* GetCurFile */
};

/* ---- ole32 ----------------------------------------------------------------------------- */

HRESULT CoCreateInstance(const GUID *clsid, void *outer, unsigned context, const GUID *iid, void **out)
{
    ShellLink *link;
    HRESULT result;
    *out = NULL;
    if (memcmp(clsid, &CLSID_ShellLink, sizeof(GUID))) return REGDB_E_CLASSNOTREG;
    link = calloc(1, sizeof *link);
    if (!link) return E_OUTOFMEMORY;
    link->shell_link = shell_link_vtable;
    link->persist_file = persist_file_vtable;
    link->references = 1;
    result = query(link, iid, out);
    release(link);
    return result;
}
