/*
 * Stand-in for the Windows services that DriveManager calls through NativeMethods, so that
 * Drive Switcher's own code can run under Mono: network connections (mpr.dll, netapi32.dll),
 * DOS device letters (kernel32.dll) and Explorer's refresh (shell32.dll, which does nothing).
 * Windows is not rebuilt here: the letters live in a small text table instead, and no share
 * is really mounted. Built from this one file as libmpr.so, libkernel32.so, libnetapi32.so
 * and libshell32.so; strings are UTF-16, and the last error goes through errno, which is what
 * Mono's SetLastError reads.
 *
 * The table is $DRIVESWITCHER_STUB_TABLE, or ~/.driveswitcher-stub-drives; a line a letter:
 *   P: net alice \\server\share   a network connection, "*" for no user name ("-:" for no letter)
 *   Q: folder /home/alice/Sync    a letter pointed at a folder
 *   E: disk 3                     a local disk, \Device\HarddiskVolume3 (added by hand)
 */
#include <ctype.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t WCHAR;

#define NO_ERROR 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_ALREADY_ASSIGNED 85
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_LEVEL 124
#define ERROR_MORE_DATA 234
#define ERROR_SESSION_CREDENTIAL_CONFLICT 1219
#define ERROR_NOT_CONNECTED 2250
#define DDD_REMOVE_DEFINITION 2
#define MAX_ROWS 64
#define MAX_TEXT 1024

typedef struct { char letter[8], kind[8], user[256], target[MAX_TEXT]; } Row;
typedef struct { Row rows[MAX_ROWS]; int count; } Table;

typedef struct
{
    uint32_t dwScope, dwType, dwDisplayType, dwUsage;
    const WCHAR *lpLocalName, *lpRemoteName, *lpComment, *lpProvider;
} NETRESOURCEW;

typedef struct { WCHAR *ui0_local, *ui0_remote; } USE_INFO_0;

/* ------------------------------------------------------------------ strings */

static void to_utf8(const WCHAR *w, char *out, size_t size)
{
    size_t n = 0;
    for (; w && *w && n + 5 < size; w++)
    {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else
        {
            int more = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
            out[n++] = (char)((0xFF << (7 - more)) | (c >> (6 * more)));
            while (more--) out[n++] = (char)(0x80 | ((c >> (6 * more)) & 0x3F));
        }
    }
    out[n] = 0;
}

/* Writes at most cap units of s as UTF-16 (no terminator); returns how many it takes. */
static size_t to_utf16(const char *s, WCHAR *out, size_t cap)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p)
    {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000)
        {
            if (n < cap) out[n] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10));
            n++;
            c = 0xDC00 + ((c - 0x10000) & 0x3FF);
        }
        if (n < cap) out[n] = (WCHAR)c;
        n++;
    }
    return n;
}

/* "p:" -> "P:"; a UNC path or anything else is kept as it is. */
static void device_name(const WCHAR *w, char *out, size_t size)
{
    to_utf8(w, out, size);
    if (strlen(out) == 2 && out[1] == ':') out[0] = (char)toupper((unsigned char)out[0]);
}

/* "\\server\share" -> "server" */
static void host_of(const char *unc, char *out, size_t size)
{
    size_t n = 0;
    for (unc += strspn(unc, "\\"); *unc && *unc != '\\' && n + 1 < size; unc++) out[n++] = *unc;
    out[n] = 0;
}

/* ------------------------------------------------------------------ the table */

static const char *table_path(char *buf, size_t size)
{
    const char *path = getenv("DRIVESWITCHER_STUB_TABLE");
    if (path && *path) return path;
    snprintf(buf, size, "%s/.driveswitcher-stub-drives", getenv("HOME") ? getenv("HOME") : ".");
    return buf;
}

static void load(Table *t)
{
    char buf[MAX_TEXT], line[MAX_TEXT + 300];
    FILE *f = fopen(table_path(buf, sizeof buf), "r");
    t->count = 0;
    if (!f) return;
    while (t->count < MAX_ROWS && fgets(line, sizeof line, f))
    {
        Row *r = &t->rows[t->count];
        int used = 0;
        memset(r, 0, sizeof *r);
        line[strcspn(line, "\r\n")] = 0;
        if (sscanf(line, "%7s %7s %n", r->letter, r->kind, &used) < 2) continue;
        if (strcmp(r->kind, "net") == 0)
        {
            int more = 0;
            if (sscanf(line + used, "%255s %n", r->user, &more) < 1) continue;
            used += more;
        }
        r->letter[0] = (char)toupper((unsigned char)r->letter[0]);
        snprintf(r->target, sizeof r->target, "%s", line + used);
        t->count++;
    }
    fclose(f);
}

