/* Stand-in for the Windows DLLs that the plug-in P/Invokes (kernel32, hid, setupapi, winmm,
 * avrt), with one simulated DualSense and its USB audio endpoint, for running the plug-in on
 * Linux. Only the functions the code calls are here.
 *
 * Built as kernel32.dll.so; hid.dll.so, setupapi.dll.so, winmm.dll.so and avrt.dll.so are empty
 * libraries that depend on it (rpath $ORIGIN), so all five share this one state. A failing call
 * leaves the Windows error code in errno, which .NET reports as the last Win32 error.
 *
 * The pad: enumerated by SetupAPI as one HID interface (VID 054C, PID 0CE6) while connected.
 * CreateFileW on its path opens /dev/null, so .NET can close the handle; a table remembers which
 * descriptors are the pad and for which connection. Unplugging (or a new connection) makes the old
 * handles fail with ERROR_DEVICE_NOT_CONNECTED (1167). Output reports written to it are recorded
 * if the pad accepts them (its report id and length, and over Bluetooth a right CRC), else dropped;
 * input reports queued by the caller are served in order to overlapped ReadFile, which stays
 * pending until one is queued. waveOut offers device 0 "Speakers (PC)" (2 channels, also
 * WAVE_MAPPER) and, over USB only, device 1 "Speakers (Wireless Controller)" (4 channels, whose
 * writes fail with MMSYSERR_NODRIVER once the pad is off USB); a written buffer is marked
 * WHDR_DONE when its play time has passed.
 *
 * Control functions (C# reaches them with DllImport("kernel32.dll")):
 *   void stub_connect(int mode)       0 unplugged, 1 USB, 2 Bluetooth. Any change is a new
 *                                     connection: pending reads fail, queued input is dropped.
 *   void stub_queue_input(const uint8_t *report, int len)
 *                                     queue one input report (with its id byte) for ReadFile;
 *                                     ignored while unplugged.
 *   int  stub_wait_input(int ms)      waits until every queued report was read and a reader is
 *                                     waiting again (so it has handled them); 1, or 0 on timeout.
 *   int  stub_report_count(void)      output reports accepted since stub_reset.
 *   int  stub_report(int back, uint8_t *buf, int cap)
 *                                     copies the report written `back` reports ago (0 = last,
 *                                     the last 64 are kept) into buf; returns its length, or -1.
 *   int  stub_crc_errors(void)        Bluetooth reports 0x31 dropped because their CRC-32 did not
 *                                     check.
 *   int  stub_feature_reads(int id)   HidD_GetFeature calls for report id since the connection.
 *   int  stub_wave_levels(int dev, float *peak, float *rms, int cap)
 *                                     levels per channel (0..1) of what device dev (0 default,
 *                                     1 pad) played since the last call; returns the channel
 *                                     count of its last stream (0 if nothing played), resets.
 *   void stub_reset(void)             unplug, forget reports, features, input and levels.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
typedef int BOOL;

enum {
    ERROR_FILE_NOT_FOUND = 2, ERROR_ACCESS_DENIED = 5, ERROR_INVALID_HANDLE = 6,
    ERROR_INVALID_PARAMETER = 87, ERROR_INSUFFICIENT_BUFFER = 122, ERROR_MOD_NOT_FOUND = 126,
    ERROR_NO_MORE_ITEMS = 259, ERROR_OPERATION_ABORTED = 995, ERROR_IO_PENDING = 997,
    ERROR_DEVICE_NOT_CONNECTED = 1167, ERROR_NOT_FOUND = 1168, ERROR_INVALID_USER_BUFFER = 1784
};
#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define STATUS_PENDING 0x103   /* OVERLAPPED.Internal while in flight; else 0 or a Win32 error */

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uintptr_t Internal, InternalHigh; uint32_t Offset, OffsetHigh; void *hEvent; } OVERLAPPED;
static const GUID hid_guid = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t read_cv;   /* signalled when a read starts waiting */

static BOOL fail(int code) { errno = code; return 0; }

static double now_s(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec * 1e-9;
}

static void abs_time(struct timespec *t, double at)
{
    t->tv_sec = (time_t)at;
    t->tv_nsec = (long)((at - (double)t->tv_sec) * 1e9);
}

