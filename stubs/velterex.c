/* Stand-in for velterex.dll, the native API of the virtual serial port driver, which can't be had
 * here. It keeps one process-wide port registry and does the registry's work for real; there is no
 * driver and no COM port behind it. Licence: no key is valid, only the empty key opens a demo
 * session with the demo terms below.
 *
 * Besides the driver's API it exports an application side (App*): a stand-in for a third-party
 * program that opens a virtual COM port, called by the tests and the example through DllImport.
 *
 * Text comes in as UTF-16 and goes out as NUL-terminated UTF-8, at the field offsets that Mono
 * uses for the library's structs (shared/mono-notes.md). BOOL and bool are 4-byte ints. A failing
 * call returns 0 and sets the last error (a VELTEREXErrorCode value); a succeeding one clears it.
 * Events go to the callbacks on the calling thread, with no lock held. */
#include <dirent.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

enum { ErrSuccess = 0, ErrFailed, ErrInvalidParameter, ErrAlreadyInitialized, ErrInsufficientBuffer,
       ErrInvalidLicense, ErrIncompatibleVersions, ErrPortAlreadyExists = 100, ErrNoSuchPort,
       ErrNoMoreItems, ErrPortAttached = 200, ErrPortInUse, ErrMarkedForDeletion,
       ErrInvalidFunction = 10000, ErrOperationUnsupported };
enum { EvThirdPartyPortCreate = 0, EvThirdPartyPortRemove, EvPortCreate, EvPortRemove,
       EvTrialExpired = 100, EvPortLimitExceeded, EvLicenseQuotaExceeded };
enum { PortEvOpen = 0, PortEvOpenBeforeAttach, PortEvQueryOpen, PortEvClose, PortEvRxChar,
       PortEvDtr, PortEvUseErrorChar = 32 };
enum { TypeSingle = 0, TypeOverlapped, TypeTwin };

/* Demo terms: ports that may exist at once, ports that applications may hold open at once, and
 * seconds an application may keep a port open. */
#define DEMO_PORTS 4
#define DEMO_LICENSES 2
#define DEMO_TRIAL_SECONDS 3
#define VERSION_TEXT "velterex stand-in 1.0"
#define MAX_NAME 34

/* Sizes of VELTEREX_APP and VELTEREXInfo as Mono lays them out. */
#define APP_SIZE 784
#define INFO_SIZE 1232

typedef void (*api_events)(uint32_t event, intptr_t value, void *context);
typedef int (*port_events)(uint32_t event, intptr_t value, void *context);

struct bytes { unsigned char *data; size_t len; };

struct port {
    struct port *next;
    uint32_t number;
    int type;
    char name[MAX_NAME * 3 + 1], alias[MAX_NAME * 3 + 1], friendly[256], company[256];
    int permanent, query_open, marked, bitrate;
    int cts, dcd, dsr, ring, brk, parity, overrun, framing;
    uint32_t attach;                /* driver-side handle, 0 while not attached */
    port_events callback;
    void *context;
    uint32_t app, pid;              /* application-side handle, 0 while no application holds it */
    char path[260];
    double opened;                  /* when the application opened it, in seconds */
    struct bytes from_app, to_app;
};

/* Events gathered while the lock is held and fired after it is released. */
struct event {
    int to_port;
    port_events port_callback;
    void *context;
    uint32_t code;
    intptr_t value;
    int has_data;
    unsigned char data[APP_SIZE];
};
struct events { int count; struct event list[6]; };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int session;
static api_events api_callback;
static void *api_context;
static struct port *ports;
static uint32_t next_number = 1, next_handle = 1;
static _Thread_local uint32_t last_error;

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static int fail(uint32_t code) { last_error = code; return 0; }
static int ok(void) { last_error = ErrSuccess; return 1; }
static int finish(uint32_t error) { return error ? fail(error) : ok(); }

