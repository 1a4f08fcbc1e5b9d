/* Stand-in for the Windows audio service (Mmdevapi.dll and the objects it
 * hands out), which Linux lacks: only the process-loopback capture that
 * meet-audio.exe calls.  Built as bin/libMmdevapi.so, where Mono finds it
 * for [DllImport("Mmdevapi.dll")].
 *
 * What the target's process tree renders is read from the raw 48 kHz 16-bit
 * stereo PCM file named by LOOPBACK_SOURCE (unset: the tree renders nothing).
 * In include mode its frames become available at the real rate from Start,
 * in 10 ms packets; in exclude mode no other process renders here, so no
 * frames come.  Once the file is used up no frames come either, as process
 * loopback has no clock. */
#include <errno.h>
#include <signal.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <uchar.h>

typedef int32_t HRESULT;
#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define AUDCLNT_E_UNSUPPORTED_FORMAT ((HRESULT)0x88890008)
#define AUDCLNT_S_BUFFER_EMPTY ((HRESULT)0x08890001)
#define AUDCLNT_STREAMFLAGS_LOOPBACK 0x20000
#define AUDCLNT_BUFFERFLAGS_SILENT 0x2
#define VT_BLOB 65
#define PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE 0
#define RATE 48000
#define BYTES_PER_FRAME 4
#define PACKET_FRAMES 480

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IActivateAudioInterfaceAsyncOperation =
    {0x72A22D78, 0xCDE4, 0x431D, {0xB8, 0xCC, 0x84, 0x3A, 0x71, 0x19, 0x9B, 0x6D}};
static const GUID IID_IAudioClient =
    {0x1CB9AD4C, 0xDBFA, 0x4C32, {0xB1, 0x78, 0xC2, 0xF5, 0x68, 0xA7, 0x03, 0xB2}};
static const GUID IID_IAudioCaptureClient =
    {0xC8ADBD64, 0xE71E, 0x48A0, {0xA4, 0xDE, 0x18, 0x5C, 0x39, 0x5C, 0xD3, 0x17}};

typedef struct __attribute__((packed)) {
    uint16_t tag, channels;
    uint32_t rate, bytes_per_sec;
    uint16_t block_align, bits, extra;
} WaveFormat;

/* One capture stream.  The client and its capture service are two COM
 * objects (two identities) that share this state and its lifetime. */
typedef struct {
    void **client_vtbl;
    void **capture_vtbl;
    long refs;
    int mode, started;
    void *event;
    unsigned char *pcm;
    uint32_t frames, done;
    int64_t start_ns;
} Stream;

typedef struct {
    void **vtbl;
    long refs;
    HRESULT result;
    Stream *client;
} Operation;

static int same_guid(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof *a) == 0; }

static int64_t now_ns(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000000000LL + t.tv_nsec;
}

static HRESULT not_implemented(void) { return E_NOTIMPL; }

static HRESULT hand_out(void *self, unsigned long (*add_ref)(void *), void **out)
{
    *out = self;
    add_ref(self);
    return S_OK;
}

/* ---------- IAudioClient ---------- */
static Stream *of_capture(void *self) { return (Stream *)((char *)self - offsetof(Stream, capture_vtbl)); }

static unsigned long client_add_ref(Stream *s) { return __sync_add_and_fetch(&s->refs, 1); }

static unsigned long client_release(Stream *s)
{
    long refs = __sync_sub_and_fetch(&s->refs, 1);
    if (refs == 0)
    {
        free(s->pcm);
        free(s);
    }
    return refs;
}

static unsigned long capture_add_ref(void *self) { return client_add_ref(of_capture(self)); }

static unsigned long capture_release(void *self) { return client_release(of_capture(self)); }

static HRESULT client_query(Stream *s, const GUID *iid, void **out)
{
    if (same_guid(iid, &IID_IUnknown) || same_guid(iid, &IID_IAudioClient))
        return hand_out(s, (unsigned long (*)(void *))client_add_ref, out);
    *out = NULL;
    return E_NOINTERFACE;
}

static HRESULT client_initialize(Stream *s, int share_mode, uint32_t flags, int64_t duration,
                                 int64_t periodicity, const WaveFormat *format, const GUID *session)
{
    if (share_mode != 0 || !(flags & AUDCLNT_STREAMFLAGS_LOOPBACK) || session)
        return E_INVALIDARG;
    if (format->tag != 1 || format->channels != 2 || format->rate != RATE || format->bits != 16)
        return AUDCLNT_E_UNSUPPORTED_FORMAT;
    return S_OK;
}

/* The tree's audio starts with the stream, so the file is read here. */
static HRESULT client_start(Stream *s)
{
    const char *source = getenv("LOOPBACK_SOURCE");
    FILE *f;
    if (!s->pcm && s->mode == PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE && source
        && (f = fopen(source, "rb")))
    {
        fseek(f, 0, SEEK_END);
        long size = ftell(f);
        rewind(f);
        s->pcm = malloc(size);
        s->frames = fread(s->pcm, 1, size, f) / BYTES_PER_FRAME;
        fclose(f);
    }
    s->start_ns = now_ns();
    s->started = 1;
    return S_OK;
}

static HRESULT client_stop(Stream *s)
{
    s->started = 0;
    return S_OK;
}

/* The handle is Mono's, not an OS event: it is kept, never signalled; the
 * program wakes on its own timeout. */
static HRESULT client_set_event_handle(Stream *s, void *event)
{
    s->event = event;
    return S_OK;
}