static pthread_cond_t *mono_cond(pthread_cond_t *c)
{
    pthread_condattr_t a;
    pthread_condattr_init(&a);
    pthread_condattr_setclock(&a, CLOCK_MONOTONIC);
    pthread_cond_init(c, &a);
    return c;
}

/* ───── events (kernel32) */

typedef struct { pthread_mutex_t m; pthread_cond_t c; int manual, set; } event_t;

EXPORT void *CreateEventW(void *attrs, BOOL manual, BOOL initial, const uint16_t *name)
{
    event_t *e = calloc(1, sizeof *e);
    pthread_mutex_init(&e->m, NULL);
    mono_cond(&e->c);
    e->manual = manual; e->set = initial;
    return e;
}

static void set_event(void *h)
{
    event_t *e = h;
    if (!e) return;
    pthread_mutex_lock(&e->m);
    e->set = 1;
    pthread_cond_broadcast(&e->c);
    pthread_mutex_unlock(&e->m);
}

EXPORT BOOL ResetEvent(void *h)
{
    event_t *e = h;
    pthread_mutex_lock(&e->m);
    e->set = 0;
    pthread_mutex_unlock(&e->m);
    return 1;
}

/* WAIT_OBJECT_0 or WAIT_TIMEOUT; ms 0xFFFFFFFF waits forever. */
EXPORT uint32_t WaitForSingleObject(void *h, uint32_t ms)
{
    event_t *e = h;
    struct timespec until;
    abs_time(&until, now_s() + ms / 1000.0);
    pthread_mutex_lock(&e->m);
    while (!e->set) {
        if (ms == 0xFFFFFFFFu) pthread_cond_wait(&e->c, &e->m);
        else if (pthread_cond_timedwait(&e->c, &e->m, &until) == ETIMEDOUT) break;
    }
    int ok = e->set;
    if (ok && !e->manual) e->set = 0;
    pthread_mutex_unlock(&e->m);
    return ok ? 0 : 0x102;
}

/* Only events are closed this way; pad handles are descriptors closed by .NET. */
EXPORT BOOL CloseHandle(void *h)
{
    event_t *e = h;
    pthread_mutex_destroy(&e->m);
    pthread_cond_destroy(&e->c);
    free(e);
    return 1;
}

/* ───── the pad */

#define KEEP 64
#define MAXREP 128
#define QUEUE 256
#define MAXFD 4096

static int mode;          /* 0 none, 1 USB, 2 Bluetooth */
static int gen;           /* connection number */
static int report_count, crc_errors, features[256];
static struct { int len; uint8_t b[MAXREP]; } reports[KEEP];
static struct { int len; uint8_t b[MAXREP]; } input[QUEUE];
static int in_head, in_count;
static struct pad_fd { int used, gen; uint32_t access; uint8_t *buf; uint32_t len; OVERLAPPED *ov; } fds[MAXFD];

static const char *pad_path(int m)
{
    return m == 1 ? "\\\\?\\hid#vid_054c&pid_0ce6&mi_03#7&2a0c1e5f&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}"
         : "\\\\?\\hid#{00001124-0000-1000-8000-00805f9b34fb}_vid&0002054c_pid&0ce6#9&1d7c2a4b&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
}
static int in_len(void) { return mode == 2 ? 78 : 64; }
static int out_len(void) { return mode == 2 ? 78 : 48; }

/* The pad entry of a live handle, or NULL with *err set. Called under mu. */
static struct pad_fd *pad(intptr_t h, int *err)
{
    if (h < 0 || h >= MAXFD || !fds[h].used) { *err = ERROR_INVALID_HANDLE; return NULL; }
    if (mode == 0 || fds[h].gen != gen) { *err = ERROR_DEVICE_NOT_CONNECTED; return NULL; }
    return &fds[h];
}

static void complete(OVERLAPPED *ov, uintptr_t status, uintptr_t n)
{
    ov->InternalHigh = n;
    ov->Internal = status;
    set_event(ov->hEvent);
}

/* Copies one queued report into a read, zero-padded to the input report length. */
static int take_input(uint8_t *buf)
{
    int n = in_len(), l = input[in_head].len < n ? input[in_head].len : n;
    memcpy(buf, input[in_head].b, l);
    memset(buf + l, 0, n - l);
    in_head = (in_head + 1) % QUEUE; in_count--;
    return n;
}