/* NUL-terminated UTF-16 to UTF-8; returns the count of UTF-16 units, or -1 when it doesn't fit. */
static int utf8(const uint16_t *s, char *out, size_t size)
{
    size_t n = 0;
    int units = 0;

    for (; s && *s; s++, units++) {
        uint32_t c = *s;
        unsigned char b[4];
        int k;

        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00);
            s++, units++;
        }
        if (c < 0x80) { b[0] = c; k = 1; }
        else if (c < 0x800) { b[0] = 0xC0 | c >> 6; b[1] = 0x80 | (c & 0x3F); k = 2; }
        else if (c < 0x10000) { b[0] = 0xE0 | c >> 12; b[1] = 0x80 | (c >> 6 & 0x3F); b[2] = 0x80 | (c & 0x3F); k = 3; }
        else { b[0] = 0xF0 | c >> 18; b[1] = 0x80 | (c >> 12 & 0x3F); b[2] = 0x80 | (c >> 6 & 0x3F); b[3] = 0x80 | (c & 0x3F); k = 4; }
        if (n + k >= size)
            return -1;
        memcpy(out + n, b, k);
        n += k;
    }
    out[n] = 0;
    return units;
}

static int valid_name(const uint16_t *s, char *out)
{
    int units = utf8(s, out, MAX_NAME * 3 + 1);
    return units > 0 && units <= MAX_NAME;
}

static void put_text(unsigned char *dst, size_t size, const char *text)
{
    size_t n = strlen(text);
    memcpy(dst, text, n < size ? n : size - 1);
}

static struct port *find(const char *name)
{
    struct port *p;
    for (p = ports; p && strcasecmp(p->name, name) != 0; p = p->next)
        ;
    return p;
}

static struct port *find_w(const uint16_t *name)
{
    char text[MAX_NAME * 3 + 1];
    return valid_name(name, text) ? find(text) : NULL;
}

static void unlink_port(struct port *gone)
{
    struct port **p;
    for (p = &ports; *p != gone; p = &(*p)->next)
        ;
    *p = gone->next;
    free(gone->from_app.data);
    free(gone->to_app.data);
    free(gone);
}

static struct event *add(struct events *ev, uint32_t code)
{
    struct event *e = &ev->list[ev->count++];
    memset(e, 0, sizeof *e);
    e->code = code;
    return e;
}

/* A control event, carrying a VELTEREX_PORT for port; dropped while no session is open. */
static void to_control(struct events *ev, uint32_t code, const struct port *port, intptr_t value)
{
    struct event *e;
    if (!session)
        return;
    e = add(ev, code);
    e->value = value;
    if (port) {
        e->has_data = 1;
        memcpy(e->data, &port->number, 4);
        put_text(e->data + 4, MAX_NAME + 1, port->name);
        put_text(e->data + 40, MAX_NAME + 1, port->name);
    }
}

/* A port event for the VELTEREXPort attached to port, if any; with_app carries its VELTEREX_APP. */
static void to_port(struct events *ev, uint32_t code, const struct port *port, intptr_t value, int with_app)
{
    struct event *e;
    if (!port->attach)
        return;
    e = add(ev, code);
    e->to_port = 1;
    e->port_callback = port->callback;
    e->context = port->context;
    e->value = value;
    if (with_app) {
        e->has_data = 1;
        memcpy(e->data, &port->pid, 4);
        put_text(e->data + 4, 260, port->path);
        put_text(e->data + 264, 260, port->path);
    }
}

/* Releases the lock, then fires the gathered events; returns the last port callback's reply. */
static int unlock_and_fire(struct events *ev)
{
    api_events callback = api_callback;
    void *context = api_context;
    int i, reply = 0;

    pthread_mutex_unlock(&lock);
    for (i = 0; i < ev->count; i++) {
        struct event *e = &ev->list[i];
        intptr_t value = e->has_data ? (intptr_t) e->data : e->value;
        if (e->to_port)
            reply = e->port_callback(e->code, value, e->context);
        else if (callback)
            callback(e->code, value, context);
    }
    return reply;
}