static int save(const Table *t)
{
    char buf[MAX_TEXT], temp[MAX_TEXT + 8];
    const char *path = table_path(buf, sizeof buf);
    snprintf(temp, sizeof temp, "%s.tmp", path);
    FILE *f = fopen(temp, "w");
    if (!f) return 0;
    for (int i = 0; i < t->count; i++)
    {
        const Row *r = &t->rows[i];
        if (strcmp(r->kind, "net") == 0) fprintf(f, "%s net %s %s\n", r->letter, r->user, r->target);
        else fprintf(f, "%s %s %s\n", r->letter, r->kind, r->target);
    }
    return fclose(f) == 0 && rename(temp, path) == 0;
}

static Row *find(Table *t, const char *letter, const char *kind)
{
    for (int i = 0; i < t->count; i++)
        if (strcasecmp(t->rows[i].letter, letter) == 0 && (!kind || strcmp(t->rows[i].kind, kind) == 0))
            return &t->rows[i];
    return NULL;
}

static void drop(Table *t, Row *r)
{
    *r = t->rows[--t->count];
}

/* Drops the network connection named by its letter or its UNC path. */
static int cancel(const WCHAR *name)
{
    Table t;
    char wanted[MAX_TEXT];
    int dropped = 0;
    device_name(name, wanted, sizeof wanted);
    load(&t);
    for (int i = t.count - 1; i >= 0; i--)
    {
        Row *r = &t.rows[i];
        if (strcmp(r->kind, "net") == 0
            && (strcasecmp(r->letter, wanted) == 0 || strcasecmp(r->target, wanted) == 0))
        {
            drop(&t, r);
            dropped++;
        }
    }
    if (!dropped) return ERROR_NOT_CONNECTED;
    return save(&t) ? NO_ERROR : ERROR_ACCESS_DENIED;
}

/* ------------------------------------------------------------------ mpr.dll */

int WNetGetConnectionW(const WCHAR *localName, WCHAR *remoteName, uint32_t *length)
{
    Table t;
    char letter[MAX_TEXT];
    device_name(localName, letter, sizeof letter);
    load(&t);
    Row *r = find(&t, letter, "net");
    if (!r) return ERROR_NOT_CONNECTED;

    size_t need = to_utf16(r->target, NULL, 0) + 1;
    if (*length < need)
    {
        *length = (uint32_t)need;
        return ERROR_MORE_DATA;
    }
    remoteName[to_utf16(r->target, remoteName, need)] = 0;
    return NO_ERROR;
}

int WNetAddConnection2W(const NETRESOURCEW *resource, const WCHAR *password, const WCHAR *userName,
                        uint32_t flags)
{
    Table t;
    Row row;
    char host[MAX_TEXT], other[MAX_TEXT];
    (void)password;
    (void)flags;
    memset(&row, 0, sizeof row);
    device_name(resource->lpLocalName, row.letter, sizeof row.letter);
    to_utf8(resource->lpRemoteName, row.target, sizeof row.target);
    to_utf8(userName, row.user, sizeof row.user);
    strcpy(row.kind, "net");
    if (!row.letter[0]) strcpy(row.letter, "-:");
    if (!row.user[0] || strchr(row.user, ' ')) strcpy(row.user, "*");
    if (strncmp(row.target, "\\\\", 2) != 0) return ERROR_INVALID_PARAMETER;

    load(&t);
    if (strcmp(row.letter, "-:") != 0 && find(&t, row.letter, NULL)) return ERROR_ALREADY_ASSIGNED;

    /* One login per server: the same server under another user name is a conflict. */
    host_of(row.target, host, sizeof host);
    for (int i = 0; i < t.count; i++)
    {
        if (strcmp(t.rows[i].kind, "net") != 0) continue;
        host_of(t.rows[i].target, other, sizeof other);
        if (strcasecmp(host, other) == 0 && strcasecmp(row.user, t.rows[i].user) != 0)
            return ERROR_SESSION_CREDENTIAL_CONFLICT;
    }

    if (t.count == MAX_ROWS) return ERROR_ACCESS_DENIED;
    t.rows[t.count++] = row;
    return save(&t) ? NO_ERROR : ERROR_ACCESS_DENIED;
}

int WNetCancelConnection2W(const WCHAR *name, uint32_t flags, int force)
{
    (void)flags;
    (void)force;
    return cancel(name);
}

