/*
 * Stand-in for WtOpcSvr.dll, the native Windows OPC DA server runtime that hosts the program's tags.
 * This machine has no COM/DCOM, so OPC clients reach the tag table through a line-based command port
 * on 127.0.0.1 (port from WTOPCSVR_PORT, default 7410), one command a line:
 *   LIST                   every tag: handle, name, VARIANT type, value, quality, writable (tab-separated), then END
 *   READ <name>            OK <value> <quality>   (calls the device-read callback first, when enabled)
 *   WRITE <name> <value>   OK 0x<code>, the result code the write callback left (0 is success)
 * Fields are split at a tab when the line has one, else at spaces. Each open connection counts as a client.
 * Like the real runtime without a valid authorization, it serves clients for 30 minutes (steady clock) after
 * InitWTOPCsvr: Deactivate30MinTimer always refuses.
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

enum { VT_EMPTY = 0, VT_I2 = 2, VT_I4 = 3, VT_R4 = 4, VT_R8 = 5, VT_BSTR = 8, VT_BOOL = 11, VT_I1 = 16,
       VT_UI1 = 17, VT_UI2 = 18, VT_UI4 = 19, VT_I8 = 20, VT_UI8 = 21, VT_INT = 22, VT_UINT = 23 };

typedef uint16_t *BSTR;

typedef struct {
    uint16_t vt, reserved1, reserved2, reserved3;
    union {
        int8_t cVal; uint8_t bVal; int16_t iVal; uint16_t uiVal; int32_t lVal; uint32_t ulVal;
        int64_t llVal; uint64_t ullVal; float fltVal; double dblVal; int16_t boolVal; BSTR bstrVal;
        struct { void *pvRecord; void *pRecInfo; } record;
    } u;
} VARIANT;

typedef struct { uint32_t low, high; } FILETIME;

typedef void (*WriteNotification)(uint32_t, VARIANT *, uint32_t *);
typedef void (*ItemRemoved)(uint32_t, const char *, const char *);
typedef void (*Disconnect)(uint32_t);
typedef void (*ErrorCallback)(uint32_t, uint32_t, const char *);
typedef void (*DeviceRead)(uint32_t, VARIANT *, uint16_t *, FILETIME *);
typedef void (*EventMsg)(const char *);

typedef struct { uint32_t handle; char *name; VARIANT value; uint16_t quality; int writable; } Tag;

#define MAX_CLIENTS 64
#define SERVE_SECONDS (30 * 60)

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Tag *tags;
static size_t tag_count, tag_capacity;
static uint32_t next_handle = 1;
static int clients[MAX_CLIENTS], client_count;
static int listener = -1, running, expired;
static time_t started;
static pthread_t server_thread;
static WriteNotification on_write;
static ItemRemoved on_item_removed;
static Disconnect on_disconnect;
static ErrorCallback on_error;
static DeviceRead on_device_read;
static EventMsg on_event_msg;

/* BSTRs as the caller's marshaller makes them: a byte length before UTF-16 text. */
static BSTR bstr_from_utf16(const uint16_t *text, uint32_t units)
{
    uint32_t *block = malloc(4 + units * 2 + 2);
    block[0] = units * 2;
    memcpy(block + 1, text, units * 2);
    ((uint16_t *)(block + 1))[units] = 0;
    return (BSTR)(block + 1);
}

static uint32_t bstr_units(BSTR s) { return s ? ((uint32_t *)s)[-1] / 2 : 0; }

static void bstr_free(BSTR s) { if (s) free((uint32_t *)s - 1); }

static BSTR bstr_from_utf8(const char *text)
{
    size_t n = strlen(text), units = 0;
    uint16_t *out = malloc((n + 1) * 2);
    for (size_t i = 0; i < n;) {
        unsigned c = (unsigned char)text[i], cp, extra = 0;
        if (c < 0x80) cp = c; else if (c < 0xE0) { cp = c & 0x1F; extra = 1; }
        else if (c < 0xF0) { cp = c & 0x0F; extra = 2; } else { cp = c & 0x07; extra = 3; }
        for (i++; extra && i < n; extra--, i++) cp = (cp << 6) | ((unsigned char)text[i] & 0x3F);
        if (cp >= 0x10000) { cp -= 0x10000; out[units++] = 0xD800 | (cp >> 10); out[units++] = 0xDC00 | (cp & 0x3FF); }
        else out[units++] = cp;
    }
    BSTR s = bstr_from_utf16(out, units);
    free(out);
    return s;
}