static void remove_now(struct port *p, struct events *ev)
{
    to_control(ev, EvPortRemove, p, 0);
    unlink_port(p);
}

/* The application lets go of port, which goes now if it was marked for deletion. */
static void app_close(struct port *p, struct events *ev)
{
    p->app = 0;
    to_port(ev, PortEvClose, p, 0, 0);
    to_control(ev, EvThirdPartyPortRemove, p, 0);
    if (p->marked)
        remove_now(p, ev);
}

/* Ends the application's hold once the trial time has passed; returns 1 when it did. */
static int trial_over(struct port *p, struct events *ev)
{
    if (!p->app || now() - p->opened < DEMO_TRIAL_SECONDS)
        return 0;
    to_control(ev, EvTrialExpired, p, 0);
    app_close(p, ev);
    return 1;
}

/* The port attached as handle (driver side), or held by the application as handle (app side). */
static struct port *by_handle(uint32_t handle, int app_side)
{
    struct port *p;
    for (p = ports; p && !(handle && handle == (app_side ? p->app : p->attach)); p = p->next)
        ;
    return p;
}

/* Takes the lock and finds the port behind handle; a call on a port whose trial is over ends the
 * application's hold first, and the application's own call then fails. */
static struct port *lock_handle(uint32_t handle, int app_side, struct events *ev, uint32_t *error)
{
    struct port *p;
    int ended;

    pthread_mutex_lock(&lock);
    p = by_handle(handle, app_side);
    ended = p && trial_over(p, ev);
    if (ended)
        p = by_handle(handle, app_side);
    *error = p ? ErrSuccess : (ended && app_side) ? ErrInvalidLicense : ErrInvalidParameter;
    return p;
}

static int append(struct bytes *b, const void *data, uint32_t size)
{
    unsigned char *grown = realloc(b->data, b->len + size + 1);
    if (!grown)
        return 0;
    memcpy(grown + b->len, data, size);
    b->data = grown;
    b->len += size;
    return 1;
}

static uint32_t take(struct bytes *b, void *buffer, uint32_t size)
{
    uint32_t n = b->len < size ? (uint32_t) b->len : size;
    memcpy(buffer, b->data, n);
    memmove(b->data, b->data + n, b->len - n);
    b->len -= n;
    return n;
}

/* ---- API session and licence ---- */

static void fill_info(unsigned char *info)
{
    uint32_t figures[5] = { INFO_SIZE, 0, DEMO_LICENSES, DEMO_PORTS, DEMO_TRIAL_SECONDS };

    memset(info, 0, INFO_SIZE);
    memcpy(info, figures, 4);
    put_text(info + 4, 32, VERSION_TEXT);
    memcpy(info + 68, figures + 1, 16);
}

void VelteRexApiClose(void)
{
    struct port *p, *next;

    pthread_mutex_lock(&lock);
    session = 0;
    api_callback = NULL;
    api_context = NULL;
    for (p = ports; p; p = next) {
        next = p->next;
        p->attach = 0;
        if (!p->permanent)
            unlink_port(p);
    }
    pthread_mutex_unlock(&lock);
    ok();
}

int VelteRexApiInitW(api_events callback, void *context, const uint16_t *key)
{
    int opened = 0;

    if (key && *key)
        return fail(ErrInvalidLicense);
    pthread_mutex_lock(&lock);
    if (!session) {
        session = opened = 1;
        api_callback = callback;
        api_context = context;
    }
    pthread_mutex_unlock(&lock);
    return opened ? ok() : fail(ErrAlreadyInitialized);
}

uint32_t VelteRexGetLastError(void)
{
    return last_error;
}