static void fail_pending(uintptr_t err)
{
    for (int i = 0; i < MAXFD; i++)
        if (fds[i].ov) { complete(fds[i].ov, err, 0); fds[i].ov = NULL; }
}

static uint32_t crc32(uint32_t crc, const uint8_t *p, int n)
{
    crc = ~crc;
    while (n--) {
        crc ^= *p++;
        for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & -(crc & 1));
    }
    return ~crc;
}

static void utf8(const uint16_t *w, char *out, int cap)
{
    int o = 0;
    for (; *w && o < cap - 4; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        if (c < 0x80) out[o++] = c;
        else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 63); out[o++] = 0x80 | (c & 63); }
        else { out[o++] = 0xF0 | c >> 18; out[o++] = 0x80 | (c >> 12 & 63); out[o++] = 0x80 | (c >> 6 & 63); out[o++] = 0x80 | (c & 63); }
    }
    out[o] = 0;
}

/* ───── kernel32 files */

EXPORT intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *sec,
                            uint32_t creation, uint32_t flags, void *tmpl)
{
    char path[1024];
    utf8(name, path, sizeof path);
    pthread_mutex_lock(&mu);
    if (mode == 0 || strcasecmp(path, pad_path(mode)) != 0) { pthread_mutex_unlock(&mu); fail(ERROR_FILE_NOT_FOUND); return -1; }
    int fd = open("/dev/null", O_RDWR | O_CLOEXEC);
    if (fd >= 0 && fd < MAXFD) fds[fd] = (struct pad_fd){ 1, gen, access, NULL, 0, NULL };
    pthread_mutex_unlock(&mu);
    return fd;
}

EXPORT BOOL WriteFile(intptr_t h, const uint8_t *buf, uint32_t len, uint32_t *written, OVERLAPPED *ov)
{
    int err;
    pthread_mutex_lock(&mu);
    struct pad_fd *p = pad(h, &err);
    if (p && !(p->access & GENERIC_WRITE)) { p = NULL; err = ERROR_ACCESS_DENIED; }
    if (!p) { pthread_mutex_unlock(&mu); return fail(err); }
    /* the pad takes its output report only (0x02 of 48 bytes over USB, 0x31 of 78 over
     * Bluetooth) and drops Bluetooth reports whose CRC (seed 0xA2) is wrong */
    int ok = len == (uint32_t)out_len() && buf[0] == (mode == 2 ? 0x31 : 0x02);
    if (ok && mode == 2) {
        uint8_t seed = 0xA2;
        uint32_t crc = crc32(crc32(0, &seed, 1), buf, 74);
        if (memcmp(&crc, buf + 74, 4) != 0) { crc_errors++; ok = 0; }
    }
    if (ok) {
        int slot = report_count++ % KEEP;
        reports[slot].len = len;
        memcpy(reports[slot].b, buf, len);
    }
    if (written) *written = len;
    if (ov) complete(ov, 0, len);
    pthread_mutex_unlock(&mu);
    return 1;
}

/* Overlapped only: served at once from the queue, else pending until stub_queue_input. */
EXPORT BOOL ReadFile(intptr_t h, uint8_t *buf, uint32_t len, uint32_t *read, OVERLAPPED *ov)
{
    int err = 0;
    pthread_mutex_lock(&mu);
    struct pad_fd *p = pad(h, &err);
    if (p && !(p->access & GENERIC_READ)) err = ERROR_ACCESS_DENIED;
    else if (p && !ov) err = ERROR_INVALID_PARAMETER;
    else if (p && len < (uint32_t)in_len()) err = ERROR_INVALID_USER_BUFFER;
    if (err) { pthread_mutex_unlock(&mu); return fail(err); }
    if (in_count > 0) {
        int n = take_input(buf);
        if (read) *read = n;
        complete(ov, 0, n);
        pthread_mutex_unlock(&mu);
        return 1;
    }
    p->buf = buf; p->len = len; p->ov = ov;
    ov->Internal = STATUS_PENDING;
    pthread_cond_broadcast(&read_cv);
    pthread_mutex_unlock(&mu);
    return fail(ERROR_IO_PENDING);
}

EXPORT BOOL CancelIoEx(intptr_t h, OVERLAPPED *ov)
{
    pthread_mutex_lock(&mu);
    int found = h >= 0 && h < MAXFD && fds[h].ov && (!ov || fds[h].ov == ov);
    if (found) { complete(fds[h].ov, ERROR_OPERATION_ABORTED, 0); fds[h].ov = NULL; }
    pthread_mutex_unlock(&mu);
    return found ? 1 : fail(ERROR_NOT_FOUND);
}