/* ------------------------------------------------------------------ netapi32.dll */

int NetUseDel(const WCHAR *serverName, const WCHAR *useName, uint32_t forceLevel)
{
    (void)serverName;
    (void)forceLevel;
    return cancel(useName);
}

int NetUseEnum(const WCHAR *serverName, uint32_t level, void **buffer, uint32_t maxLength,
               uint32_t *entriesRead, uint32_t *totalEntries, uint32_t *resumeHandle)
{
    Table t;
    size_t count = 0, size = 0;
    (void)serverName;
    (void)maxLength;
    (void)resumeHandle;
    *buffer = NULL;
    *entriesRead = *totalEntries = 0;
    if (level != 0) return ERROR_INVALID_LEVEL;

    load(&t);
    for (int i = 0; i < t.count; i++)
    {
        if (strcmp(t.rows[i].kind, "net") != 0) continue;
        count++;
        size += sizeof(USE_INFO_0) + (to_utf16(t.rows[i].target, NULL, 0) + 4) * sizeof(WCHAR);
    }
    if (count == 0) return NO_ERROR;

    USE_INFO_0 *info = malloc(size);
    if (!info) return ERROR_ACCESS_DENIED;
    WCHAR *text = (WCHAR *)(info + count);
    size_t n = 0;
    for (int i = 0; i < t.count; i++)
    {
        const Row *r = &t.rows[i];
        if (strcmp(r->kind, "net") != 0) continue;
        info[n].ui0_local = text;
        if (strcmp(r->letter, "-:") != 0) text += to_utf16(r->letter, text, 2);
        *text++ = 0;
        info[n++].ui0_remote = text;
        text += to_utf16(r->target, text, MAX_TEXT);
        *text++ = 0;
    }
    *buffer = info;
    *entriesRead = *totalEntries = (uint32_t)count;
    return NO_ERROR;
}

int NetApiBufferFree(void *buffer)
{
    free(buffer);
    return NO_ERROR;
}

/* ------------------------------------------------------------------ kernel32.dll */

uint32_t QueryDosDeviceW(const WCHAR *deviceName, WCHAR *targetPath, uint32_t max)
{
    Table t;
    char letter[MAX_TEXT], text[MAX_TEXT + 64];
    device_name(deviceName, letter, sizeof letter);
    load(&t);
    Row *r = find(&t, letter, NULL);
    if (!r)
    {
        errno = ERROR_FILE_NOT_FOUND;
        return 0;
    }

    if (strcmp(r->kind, "folder") == 0)
        snprintf(text, sizeof text, "\\??\\%s", r->target);
    else if (strcmp(r->kind, "net") == 0)
        snprintf(text, sizeof text, "\\Device\\LanmanRedirector\\;%s0%s", r->letter, r->target + 1);
    else
        snprintf(text, sizeof text, "\\Device\\HarddiskVolume%s", r->target[0] ? r->target : "1");

    size_t n = to_utf16(text, NULL, 0);
    if (n + 2 > max)
    {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    to_utf16(text, targetPath, n);
    targetPath[n] = targetPath[n + 1] = 0;
    return (uint32_t)(n + 2);
}

int DefineDosDeviceW(uint32_t flags, const WCHAR *deviceName, const WCHAR *targetPath)
{
    Table t;
    Row row;
    memset(&row, 0, sizeof row);
    device_name(deviceName, row.letter, sizeof row.letter);
    load(&t);

    if (flags & DDD_REMOVE_DEFINITION)
    {
        Row *r = find(&t, row.letter, "folder");
        if (!r)
        {
            errno = ERROR_FILE_NOT_FOUND;
            return 0;
        }
        drop(&t, r);
    }
    else
    {
        to_utf8(targetPath, row.target, sizeof row.target);
        if (!row.target[0] || t.count == MAX_ROWS)
        {
            errno = ERROR_INVALID_PARAMETER;
            return 0;
        }
        if (find(&t, row.letter, NULL))
        {
            errno = ERROR_ALREADY_ASSIGNED;
            return 0;
        }
        strcpy(row.kind, "folder");
        t.rows[t.count++] = row;
    }

    if (save(&t)) return 1;
    errno = ERROR_ACCESS_DENIED;
    return 0;
}

/* ------------------------------------------------------------------ shell32.dll */

void SHChangeNotify(int32_t eventId, uint32_t flags, const void *item1, const void *item2)
{
    (void)eventId;
    (void)flags;
    (void)item1;
    (void)item2;
}