uint32_t VelteRexGetErrorMessageW(uint32_t code, char *buffer, uint32_t size)
{
    static const struct { uint32_t code; const char *text; } messages[] = {
        { ErrSuccess, "The operation completed successfully." },
        { ErrFailed, "The operation failed." },
        { ErrInvalidParameter, "A parameter is not valid." },
        { ErrAlreadyInitialized, "The API is already initialized." },
        { ErrInsufficientBuffer, "The buffer is too small." },
        { ErrInvalidLicense, "The license is not valid." },
        { ErrIncompatibleVersions, "The driver and the API versions are incompatible." },
        { ErrPortAlreadyExists, "The port already exists." },
        { ErrNoSuchPort, "There is no such port." },
        { ErrNoMoreItems, "There are no more items." },
        { ErrPortAttached, "The port is attached." },
        { ErrPortInUse, "The port is in use." },
        { ErrMarkedForDeletion, "The port is marked for deletion." },
        { ErrInvalidFunction, "The function is not valid." },
        { ErrOperationUnsupported, "The operation is not supported." },
    };
    size_t i, n;

    for (i = 0; i < sizeof messages / sizeof *messages; i++) {
        if (messages[i].code != code)
            continue;
        n = strlen(messages[i].text);
        if (!buffer || size == 0)
            return 0;
        if (n >= size)
            n = size - 1;
        memcpy(buffer, messages[i].text, n);
        buffer[n] = 0;
        return (uint32_t) n;
    }
    return 0;
}

int VelteRexGetInfoW(unsigned char *info)
{
    if (!session)
        return fail(ErrFailed);
    fill_info(info);
    return ok();
}

int VelteRexGetLicenseInfoW(const uint16_t *key, unsigned char *info)
{
    if (key && *key)
        return fail(ErrInvalidLicense);
    fill_info(info);
    return ok();
}

int VelteRexApplyKeyW(const uint16_t *key)
{
    (void) key;
    return fail(ErrInvalidLicense);
}

/* ---- Port registry ---- */

static int create(const uint16_t *name, const uint16_t *alias, uint32_t type,
                  const uint16_t *friendly, const uint16_t *company)
{
    struct events ev = { 0 };
    struct port *p, **tail;
    int count = 0;

    p = calloc(1, sizeof *p);
    if (!p)
        return fail(ErrFailed);
    if (!valid_name(name, p->name) || (type != TypeSingle && !valid_name(alias, p->alias))
        || utf8(friendly, p->friendly, sizeof p->friendly) < 0 || utf8(company, p->company, sizeof p->company) < 0) {
        free(p);
        return fail(ErrInvalidParameter);
    }
    pthread_mutex_lock(&lock);
    for (tail = &ports; *tail; tail = &(*tail)->next)
        count++;
    if (!session || find(p->name)) {
        pthread_mutex_unlock(&lock);
        free(p);
        return fail(session ? ErrPortAlreadyExists : ErrFailed);
    }
    if (count >= DEMO_PORTS) {
        to_control(&ev, EvPortLimitExceeded, p, 0);
        free(p);
        unlock_and_fire(&ev);
        return fail(ErrInvalidLicense);
    }
    p->number = next_number++;
    p->type = type;
    *tail = p;
    to_control(&ev, EvPortCreate, p, 0);
    unlock_and_fire(&ev);
    return ok();
}

int VelteRexCreatePortW(const uint16_t *name)
{
    return create(name, NULL, TypeSingle, NULL, NULL);
}

int VelteRexCreatePortExW(const uint16_t *name, const uint16_t *friendly, const uint16_t *company)
{
    return create(name, NULL, TypeSingle, friendly, company);
}

int VelteRexCreatePortOverlappedW(const uint16_t *name, const uint16_t *alias)
{
    return create(name, alias, TypeOverlapped, NULL, NULL);
}

int VelteRexCreatePortOverlappedExW(const uint16_t *name, const uint16_t *alias, const uint16_t *friendly,
                                    const uint16_t *company)
{
    return create(name, alias, TypeOverlapped, friendly, company);
}

int VelteRexCreateTwinPortW(const uint16_t *name, const uint16_t *alias)
{
    return create(name, alias, TypeTwin, NULL, NULL);
}

int VelteRexCreateTwinPortExW(const uint16_t *name, const uint16_t *alias, const uint16_t *friendly,
                              const uint16_t *company)
{
    return create(name, alias, TypeTwin, friendly, company);
}