EXPORT BOOL GetOverlappedResult(intptr_t h, OVERLAPPED *ov, uint32_t *n, BOOL wait)
{
    pthread_mutex_lock(&mu);
    uintptr_t st = ov->Internal;
    pthread_mutex_unlock(&mu);
    if (st == STATUS_PENDING && wait) {
        WaitForSingleObject(ov->hEvent, 0xFFFFFFFFu);
        pthread_mutex_lock(&mu);
        st = ov->Internal;
        pthread_mutex_unlock(&mu);
    }
    if (st == STATUS_PENDING) return fail(996); /* ERROR_IO_INCOMPLETE */
    *n = (uint32_t)ov->InternalHigh;
    return st == 0 ? 1 : fail((int)st);
}

/* Loads a library by full path (the file is an ELF library whatever its name). */
EXPORT void *LoadLibraryExW(const uint16_t *name, void *file, uint32_t flags)
{
    char path[4096];
    utf8(name, path, sizeof path);
    void *h = dlopen(path, RTLD_NOW);
    if (!h) errno = ERROR_MOD_NOT_FOUND;
    return h;
}

/* ───── setupapi */

typedef struct { uint32_t cbSize; GUID InterfaceClassGuid; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { int count, mode; } devset_t;

EXPORT void *SetupDiGetClassDevsW(const GUID *guid, const uint16_t *enumerator, void *hwnd, uint32_t flags)
{
    devset_t *s = malloc(sizeof *s);
    pthread_mutex_lock(&mu);
    s->mode = mode; s->count = mode != 0 && !memcmp(guid, &hid_guid, sizeof hid_guid);
    pthread_mutex_unlock(&mu);
    return s;
}

EXPORT BOOL SetupDiEnumDeviceInterfaces(devset_t *s, void *info, const GUID *guid, uint32_t index, SP_DEVICE_INTERFACE_DATA *d)
{
    if (d->cbSize != sizeof *d) return fail(ERROR_INVALID_USER_BUFFER);
    if ((int)index >= s->count) return fail(ERROR_NO_MORE_ITEMS);
    d->InterfaceClassGuid = hid_guid; d->Flags = 1; d->Reserved = index + 1;
    return 1;
}

/* detail: SP_DEVICE_INTERFACE_DETAIL_DATA_W, cbSize 8 on x64, then the UTF-16 path. */
EXPORT BOOL SetupDiGetDeviceInterfaceDetailW(devset_t *s, SP_DEVICE_INTERFACE_DATA *d, uint8_t *detail,
                                             uint32_t size, uint32_t *required, void *info)
{
    const char *p = pad_path(s->mode);
    uint32_t len = (uint32_t)strlen(p), need = 4 + (len + 1) * 2;
    if (required) *required = need;
    if (!detail || size < need) return fail(ERROR_INSUFFICIENT_BUFFER);
    if (*(uint32_t *)detail != 8) return fail(ERROR_INVALID_USER_BUFFER);
    for (uint32_t i = 0; i <= len; i++) { uint16_t c = (uint8_t)p[i]; memcpy(detail + 4 + i * 2, &c, 2); }
    return 1;
}

EXPORT BOOL SetupDiDestroyDeviceInfoList(devset_t *s) { free(s); return 1; }

/* ───── hid */

typedef struct { uint32_t Size; uint16_t VendorID, ProductID, VersionNumber; } HIDD_ATTRIBUTES;
typedef struct { uint16_t Usage, UsagePage, InputReportByteLength, OutputReportByteLength,
                 FeatureReportByteLength, Reserved[17], Numbers[10]; } HIDP_CAPS;
typedef struct { int in, out; } preparsed_t;

EXPORT void HidD_GetHidGuid(GUID *g) { *g = hid_guid; }

EXPORT BOOL HidD_GetAttributes(intptr_t h, HIDD_ATTRIBUTES *a)
{
    int err;
    pthread_mutex_lock(&mu);
    struct pad_fd *p = pad(h, &err);
    pthread_mutex_unlock(&mu);
    if (!p) return fail(err);
    a->Size = sizeof *a; a->VendorID = 0x054C; a->ProductID = 0x0CE6; a->VersionNumber = 0x0100;
    return 1;
}

EXPORT BOOL HidD_GetPreparsedData(intptr_t h, preparsed_t **pp)
{
    int err;
    pthread_mutex_lock(&mu);
    struct pad_fd *p = pad(h, &err);
    if (p) { *pp = malloc(sizeof **pp); (*pp)->in = in_len(); (*pp)->out = out_len(); }
    pthread_mutex_unlock(&mu);
    return p ? 1 : fail(err);
}

EXPORT int32_t HidP_GetCaps(preparsed_t *pp, HIDP_CAPS *c)
{
    memset(c, 0, sizeof *c);
    c->UsagePage = 1; c->Usage = 5;
    c->InputReportByteLength = pp->in; c->OutputReportByteLength = pp->out; c->FeatureReportByteLength = 64;
    return 0x00110000; /* HIDP_STATUS_SUCCESS */
}

EXPORT BOOL HidD_FreePreparsedData(preparsed_t *pp) { free(pp); return 1; }

/* Feature 0x05 (calibration, zeros here) and 0x20 (firmware: update version 0x0630 at 44). */
EXPORT BOOL HidD_GetFeature(intptr_t h, uint8_t *buf, uint32_t len)
{
    int err;
    pthread_mutex_lock(&mu);
    struct pad_fd *p = pad(h, &err);
    int id = len > 0 ? buf[0] : -1;
    if (p && id != 0x05 && id != 0x20) { p = NULL; err = ERROR_INVALID_PARAMETER; }
    if (p) {
        features[id]++;
        memset(buf + 1, 0, len - 1);
        if (id == 0x20 && len >= 46) { buf[44] = 0x30; buf[45] = 0x06; }
    }
    pthread_mutex_unlock(&mu);
    return p ? 1 : fail(err);
}

/* ───── winmm waveOut */

typedef struct { void *lpData; uint32_t dwBufferLength, dwBytesRecorded; uintptr_t dwUser;
                 uint32_t dwFlags, dwLoops; void *lpNext; uintptr_t reserved; } WAVEHDR;
typedef struct { uint16_t wFormatTag, nChannels; uint32_t nSamplesPerSec, nAvgBytesPerSec;
                 uint16_t nBlockAlign, wBitsPerSample, cbSize; } __attribute__((packed)) WAVEFORMATEX;
typedef struct { uint16_t wMid, wPid; uint32_t vDriverVersion; uint16_t szPname[32];
                 uint32_t dwFormats; uint16_t wChannels, wReserved1; uint32_t dwSupport; } WAVEOUTCAPSW;
#define WHDR_DONE 1u
#define WHDR_PREPARED 2u
#define WHDR_INQUEUE 0x10u
#define WAVE_MAPPER 0xFFFFFFFFu

#define WQ 64
typedef struct wave { int dev, ch, align, rate, head, count, open; double end; WAVEHDR *q[WQ]; double due[WQ]; } wave_t;
static wave_t waves[8];
static struct { int ch; float peak[8]; double sum[8]; long long n; } levels[2];
static pthread_cond_t wave_cv;
static pthread_t wave_thread;
static int wave_started;

static const char *wave_name(int dev) { return dev == 0 ? "Speakers (PC)" : "Speakers (Wireless Controller)"; }
static int wave_channels(int dev) { return dev == 0 ? 2 : 4; }
static int wave_devs(void) { return mode == 1 ? 2 : 1; }

/* Takes the levels of a played buffer and hands it back. Called under mu. */
static void finish(wave_t *w)
{
    WAVEHDR *hd = w->q[w->head];
    const int16_t *s = hd->lpData;
    int frames = hd->dwBufferLength / w->align;
    levels[w->dev].ch = w->ch;
    for (int f = 0; f < frames; f++)
        for (int c = 0; c < w->ch && c < 8; c++) {
            float v = fabsf(s[f * w->ch + c] / 32768.0f);
            if (v > levels[w->dev].peak[c]) levels[w->dev].peak[c] = v;
            levels[w->dev].sum[c] += v * v;
        }
    levels[w->dev].n += frames;
    hd->dwFlags = (hd->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    w->head = (w->head + 1) % WQ; w->count--;
}

/* Marks buffers done as their play time passes. */
static void *wave_loop(void *arg)
{
    pthread_mutex_lock(&mu);
    for (;;) {
        double t = now_s(), next = 0;
        for (int i = 0; i < 8; i++) {
            wave_t *w = &waves[i];
            while (w->open && w->count && w->due[w->head] <= t) finish(w);
            if (w->open && w->count && (next == 0 || w->due[w->head] < next)) next = w->due[w->head];
        }
        if (next == 0) pthread_cond_wait(&wave_cv, &mu);
        else { struct timespec ts; abs_time(&ts, next); pthread_cond_timedwait(&wave_cv, &mu, &ts); }
    }
    return NULL;
}

EXPORT uint32_t waveOutGetNumDevs(void) { return wave_devs(); }

EXPORT uint32_t waveOutGetDevCapsW(uintptr_t id, WAVEOUTCAPSW *caps, uint32_t size)
{
    int dev = id == WAVE_MAPPER ? 0 : (int)id;
    if (dev < 0 || dev >= wave_devs()) return 2; /* MMSYSERR_BADDEVICEID */
    memset(caps, 0, size < sizeof *caps ? size : sizeof *caps);
    const char *n = wave_name(dev);
    for (int i = 0; n[i] && i < 31; i++) caps->szPname[i] = (uint8_t)n[i];
    caps->wChannels = wave_channels(dev);
    caps->dwFormats = 0xFFFFF;
    return 0;
}

/* No driver queries (endpoint ids) here. */
EXPORT uint32_t waveOutMessage(void *hwo, uint32_t msg, void *p1, void *p2) { return 8; /* MMSYSERR_NOTSUPPORTED */ }

/* 16-bit PCM (tag 1 or extensible) on the default device or, over USB, the pad's. */
EXPORT uint32_t waveOutOpen(wave_t **out, uint32_t id, const WAVEFORMATEX *fmt, void *cb, void *inst, uint32_t flags)
{
    int dev = id == WAVE_MAPPER ? 0 : (int)id;
    pthread_mutex_lock(&mu);
    uint32_t r = dev < 0 || dev >= wave_devs() ? 2 : 0;
    if (!r && ((fmt->wFormatTag != 1 && fmt->wFormatTag != 0xFFFE) || fmt->wBitsPerSample != 16 ||
               fmt->nChannels < 1 || fmt->nChannels > wave_channels(dev))) r = 32; /* WAVERR_BADFORMAT */
    wave_t *w = NULL;
    for (int i = 0; !r && i < 8 && !w; i++) if (!waves[i].open) w = &waves[i];
    if (!r && !w) r = 4; /* MMSYSERR_ALLOCATED */
    if (!r) {
        *w = (wave_t){ .dev = dev, .ch = fmt->nChannels, .align = fmt->nBlockAlign, .rate = fmt->nSamplesPerSec, .open = 1 };
        *out = w;
        if (!wave_started) { pthread_create(&wave_thread, NULL, wave_loop, NULL); wave_started = 1; }
    }
    pthread_mutex_unlock(&mu);
    return r;
}

EXPORT uint32_t waveOutPrepareHeader(wave_t *w, WAVEHDR *h, uint32_t size) { h->dwFlags |= WHDR_PREPARED; return 0; }
EXPORT uint32_t waveOutUnprepareHeader(wave_t *w, WAVEHDR *h, uint32_t size) { h->dwFlags &= ~WHDR_PREPARED; return 0; }

/* Queues a buffer; it plays after those already queued. The pad's device fails once unplugged. */
EXPORT uint32_t waveOutWrite(wave_t *w, WAVEHDR *h, uint32_t size)
{
    pthread_mutex_lock(&mu);
    uint32_t r = w->dev == 1 && mode != 1 ? 6 /* MMSYSERR_NODRIVER */ : w->count == WQ ? 11 : 0;
    if (!r) {
        double t = now_s(), start = w->end > t ? w->end : t;
        w->end = start + (double)(h->dwBufferLength / w->align) / w->rate;
        int i = (w->head + w->count++) % WQ;
        w->q[i] = h; w->due[i] = w->end;
        h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
        pthread_cond_signal(&wave_cv);
    }
    pthread_mutex_unlock(&mu);
    return r;
}

/* Hands back every queued buffer at once. */
EXPORT uint32_t waveOutReset(wave_t *w)
{
    pthread_mutex_lock(&mu);
    for (; w->count; w->head = (w->head + 1) % WQ, w->count--)
        w->q[w->head]->dwFlags = (w->q[w->head]->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    w->end = 0;
    pthread_mutex_unlock(&mu);
    return 0;
}

EXPORT uint32_t waveOutClose(wave_t *w)
{
    pthread_mutex_lock(&mu);
    w->open = 0; w->count = 0;
    pthread_mutex_unlock(&mu);
    return 0;
}

EXPORT uint32_t timeBeginPeriod(uint32_t ms) { return 0; }
EXPORT uint32_t timeEndPeriod(uint32_t ms) { return 0; }

/* ───── avrt */

EXPORT void *AvSetMmThreadCharacteristicsW(const uint16_t *task, uint32_t *index) { *index = 1; return (void *)1; }
EXPORT BOOL AvRevertMmThreadCharacteristics(void *h) { return 1; }

/* ───── control functions (see the top of the file) */

__attribute__((constructor)) static void init(void)
{
    mono_cond(&read_cv);
    mono_cond(&wave_cv);
}

EXPORT void stub_connect(int m)
{
    pthread_mutex_lock(&mu);
    if (m != mode) {
        fail_pending(ERROR_DEVICE_NOT_CONNECTED);
        mode = m; gen++;
        in_head = in_count = 0;
        memset(features, 0, sizeof features);
    }
    pthread_mutex_unlock(&mu);
}

EXPORT void stub_queue_input(const uint8_t *report, int len)
{
    pthread_mutex_lock(&mu);
    if (mode != 0 && in_count < QUEUE) {
        int i = (in_head + in_count++) % QUEUE;
        input[i].len = len < MAXREP ? len : MAXREP;
        memcpy(input[i].b, report, input[i].len);
        /* a read already waiting takes it at once */
        for (int f = 0; f < MAXFD; f++)
            if (fds[f].ov && fds[f].gen == gen) {
                int n = take_input(fds[f].buf);
                complete(fds[f].ov, 0, n);
                fds[f].ov = NULL;
                break;
            }
    }
    pthread_mutex_unlock(&mu);
}

EXPORT int stub_wait_input(int ms)
{
    struct timespec until;
    abs_time(&until, now_s() + ms / 1000.0);
    pthread_mutex_lock(&mu);
    int ok = 0;
    for (;;) {
        if (in_count == 0)
            for (int f = 0; f < MAXFD && !ok; f++) ok = fds[f].ov && fds[f].gen == gen;
        if (ok || pthread_cond_timedwait(&read_cv, &mu, &until) == ETIMEDOUT) break;
    }
    pthread_mutex_unlock(&mu);
    return ok;
}
EXPORT int stub_report_count(void) { return report_count; }
EXPORT int stub_crc_errors(void) { return crc_errors; }
EXPORT int stub_feature_reads(int id) { return id >= 0 && id < 256 ? features[id] : 0; }

EXPORT int stub_report(int back, uint8_t *buf, int cap)
{
    pthread_mutex_lock(&mu);
    int len = -1;
    if (back >= 0 && back < KEEP && back < report_count) {
        int slot = (report_count - 1 - back) % KEEP;
        len = reports[slot].len;
        int n = len < cap ? len : cap;
        memcpy(buf, reports[slot].b, n < MAXREP ? n : MAXREP);
    }
    pthread_mutex_unlock(&mu);
    return len;
}

EXPORT int stub_wave_levels(int dev, float *peak, float *rms, int cap)
{
    if (dev < 0 || dev > 1) return 0;
    pthread_mutex_lock(&mu);
    int ch = levels[dev].n ? levels[dev].ch : 0;
    for (int c = 0; c < 8; c++) {
        if (c < cap) {
            peak[c] = c < ch ? levels[dev].peak[c] : 0;
            rms[c] = c < ch ? (float)sqrt(levels[dev].sum[c] / levels[dev].n) : 0;
        }
        levels[dev].peak[c] = 0; levels[dev].sum[c] = 0;
    }
    levels[dev].n = 0;
    pthread_mutex_unlock(&mu);
    return ch;
}

EXPORT void stub_reset(void)
{
    stub_connect(0);
    pthread_mutex_lock(&mu);
    report_count = crc_errors = 0;
    memset(levels, 0, sizeof levels);
    pthread_mutex_unlock(&mu);
}