static HRESULT client_get_service(Stream *s, const GUID *iid, void **out)
{
    if (same_guid(iid, &IID_IAudioCaptureClient))
        return hand_out(&s->capture_vtbl, capture_add_ref, out);
    *out = NULL;
    return E_NOINTERFACE;
}

static void *client_vtbl[] = {
    client_query, client_add_ref, client_release, client_initialize,
    not_implemented /* GetBufferSize */, not_implemented /* GetStreamLatency */,
    not_implemented /* GetCurrentPadding */, not_implemented /* IsFormatSupported */,
    not_implemented /* GetMixFormat */, not_implemented /* GetDevicePeriod */,
    client_start, client_stop, not_implemented /* Reset */,
    client_set_event_handle, client_get_service,
};

/* ---------- IAudioCaptureClient ---------- */
static HRESULT capture_query(void *self, const GUID *iid, void **out)
{
    if (same_guid(iid, &IID_IUnknown) || same_guid(iid, &IID_IAudioCaptureClient))
        return hand_out(self, capture_add_ref, out);
    *out = NULL;
    return E_NOINTERFACE;
}

/* Frames of the next packet once they are due at the real rate: a full
 * 10 ms, or the shorter rest of the file. */
static uint32_t next_packet(Stream *s)
{
    uint32_t left = s->frames - s->done, frames = left < PACKET_FRAMES ? left : PACKET_FRAMES;
    int64_t due = s->started ? (now_ns() - s->start_ns) * RATE / 1000000000LL : 0;
    return s->done + frames <= due ? frames : 0;
}

static HRESULT capture_get_next_packet_size(void *self, uint32_t *frames)
{
    *frames = next_packet(of_capture(self));
    return S_OK;
}

static HRESULT capture_get_buffer(void *self, unsigned char **data, uint32_t *frames,
                                  uint32_t *flags, uint64_t *position, uint64_t *qpc_position)
{
    Stream *s = of_capture(self);
    uint32_t bytes = next_packet(s) * BYTES_PER_FRAME, i = 0;
    *data = s->pcm + (size_t)s->done * BYTES_PER_FRAME;
    while (i < bytes && (*data)[i] == 0) i++;
    *frames = bytes / BYTES_PER_FRAME;
    *flags = bytes && i == bytes ? AUDCLNT_BUFFERFLAGS_SILENT : 0;
    *position = s->done;
    *qpc_position = now_ns() / 100;
    return bytes ? S_OK : AUDCLNT_S_BUFFER_EMPTY;
}

static HRESULT capture_release_buffer(void *self, uint32_t frames)
{
    of_capture(self)->done += frames;
    return S_OK;
}

static void *capture_vtbl[] = {
    capture_query, capture_add_ref, capture_release,
    capture_get_buffer, capture_release_buffer, capture_get_next_packet_size,
};

/* ---------- IActivateAudioInterfaceAsyncOperation ---------- */
static unsigned long operation_add_ref(Operation *op) { return __sync_add_and_fetch(&op->refs, 1); }

static unsigned long operation_release(Operation *op)
{
    long refs = __sync_sub_and_fetch(&op->refs, 1);
    if (refs == 0)
    {
        if (op->client) client_release(op->client);
        free(op);
    }
    return refs;
}

static HRESULT operation_query(Operation *op, const GUID *iid, void **out)
{
    if (same_guid(iid, &IID_IUnknown) || same_guid(iid, &IID_IActivateAudioInterfaceAsyncOperation))
        return hand_out(op, (unsigned long (*)(void *))operation_add_ref, out);
    *out = NULL;
    return E_NOINTERFACE;
}

static HRESULT operation_get_activate_result(Operation *op, HRESULT *result, void **activated)
{
    *result = op->result;
    *activated = op->client;
    if (op->client) client_add_ref(op->client);
    return S_OK;
}

static void *operation_vtbl[] = {
    operation_query, operation_add_ref, operation_release, operation_get_activate_result,
};

/* ---------- the export ---------- */
static int same_path(const char16_t *a, const char16_t *b)
{
    while (*a && *a == *b) a++, b++;
    return *a == *b;
}

/* An IAudioClient for a process-loopback activation of a running process
 * tree; anything else is rejected. */
static HRESULT activate(const char16_t *path, const GUID *iid, const unsigned char *params, Stream **client)
{
    if (!same_path(path, u"VAD\\Process_Loopback") || !same_guid(iid, &IID_IAudioClient) || !params
        || *(const uint16_t *)params != VT_BLOB || *(const uint32_t *)(params + 8) != 12)
        return E_INVALIDARG;
    /* ActivationType, TargetProcessId, ProcessLoopbackMode */
    const int32_t *loopback = *(int32_t *const *)(params + 8 + sizeof(void *));
    if (loopback[0] != 1 || loopback[1] <= 0 || (kill(loopback[1], 0) != 0 && errno != EPERM))
        return E_INVALIDARG;
    Stream *s = calloc(1, sizeof *s);
    s->client_vtbl = client_vtbl;
    s->capture_vtbl = capture_vtbl;
    s->refs = 1;
    s->mode = loopback[2];
    *client = s;
    return S_OK;
}

/* Completes at once: the handler's ActivateCompleted (its vtable slot 3)
 * is called before this returns. */
HRESULT ActivateAudioInterfaceAsync(const char16_t *path, const GUID *iid, const unsigned char *params,
                                    void **handler, Operation **operation)
{
    Operation *op = calloc(1, sizeof *op);
    op->vtbl = operation_vtbl;
    op->refs = 1;
    op->result = activate(path, iid, params, &op->client);
    *operation = op;
    ((HRESULT (*)(void *, Operation *))(*(void ***)handler)[3])(handler, op);
    return S_OK;
}