int VelteRexRemovePortW(const uint16_t *name)
{
    struct events ev = { 0 };
    struct port *p;
    uint32_t error = ErrSuccess;

    pthread_mutex_lock(&lock);
    p = session ? find_w(name) : NULL;
    if (!session)
        error = ErrFailed;
    else if (!p)
        error = ErrNoSuchPort;
    else if (p->marked)
        error = ErrMarkedForDeletion;
    else if (p->app)
        p->marked = 1;
    else
        remove_now(p, &ev);
    unlock_and_fire(&ev);
    return error ? fail(error) : ok();
}

/* This machine's serial devices: the entries of /sys/class/tty with a device link, sorted. */
static int compare_names(const void *a, const void *b)
{
    return strcmp(*(char *const *) a, *(char *const *) b);
}

static int physical(uint32_t index, char *out, size_t size)
{
    char *names[256], link[512];
    struct dirent *entry;
    size_t count = 0, i;
    int result = -1;
    DIR *dir = opendir("/sys/class/tty");

    while (dir && count < 256 && (entry = readdir(dir)) != NULL) {
        snprintf(link, sizeof link, "/sys/class/tty/%s/device", entry->d_name);
        if (entry->d_name[0] != '.' && access(link, F_OK) == 0)
            names[count++] = strdup(entry->d_name);
    }
    if (dir)
        closedir(dir);
    qsort(names, count, sizeof *names, compare_names);
    if (!out)
        result = (int) count;
    else if (index < count)
        result = strlen(names[index]) < size ? (int) strlen(strcpy(out, names[index])) : -2;
    for (i = 0; i < count; i++)
        free(names[i]);
    return result;
}

int VelteRexEnumPhysical(int *count)
{
    if (!session)
        return fail(ErrFailed);
    *count = physical(0, NULL, 0);
    return ok();
}

int VelteRexGetPhysicalW(uint32_t index, char *buffer, uint32_t size)
{
    int result;

    if (!session)
        return fail(ErrFailed);
    result = physical(index, buffer, size);
    return result >= 0 ? ok() : fail(result == -1 ? ErrNoMoreItems : ErrInsufficientBuffer);
}

int VelteRexEnumVirtual(int *count)
{
    struct port *p;
    int n = 0;

    pthread_mutex_lock(&lock);
    for (p = ports; p; p = p->next)
        n++;
    pthread_mutex_unlock(&lock);
    if (!session)
        return fail(ErrFailed);
    *count = n;
    return ok();
}

int VelteRexGetVirtualW(uint32_t index, char *buffer, uint32_t size, int *marked)
{
    struct port *p;
    uint32_t error = ErrSuccess;

    pthread_mutex_lock(&lock);
    for (p = ports; p && index; p = p->next)
        index--;
    if (!session)
        error = ErrFailed;
    else if (!p)
        error = ErrNoMoreItems;
    else if (strlen(p->name) >= size)
        error = ErrInsufficientBuffer;
    else {
        strcpy(buffer, p->name);
        *marked = p->marked;
    }
    pthread_mutex_unlock(&lock);
    return error ? fail(error) : ok();
}

/* ---- Attached ports (driver side) ---- */

uint32_t VelteRexAttachW(const uint16_t *name, port_events callback, void *context)
{
    struct events ev = { 0 };
    struct port *p;
    uint32_t error = ErrSuccess, handle = 0;

    pthread_mutex_lock(&lock);
    p = find_w(name);
    if (!session)
        error = ErrFailed;
    else if (!p)
        error = ErrNoSuchPort;
    else if (p->attach)
        error = ErrPortAttached;
    else {
        p->attach = handle = next_handle++;
        p->callback = callback;
        p->context = context;
        if (p->app)
            to_port(&ev, PortEvOpenBeforeAttach, p, 0, 1);
    }
    unlock_and_fire(&ev);
    finish(error);
    return handle;
}