static void utf16_to_utf8(BSTR s, char *out, size_t size)
{
    size_t o = 0;
    for (uint32_t i = 0, n = bstr_units(s); i < n && o + 5 < size; i++) {
        unsigned cp = s[i];
        if (cp >= 0xD800 && cp < 0xDC00 && i + 1 < n) cp = 0x10000 + ((cp - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (cp < 0x80) out[o++] = cp;
        else if (cp < 0x800) { out[o++] = 0xC0 | cp >> 6; out[o++] = 0x80 | (cp & 0x3F); }
        else if (cp < 0x10000) { out[o++] = 0xE0 | cp >> 12; out[o++] = 0x80 | ((cp >> 6) & 0x3F); out[o++] = 0x80 | (cp & 0x3F); }
        else { out[o++] = 0xF0 | cp >> 18; out[o++] = 0x80 | ((cp >> 12) & 0x3F); out[o++] = 0x80 | ((cp >> 6) & 0x3F); out[o++] = 0x80 | (cp & 0x3F); }
    }
    out[o] = 0;
}

/* A copy that owns its text, since the caller frees what it passed. */
static VARIANT variant_copy(VARIANT v)
{
    if (v.vt == VT_BSTR) v.u.bstrVal = bstr_from_utf16(v.u.bstrVal, bstr_units(v.u.bstrVal));
    return v;
}

static void variant_clear(VARIANT *v)
{
    if (v->vt == VT_BSTR) bstr_free(v->u.bstrVal);
    memset(v, 0, sizeof *v);
}

static void variant_text(const VARIANT *v, char *out, size_t size)
{
    switch (v->vt) {
    case VT_BOOL: snprintf(out, size, "%s", v->u.boolVal ? "true" : "false"); break;
    case VT_I1: snprintf(out, size, "%d", v->u.cVal); break;
    case VT_UI1: snprintf(out, size, "%u", v->u.bVal); break;
    case VT_I2: snprintf(out, size, "%d", v->u.iVal); break;
    case VT_UI2: snprintf(out, size, "%u", v->u.uiVal); break;
    case VT_I4: case VT_INT: snprintf(out, size, "%d", v->u.lVal); break;
    case VT_UI4: case VT_UINT: snprintf(out, size, "%u", v->u.ulVal); break;
    case VT_I8: snprintf(out, size, "%lld", (long long)v->u.llVal); break;
    case VT_UI8: snprintf(out, size, "%llu", (unsigned long long)v->u.ullVal); break;
    case VT_R4: snprintf(out, size, "%.9g", v->u.fltVal); break;
    case VT_R8: snprintf(out, size, "%.17g", v->u.dblVal); break;
    case VT_BSTR: utf16_to_utf8(v->u.bstrVal, out, size); break;
    default: out[0] = 0;
    }
}

/* A value typed in by a client: a whole number, a decimal number, or a text. */
static VARIANT variant_parse(const char *text)
{
    VARIANT v;
    char *end;
    memset(&v, 0, sizeof v);
    long long n = strtoll(text, &end, 10);
    if (*text && !*end) {
        if (n >= INT32_MIN && n <= INT32_MAX) { v.vt = VT_I4; v.u.lVal = (int32_t)n; }
        else { v.vt = VT_I8; v.u.llVal = n; }
        return v;
    }
    double d = strtod(text, &end);
    if (*text && !*end) { v.vt = VT_R8; v.u.dblVal = d; return v; }
    v.vt = VT_BSTR;
    v.u.bstrVal = bstr_from_utf8(text);
    return v;
}

static Tag *find_by_handle(uint32_t handle)
{
    for (size_t i = 0; i < tag_count; i++) if (tags[i].handle == handle) return &tags[i];
    return NULL;
}

static Tag *find_by_name(const char *name)
{
    for (size_t i = 0; i < tag_count; i++) if (strcmp(tags[i].name, name) == 0) return &tags[i];
    return NULL;
}

static void send_text(int fd, const char *text) { (void)!send(fd, text, strlen(text), MSG_NOSIGNAL); }

static void close_client(int index)
{
    Disconnect callback;
    uint32_t left;
    pthread_mutex_lock(&lock);
    close(clients[index]);
    clients[index] = clients[--client_count];
    left = client_count;
    callback = on_disconnect;
    pthread_mutex_unlock(&lock);
    if (callback) callback(left);
}

static void command(int fd, char *line)
{
    char *sep = strchr(line, '\t') ? "\t" : " ", *name, *rest, text[1024], reply[1200];
    char *verb = strtok_r(line, sep, &rest);
    if (!verb) return;
    if (strcasecmp(verb, "LIST") == 0) {
        pthread_mutex_lock(&lock);
        for (size_t i = 0; i < tag_count; i++) {
            variant_text(&tags[i].value, text, sizeof text);
            snprintf(reply, sizeof reply, "%u\t%s\t%u\t%s\t%u\t%d\n", tags[i].handle, tags[i].name, tags[i].value.vt, text, tags[i].quality, tags[i].writable);
            send_text(fd, reply);
        }
        pthread_mutex_unlock(&lock);
        send_text(fd, "END\n");
        return;
    }
    name = strtok_r(NULL, sep, &rest);
    if (!name || (strcasecmp(verb, "READ") && strcasecmp(verb, "WRITE"))) { send_text(fd, "ERR unknown command\n"); return; }
    pthread_mutex_lock(&lock);
    Tag *tag = find_by_name(name);
    uint32_t handle = tag ? tag->handle : 0;
    int writable = tag ? tag->writable : 0;
    DeviceRead read_callback = on_device_read;
    WriteNotification write_callback = on_write;
    pthread_mutex_unlock(&lock);
    if (!tag) { send_text(fd, "ERR unknown tag\n"); return; }
    if (strcasecmp(verb, "READ") == 0) {
        if (read_callback) {
            VARIANT value = { 0 };
            uint16_t quality = 0;
            FILETIME now = { 0, 0 };
            pthread_mutex_lock(&lock);
            tag = find_by_handle(handle);
            if (tag) { value = variant_copy(tag->value); quality = tag->quality; }
            pthread_mutex_unlock(&lock);
            if (!tag) { send_text(fd, "ERR unknown tag\n"); return; }
            read_callback(handle, &value, &quality, &now);
            variant_clear(&value);
        }
        pthread_mutex_lock(&lock);
        tag = find_by_handle(handle);
        if (tag) variant_text(&tag->value, text, sizeof text);
        snprintf(reply, sizeof reply, tag ? "OK\t%s\t%u\n" : "ERR unknown tag\n", text, tag ? tag->quality : 0);
        pthread_mutex_unlock(&lock);
        send_text(fd, reply);
        return;
    }
    if (!writable) { send_text(fd, "ERR tag not writable\n"); return; }
    if (!write_callback) { send_text(fd, "ERR no write notification\n"); return; }
    while (*rest == *sep) rest++;
    VARIANT value = variant_parse(rest);
    uint32_t code = 0;
    write_callback(handle, &value, &code);
    variant_clear(&value);
    snprintf(reply, sizeof reply, "OK\t0x%08X\n", code);
    send_text(fd, reply);
}

static void stop_serving(void)
{
    while (client_count > 0) close_client(client_count - 1);
    pthread_mutex_lock(&lock);
    if (listener >= 0) { close(listener); listener = -1; }
    pthread_mutex_unlock(&lock);
}

/* Seconds on the steady clock, so setting the system date does not move the 30 minutes. */
static time_t now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec;
}

static void *serve(void *unused)
{
    static char buffers[MAX_CLIENTS][4096];
    static size_t filled[MAX_CLIENTS];
    (void)unused;
    while (running) {
        if (now() - started >= SERVE_SECONDS) { expired = 1; stop_serving(); break; }
        struct pollfd fds[MAX_CLIENTS + 1];
        pthread_mutex_lock(&lock);
        int n = client_count;
        fds[0].fd = listener; fds[0].events = POLLIN;
        for (int i = 0; i < n; i++) { fds[i + 1].fd = clients[i]; fds[i + 1].events = POLLIN; }
        pthread_mutex_unlock(&lock);
        if (poll(fds, n + 1, 200) <= 0) continue;
        if (fds[0].revents & POLLIN) {
            int fd = accept(listener, NULL, NULL);
            pthread_mutex_lock(&lock);
            if (fd >= 0 && client_count < MAX_CLIENTS) { filled[client_count] = 0; clients[client_count++] = fd; fd = -1; }
            pthread_mutex_unlock(&lock);
            if (fd >= 0) close(fd);
        }
        for (int i = n - 1; i >= 0; i--) {
            if (!fds[i + 1].revents) continue;
            ssize_t got = recv(fds[i + 1].fd, buffers[i] + filled[i], sizeof buffers[i] - 1 - filled[i], 0);
            if (got <= 0) {
                memcpy(buffers[i], buffers[client_count - 1], filled[client_count - 1]);
                filled[i] = filled[client_count - 1];
                close_client(i);
                continue;
            }
            filled[i] += got;
            buffers[i][filled[i]] = 0;
            char *line = buffers[i], *end;
            while ((end = strchr(line, '\n'))) {
                *end = 0;
                if (end > line && end[-1] == '\r') end[-1] = 0;
                if (now() - started < SERVE_SECONDS) command(fds[i + 1].fd, line);
                line = end + 1;
            }
            filled[i] = strlen(line);
            memmove(buffers[i], line, filled[i] + 1);
            if (filled[i] == sizeof buffers[i] - 1) filled[i] = 0;
        }
    }
    return NULL;
}

int Deactivate30MinTimer(const char *authorization) { (void)authorization; return 0; }

int SetVendorInfo(const char *vendorInfo) { (void)vendorInfo; return 1; }

int InitWTOPCsvr(const char *clsid, uint32_t rate)
{
    (void)clsid; (void)rate;
    if (running) return 1;
    if (expired) return 0;
    const char *port = getenv("WTOPCSVR_PORT");
    struct sockaddr_in address = { .sin_family = AF_INET, .sin_port = htons(port ? atoi(port) : 7410) };
    int yes = 1;
    address.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    listener = socket(AF_INET, SOCK_STREAM, 0);
    setsockopt(listener, SOL_SOCKET, SO_REUSEADDR, &yes, sizeof yes);
    if (bind(listener, (struct sockaddr *)&address, sizeof address) || listen(listener, 16)) {
        close(listener);
        listener = -1;
        return 0;
    }
    if (!started) started = now();
    running = 1;
    pthread_create(&server_thread, NULL, serve, NULL);
    return 1;
}

int UninitWTOPCsvr(void)
{
    if (!running) return 0;
    running = 0;
    pthread_join(server_thread, NULL);
    stop_serving();
    return 1;
}

/* No COM registry here: the registration goes into the file named by the last argument. */
int UpdateRegistry(const char *clsid, const char *name, const char *description, const char *path)
{
    char file[4096];
    snprintf(file, sizeof file, "%s", path);
    for (char *c = file; *c; c++) if (*c == '\\') *c = '/';
    FILE *out = fopen(file, "w");
    if (out) {
        fprintf(out, "CLSID=%s\nName=%s\nDescription=%s\nPath=%s\n", clsid, name, description, path);
        fclose(out);
    }
    return 0;
}

int UnregisterServer(const char *clsid, const char *name) { (void)clsid; (void)name; return 1; }

int NumbrClientConnections(void)
{
    pthread_mutex_lock(&lock);
    int n = client_count;
    pthread_mutex_unlock(&lock);
    return n;
}

/* Ends every client's connection; the server thread sees it closed and reports each one. */
void RequestDisconnect(void)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < client_count; i++) shutdown(clients[i], SHUT_RDWR);
    pthread_mutex_unlock(&lock);
}