int VelteRexDetach(uint32_t handle)
{
    struct events ev = { 0 };
    uint32_t error;
    struct port *p = lock_handle(handle, 0, &ev, &error);

    if (p)
        p->attach = 0;
    unlock_and_fire(&ev);
    return finish(error);
}

/* Each side reads what the other side wrote; the application's data raises RxChar. */
static int read_bytes(uint32_t handle, int app_side, void *buffer, uint32_t size, uint32_t *read)
{
    struct events ev = { 0 };
    uint32_t error;
    struct port *p = lock_handle(handle, app_side, &ev, &error);

    if (p)
        *read = take(app_side ? &p->to_app : &p->from_app, buffer, size);
    unlock_and_fire(&ev);
    return finish(error);
}

static int write_bytes(uint32_t handle, int app_side, const void *data, uint32_t size)
{
    struct events ev = { 0 };
    uint32_t error;
    struct port *p = lock_handle(handle, app_side, &ev, &error);

    if (p && !append(app_side ? &p->from_app : &p->to_app, data, size))
        error = ErrFailed;
    else if (p && app_side)
        to_port(&ev, PortEvRxChar, p, 0, 0);
    unlock_and_fire(&ev);
    return finish(error);
}

int VelteRexRead(uint32_t handle, void *buffer, uint32_t size, uint32_t *read)
{
    return read_bytes(handle, 0, buffer, size, read);
}

int VelteRexWrite(uint32_t handle, const void *data, uint32_t size)
{
    return write_bytes(handle, 0, data, size);
}

int VelteRexGetInQueueBytes(uint32_t handle, uint32_t *count)
{
    struct events ev = { 0 };
    uint32_t error;
    struct port *p = lock_handle(handle, 0, &ev, &error);

    if (p)
        *count = (uint32_t) p->from_app.len;
    unlock_and_fire(&ev);
    return finish(error);
}

static void get_or_set(struct port *p, size_t offset, int *value, int set)
{
    int *field = (int *) ((char *) p + offset);

    if (set)
        *field = *value != 0;
    else
        *value = *field;
}

/* A line or error state, or the bitrate emulation flag, of an attached port. */
static int state(uint32_t handle, size_t offset, int *value, int set)
{
    struct events ev = { 0 };
    uint32_t error;
    struct port *p = lock_handle(handle, 0, &ev, &error);

    if (p)
        get_or_set(p, offset, value, set);
    unlock_and_fire(&ev);
    return finish(error);
}

#define STATE(Name, field) \
    int VelteRexGet##Name(uint32_t handle, int *value) { return state(handle, offsetof(struct port, field), value, 0); } \
    int VelteRexSet##Name(uint32_t handle, int value) { return state(handle, offsetof(struct port, field), &value, 1); }
STATE(Cts, cts)
STATE(Dcd, dcd)
STATE(Dsr, dsr)
STATE(Ring, ring)
STATE(Break, brk)
STATE(Parity, parity)
STATE(Overrun, overrun)
STATE(Framing, framing)
STATE(BitrateEmulation, bitrate)

/* A flag of a port by its name; it needs no session, as a permanent port outlives one. */
static int flag(const uint16_t *name, size_t offset, int *value, int set)
{
    struct port *p;

    pthread_mutex_lock(&lock);
    p = find_w(name);
    if (p)
        get_or_set(p, offset, value, set);
    pthread_mutex_unlock(&lock);
    return p ? ok() : fail(ErrNoSuchPort);
}

int VelteRexGetPermanentW(const uint16_t *name, int *value) { return flag(name, offsetof(struct port, permanent), value, 0); }
int VelteRexSetPermanentW(const uint16_t *name, int value) { return flag(name, offsetof(struct port, permanent), &value, 1); }
int VelteRexGetQueryOpenW(const uint16_t *name, int *value) { return flag(name, offsetof(struct port, query_open), value, 0); }
int VelteRexSetQueryOpenW(const uint16_t *name, int value) { return flag(name, offsetof(struct port, query_open), &value, 1); }
int VelteRexGetPortTypeW(const uint16_t *name, int *type) { return flag(name, offsetof(struct port, type), type, 0); }

/* ---- Application side: a stand-in for the program that opens the virtual COM port ---- */

static uint32_t open_check(const uint16_t *name, struct port **found, struct events *ev)
{
    struct port *p;
    int held = 0;

    for (p = ports; p; p = p->next)
        held += p->app != 0;
    *found = p = find_w(name);
    if (!p)
        return ErrNoSuchPort;
    if (p->app)
        return ErrPortInUse;
    if (held >= DEMO_LICENSES) {
        to_control(ev, EvLicenseQuotaExceeded, NULL, DEMO_LICENSES);
        return ErrInvalidLicense;
    }
    return ErrSuccess;
}

/* Opens the port for the application pid at path; returns its handle, or 0. A port whose QueryOpen
 * flag is on asks its attached VELTEREXPort first, and opens only on a nonzero reply. */
uint32_t AppOpen(const uint16_t *name, uint32_t pid, const uint16_t *path)
{
    struct events ev = { 0 };
    struct port *p;
    char text[260];
    uint32_t error, handle = 0;

    if (utf8(path, text, sizeof text) < 0)
        return fail(ErrInvalidParameter);
    pthread_mutex_lock(&lock);
    error = open_check(name, &p, &ev);
    if (!error && p->query_open && p->attach) {
        p->pid = pid;
        strcpy(p->path, text);
        to_port(&ev, PortEvQueryOpen, p, 0, 1);
        if (!unlock_and_fire(&ev))
            return fail(ErrFailed);
        ev.count = 0;
        pthread_mutex_lock(&lock);
        error = open_check(name, &p, &ev);
    }
    if (!error) {
        p->app = handle = next_handle++;
        p->pid = pid;
        strcpy(p->path, text);
        p->opened = now();
        to_port(&ev, PortEvOpen, p, 0, 1);
        to_control(&ev, EvThirdPartyPortCreate, p, 0);
    }
    unlock_and_fire(&ev);
    finish(error);
    return handle;
}

int AppClose(uint32_t handle)
{
    struct events ev = { 0 };
    uint32_t error;
    struct port *p = lock_handle(handle, 1, &ev, &error);

    if (p)
        app_close(p, &ev);
    unlock_and_fire(&ev);
    return finish(error);
}

int AppWrite(uint32_t handle, const void *data, uint32_t size)
{
    return write_bytes(handle, 1, data, size);
}

int AppRead(uint32_t handle, void *buffer, uint32_t size, uint32_t *read)
{
    return read_bytes(handle, 1, buffer, size, read);
}

/* The application changed a line or setting (PortEvDtr to PortEvUseErrorChar): value is the new
 * value, for the Timeouts event (21) a pointer to a COMMTIMEOUTS. */
int AppSetting(uint32_t handle, uint32_t event, intptr_t value)
{
    struct events ev = { 0 };
    uint32_t error;
    struct port *p = lock_handle(handle, 1, &ev, &error);

    if (p && (event < PortEvDtr || event > PortEvUseErrorChar))
        error = ErrInvalidParameter;
    else if (p)
        to_port(&ev, event, p, value, 0);
    unlock_and_fire(&ev);
    return finish(error);
}

/* The states the control set, as bits: 1 CTS, 2 DSR, 4 RING, 8 DCD, 16 break, 32 parity,
 * 64 overrun, 128 framing error. */
int AppLines(uint32_t handle, uint32_t *lines)
{
    struct events ev = { 0 };
    uint32_t error;
    struct port *p = lock_handle(handle, 1, &ev, &error);

    if (p)
        *lines = p->cts | p->dsr << 1 | p->ring << 2 | p->dcd << 3 | p->brk << 4 | p->parity << 5
                 | p->overrun << 6 | p->framing << 7;
    unlock_and_fire(&ev);
    return finish(error);
}