uint32_t CreateTag(const char *name, VARIANT value, uint16_t quality, int writable)
{
    pthread_mutex_lock(&lock);
    if (tag_count == tag_capacity) {
        tag_capacity = tag_capacity ? tag_capacity * 2 : 64;
        tags = realloc(tags, tag_capacity * sizeof *tags);
    }
    Tag *tag = &tags[tag_count++];
    tag->handle = next_handle++;
    tag->name = strdup(name ? name : "");
    tag->value = variant_copy(value);
    tag->quality = quality;
    tag->writable = writable;
    uint32_t handle = tag->handle;
    pthread_mutex_unlock(&lock);
    return handle;
}

int UpdateTag(uint32_t handle, VARIANT value, uint16_t quality)
{
    pthread_mutex_lock(&lock);
    Tag *tag = find_by_handle(handle);
    if (tag) {
        variant_clear(&tag->value);
        tag->value = variant_copy(value);
        tag->quality = quality;
    }
    pthread_mutex_unlock(&lock);
    return tag != NULL;
}

int RemoveTag(uint32_t handle)
{
    pthread_mutex_lock(&lock);
    Tag *tag = find_by_handle(handle);
    if (tag) {
        variant_clear(&tag->value);
        free(tag->name);
        *tag = tags[--tag_count];
    }
    pthread_mutex_unlock(&lock);
    return tag != NULL;
}

int StartUpdateTags(void) { return 1; }

int UpdateTagToList(uint32_t handle, VARIANT value, uint16_t quality) { return UpdateTag(handle, value, quality); }

int EndUpdateTags(void) { return 1; }

int EnableWriteNotification(WriteNotification callback, int convertToNativeType) { (void)convertToNativeType; on_write = callback; return 1; }

int EnableItemRemovalNotification(ItemRemoved callback) { on_item_removed = callback; return 1; }

int EnableDisconnectNotification(Disconnect callback) { on_disconnect = callback; return 1; }

int EnableErrorCallback(ErrorCallback callback) { on_error = callback; return 1; }

int EnableDeviceRead(DeviceRead callback) { on_device_read = callback; return 1; }

int EnableEventMsgs(EventMsg callback) { on_event_msg = callback; return 1; }
